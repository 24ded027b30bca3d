// Stand-in for nopCommerce (Nop.Core): common string helpers.
using System.Net.Mail;

namespace Nop.Core;

public static partial class CommonHelper
{
    /// <summary>Cuts the string to the maximum length, ending it with the postfix when one is given</summary>
    public static string EnsureMaximumLength(string str, int maxLength, string postfix = null)
    {
        if (string.IsNullOrEmpty(str) || str.Length <= maxLength)
            return str;

        var pLen = postfix?.Length ?? 0;
        var result = str[..Math.Max(0, maxLength - pLen)];
        return string.IsNullOrEmpty(postfix) ? result : result + postfix;
    }

    /// <summary>Whether the string is a single valid email address</summary>
    public static bool IsValidEmail(string email)
    {
        if (string.IsNullOrWhiteSpace(email))
            return false;

        email = email.Trim();
        return MailAddress.TryCreate(email, out var address)
            && address.Address == email
            && address.Host.Contains('.')
            && !address.Host.StartsWith('.') && !address.Host.EndsWith('.');
    }
}
