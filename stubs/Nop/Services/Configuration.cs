// Stands in for nopCommerce's Nop.Services.Configuration ISettingService, SettingService and NopSettingsDefaults.
using System.Linq.Expressions;
using System.Reflection;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Domain.Configuration;
using Nop.Data;

namespace Nop.Services.Configuration;

/// <summary>
/// Represents default values related to settings
/// </summary>
public static class NopSettingsDefaults
{
    /// <summary>
    /// Gets a key for caching all settings as a dictionary
    /// </summary>
    public static CacheKey SettingsAllAsDictionaryCacheKey => new("Nop.setting.all.dictionary.");
}

/// <summary>
/// Setting service interface
/// </summary>
public interface ISettingService
{
    /// <summary>
    /// These methods take no storeId. nopCommerce loads and saves settings per store and falls back
    /// to shared values, while this stub keeps one value per key.
    /// </summary>
    Task<T> LoadSettingAsync<T>() where T : ISettings, new();

    Task SaveSettingAsync<T>(T settings) where T : ISettings, new();

    Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector) where T : ISettings, new();

    Task DeleteSettingAsync<T>() where T : ISettings, new();

    Task ClearCacheAsync();

    Task<T> GetSettingByKeyAsync<T>(string key, T defaultValue = default);

    Task SetSettingAsync<T>(string key, T value);
}

/// <summary>
/// Settings kept as key/value rows "typename.propertyname" (lower-case)
/// </summary>
public class SettingService(IRepository<Setting> settingRepository, IStaticCacheManager staticCacheManager) : ISettingService
{
    private readonly IRepository<Setting> _settingRepository = settingRepository;
    private readonly IStaticCacheManager _staticCacheManager = staticCacheManager;

    #region Utilities

    private Task<Dictionary<string, Setting>> GetAllSettingsDictionaryAsync()
    {
        return _staticCacheManager.GetAsync(_staticCacheManager.PrepareKey(NopSettingsDefaults.SettingsAllAsDictionaryCacheKey),
            () => Task.FromResult(_settingRepository.Table
                .GroupBy(s => s.Name.ToLowerInvariant())
                .ToDictionary(g => g.Key, g => g.Last())));
    }

    private static IEnumerable<PropertyInfo> GetSettingProperties(Type type)
    {
        return type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanRead && p.CanWrite);
    }

    private static string GetSettingKey(Type type, string propertyName)
    {
        return (type.Name + "." + propertyName).ToLowerInvariant();
    }

    private async Task SetSettingAsync(string key, object value, bool clearCache)
    {
        key = key.Trim().ToLowerInvariant();
        var text = CommonHelper.ToText(value) ?? string.Empty;
        var settings = await GetAllSettingsDictionaryAsync();

        if (settings.TryGetValue(key, out var setting))
        {
            setting.Value = text;
            await _settingRepository.UpdateAsync(setting);
        }
        else
            await _settingRepository.InsertAsync(new Setting { Name = key, Value = text });

        if (clearCache)
            await ClearCacheAsync();
    }

    #endregion

    #region Methods

    public async Task<T> LoadSettingAsync<T>() where T : ISettings, new()
    {
        var settings = new T();
        var stored = await GetAllSettingsDictionaryAsync();

        foreach (var property in GetSettingProperties(typeof(T)))
        {
            if (stored.TryGetValue(GetSettingKey(typeof(T), property.Name), out var setting))
                property.SetValue(settings, CommonHelper.FromText(setting.Value, property.PropertyType));
        }

        return settings;
    }

    public async Task SaveSettingAsync<T>(T settings) where T : ISettings, new()
    {
        foreach (var property in GetSettingProperties(typeof(T)))
            await SetSettingAsync(GetSettingKey(typeof(T), property.Name), property.GetValue(settings), false);

        await ClearCacheAsync();
    }

    public async Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector) where T : ISettings, new()
    {
        if (keySelector.Body is not MemberExpression { Member: PropertyInfo property })
            throw new ArgumentException($"Expression '{keySelector}' does not refer to a property.");

        await SetSettingAsync(GetSettingKey(typeof(T), property.Name), property.GetValue(settings), true);
    }

    public async Task DeleteSettingAsync<T>() where T : ISettings, new()
    {
        var keys = GetSettingProperties(typeof(T)).Select(p => GetSettingKey(typeof(T), p.Name)).ToHashSet();
        await _settingRepository.DeleteAsync(s => keys.Contains(s.Name.ToLower()));
        await ClearCacheAsync();
    }

    public Task ClearCacheAsync()
    {
        return _staticCacheManager.RemoveAsync(NopSettingsDefaults.SettingsAllAsDictionaryCacheKey);
    }

    /// <summary>
    /// Unlike nopCommerce, there is no storeId or loadSharedValueIfNotFound argument, so the only
    /// fallback is defaultValue.
    /// </summary>
    public async Task<T> GetSettingByKeyAsync<T>(string key, T defaultValue = default)
    {
        if (string.IsNullOrEmpty(key))
            return defaultValue;

        var settings = await GetAllSettingsDictionaryAsync();

        return settings.TryGetValue(key.Trim().ToLowerInvariant(), out var setting)
            ? (T)CommonHelper.FromText(setting.Value, typeof(T))
            : defaultValue;
    }

    public Task SetSettingAsync<T>(string key, T value)
    {
        return SetSettingAsync(key, value, true);
    }

    #endregion
}
