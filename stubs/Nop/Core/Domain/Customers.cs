// Stands in for nopCommerce's Nop.Core.Domain.Customers.Customer entity.
namespace Nop.Core.Domain.Customers;

/// <summary>
/// Represents a customer
/// </summary>
public class Customer : BaseEntity
{
    public string Email { get; set; }
    public bool Active { get; set; }

    /// <summary>
    /// Gets or sets the vendor identifier the customer manages (0: none)
    /// </summary>
    public int VendorId { get; set; }

    /// <summary>
    /// Gets or sets the permissions granted to the customer (through the customer's roles in nopCommerce)
    /// </summary>
    public List<string> PermissionSystemNames { get; set; } = new();
}
