// Stands in for nopCommerce's Nop.Core.Domain.Common.GenericAttribute entity.
namespace Nop.Core.Domain.Common;

/// <summary>
/// Represents a generic attribute: a key/value pair attached to any entity
/// </summary>
public class GenericAttribute : BaseEntity
{
    public int EntityId { get; set; }
    public string KeyGroup { get; set; }
    public string Key { get; set; }
    public string Value { get; set; }
    public int StoreId { get; set; }
    public DateTime? CreatedOrUpdatedDateUTC { get; set; }
}
