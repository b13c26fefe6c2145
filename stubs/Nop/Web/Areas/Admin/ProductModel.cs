// Stands in for nopCommerce's Nop.Web.Areas.Admin.Models.Catalog.ProductModel.
using Nop.Web.Framework.Models;

namespace Nop.Web.Areas.Admin.Models.Catalog;

/// <summary>
/// Represents a product model (of the product edit page)
/// </summary>
public record ProductModel : BaseNopEntityModel
{
    public string Name { get; set; }
    public string Sku { get; set; }
}
