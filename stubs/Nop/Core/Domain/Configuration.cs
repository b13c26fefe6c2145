// Stands in for nopCommerce's Nop.Core.Domain.Configuration.Setting entity.
namespace Nop.Core.Domain.Configuration;

/// <summary>
/// Represents a setting row ("typename.propertyname", lower-case)
/// </summary>
public class Setting : BaseEntity
{
    public string Name { get; set; }
    public string Value { get; set; }
    public int StoreId { get; set; }
}
