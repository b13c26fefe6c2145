// Stands in for nopCommerce's Nop.Web.Framework.Infrastructure.AdminWidgetZones.
namespace Nop.Web.Framework.Infrastructure;

/// <summary>
/// Represents default values related to widget zones in the admin area
/// </summary>
public static class AdminWidgetZones
{
    public const string ProductDetailsBlock = "admin_product_details_block";
    public const string ProductListButtons = "admin_product_list_buttons";
}
