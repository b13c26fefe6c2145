// Stands in for nopCommerce's Nop.Core.Events entity events (EntityUpdatedEvent, EntityDeletedEvent).
namespace Nop.Core.Events;

/// <summary>
/// A container for entities that are updated
/// </summary>
public class EntityUpdatedEvent<T>(T entity) where T : BaseEntity
{
    public T Entity { get; } = entity;
}

/// <summary>
/// A container for entities that have been deleted
/// </summary>
public class EntityDeletedEvent<T>(T entity) where T : BaseEntity
{
    public T Entity { get; } = entity;
}
