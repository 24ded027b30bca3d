// Stand-in for nopCommerce (Nop.Web.Framework.Mvc.ModelBinding): model property attributes.
using System.ComponentModel;
using Nop.Core.Infrastructure;
using Nop.Services.Localization;

namespace Nop.Web.Framework.Mvc.ModelBinding;

/// <summary>Display name read from the locale resource (so &lt;label asp-for&gt; shows the localized text)</summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Class)]
public sealed class NopResourceDisplayNameAttribute : DisplayNameAttribute
{
    public NopResourceDisplayNameAttribute(string resourceKey) : base(resourceKey)
    {
        ResourceKey = resourceKey;
    }

    public string ResourceKey { get; }

    public override string DisplayName => EngineContext.Current.ServiceProvider is null
        ? ResourceKey
        : EngineContext.Current.Resolve<ILocalizationService>().GetResourceAsync(ResourceKey).GetAwaiter().GetResult();
}

/// <summary>Marks a property whose posted text must be kept untrimmed</summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class NoTrimAttribute : Attribute
{
}
