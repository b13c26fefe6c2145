// Stands in for nopCommerce's Nop.Web.Framework.AreaNames.
namespace Nop.Web.Framework;

/// <summary>
/// Represents default values related to areas
/// </summary>
public static class AreaNames
{
    public const string ADMIN = "Admin";
}
