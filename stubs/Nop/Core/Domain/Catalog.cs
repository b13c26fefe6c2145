// Stands in for nopCommerce's Nop.Core.Domain.Catalog Product and ProductPicture entities.
namespace Nop.Core.Domain.Catalog;

/// <summary>
/// Represents a product
/// </summary>
public class Product : BaseEntity
{
    public string Name { get; set; }
    public string Sku { get; set; }
    public bool Deleted { get; set; }
}

/// <summary>
/// Represents a product picture mapping
/// </summary>
public class ProductPicture : BaseEntity
{
    public int ProductId { get; set; }
    public int PictureId { get; set; }
    public int DisplayOrder { get; set; }
}
