// Stands in for nopCommerce's Nop.Web.Framework.Mvc.ModelBinding.NopResourceDisplayNameAttribute.
using System.ComponentModel;
using Nop.Core.Infrastructure;
using Nop.Services.Localization;

namespace Nop.Web.Framework.Mvc.ModelBinding;

/// <summary>
/// Display name attribute whose name is the localized resource
/// </summary>
public sealed class NopResourceDisplayNameAttribute(string resourceKey) : DisplayNameAttribute(resourceKey)
{
    /// <summary>
    /// Gets the resource key
    /// </summary>
    public string ResourceKey { get; } = resourceKey;

    /// <summary>
    /// Gets the localized display name
    /// </summary>
    public override string DisplayName =>
        EngineContext.Current?.Resolve<ILocalizationService>().GetResourceAsync(ResourceKey).GetAwaiter().GetResult() ?? ResourceKey;
}
