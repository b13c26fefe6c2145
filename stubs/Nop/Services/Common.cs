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

    /// <summary>
    /// Save attribute value (an empty value deletes the attribute)
    /// </summary>
    Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value, int storeId = 0);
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

    public async Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value, int storeId = 0)
    {
        ArgumentNullException.ThrowIfNull(entity);
        var text = CommonHelper.ToText(value);
        var attribute = Find(entity, key, storeId);

        if (attribute is not null && string.IsNullOrEmpty(text))
            await _genericAttributeRepository.DeleteAsync(attribute);
        else if (attribute is not null)
        {
            attribute.Value = text;
            attribute.CreatedOrUpdatedDateUTC = DateTime.UtcNow;
            await _genericAttributeRepository.UpdateAsync(attribute);
        }
        else if (!string.IsNullOrEmpty(text))
            await _genericAttributeRepository.InsertAsync(new GenericAttribute
            {
                EntityId = entity.Id,
                KeyGroup = entity.GetType().Name,
                Key = key,
                Value = text,
                StoreId = storeId,
                CreatedOrUpdatedDateUTC = DateTime.UtcNow
            });
    }
}

/// <summary>
/// Represents the interface of a miscellaneous plugin
/// </summary>
public interface IMiscPlugin : IPlugin
{
}
