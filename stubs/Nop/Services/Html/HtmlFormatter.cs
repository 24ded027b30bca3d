// Stand-in for nopCommerce (Nop.Services.Html): HTML text helpers.
using System.Text.RegularExpressions;

namespace Nop.Services.Html;

public partial interface IHtmlFormatter
{
    /// <summary>Text without its HTML tags</summary>
    string StripTags(string text);
}

public partial class HtmlFormatter : IHtmlFormatter
{
    public virtual string StripTags(string text)
        => string.IsNullOrEmpty(text) ? string.Empty : Regex.Replace(text, "<[^>]*>", string.Empty);
}
