// Stands in for nopCommerce's Nop.Services.Common IGenericAttributeService/GenericAttributeService and IMiscPlugin.
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Data;
using Nop.Services.Plugins;

namespace Nop.Services.Common;

/// <summary>
/// Generic attribute service interface
/// </summary>
public interface IGenericAttributeService
{
    /// <summary>
    /// Get an attribute of an entity
    /// </summary>
    Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0, TPropType defaultValue = default);
}

/// <summary>
/// Generic attributes keyed by the entity's type name and id
/// </summary>
public class GenericAttributeService(IRepository<GenericAttribute> genericAttributeRepository) : IGenericAttributeService
{
    private readonly IRepository<GenericAttribute> _genericAttributeRepository = genericAttributeRepository;

    private GenericAttribute Find(BaseEntity entity, string key, int storeId)
    {
        var keyGroup = entity.GetType().Name;

        return _genericAttributeRepository.Table.FirstOrDefault(a => a.EntityId == entity.Id && a.KeyGroup == keyGroup
            && a.StoreId == storeId && string.Equals(a.Key, key, StringComparison.OrdinalIgnoreCase));
    }

    public Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0, TPropType defaultValue = default)
    {
        ArgumentNullException.ThrowIfNull(entity);
        var attribute = Find(entity, key, storeId);

        return Task.FromResult(string.IsNullOrEmpty(attribute?.Value)
            ? defaultValue
            : (TPropType)CommonHelper.FromText(attribute.Value, typeof(TPropType)));
    }
}

/// <summary>
/// Represents the interface of a miscellaneous plugin
/// </summary>
public interface IMiscPlugin : IPlugin
{
}
