// Stands in for nopCommerce's Nop.Core.Domain.Vendors.Vendor entity.
namespace Nop.Core.Domain.Vendors;

/// <summary>
/// Represents a vendor
/// </summary>
public class Vendor : BaseEntity
{
    public string Name { get; set; }
}
