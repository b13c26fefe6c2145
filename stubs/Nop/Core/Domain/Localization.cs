// Stands in for nopCommerce's Nop.Core.Domain.Localization.LocaleStringResource entity.
namespace Nop.Core.Domain.Localization;

/// <summary>
/// Represents a locale string resource
/// </summary>
public class LocaleStringResource : BaseEntity
{
    public int LanguageId { get; set; }
    public string ResourceName { get; set; }
    public string ResourceValue { get; set; }
}
