// Stands in for nopCommerce's Nop.Services.Localization.ILocalizationService and LocalizationService (one language).
using System.Text.RegularExpressions;
using Nop.Core.Caching;
using Nop.Core.Domain.Localization;
using Nop.Data;

namespace Nop.Services.Localization;

/// <summary>
/// Localization manager
/// </summary>
public interface ILocalizationService
{
    /// <summary>
    /// Gets a resource string; the key itself when there is no such resource
    /// </summary>
    Task<string> GetResourceAsync(string resourceKey);

    /// <summary>
    /// Gets the localized value of an enum (resource "Enums.{type full name}.{value}"; else the value name split into words)
    /// </summary>
    Task<string> GetLocalizedEnumAsync<TEnum>(TEnum enumValue) where TEnum : struct;

    /// <summary>
    /// Adds or updates locale resources
    /// </summary>
    Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources);

    /// <summary>
    /// Deletes locale resources by their names
    /// </summary>
    Task DeleteLocaleResourcesAsync(IList<string> resourceNames);
}

/// <summary>
/// Locale resources of the one language, names kept lower-case
/// </summary>
public class LocalizationService(IRepository<LocaleStringResource> lsrRepository, IStaticCacheManager staticCacheManager) : ILocalizationService
{
    private const int LanguageId = 1;
    private static readonly CacheKey AllResourcesCacheKey = new("Nop.localestringresource.all");

    private readonly IRepository<LocaleStringResource> _lsrRepository = lsrRepository;
    private readonly IStaticCacheManager _staticCacheManager = staticCacheManager;

    private async Task<string> FindResourceAsync(string resourceKey)
    {
        var resources = await _staticCacheManager.GetAsync(AllResourcesCacheKey,
            () => Task.FromResult(_lsrRepository.Table
                .GroupBy(r => r.ResourceName.ToLowerInvariant())
                .ToDictionary(g => g.Key, g => g.Last().ResourceValue)));

        return resources.TryGetValue(resourceKey.Trim().ToLowerInvariant(), out var value) ? value : null;
    }

    public async Task<string> GetResourceAsync(string resourceKey)
    {
        if (string.IsNullOrEmpty(resourceKey))
            return string.Empty;

        return await FindResourceAsync(resourceKey) ?? resourceKey;
    }

    public async Task<string> GetLocalizedEnumAsync<TEnum>(TEnum enumValue) where TEnum : struct
    {
        var name = enumValue.ToString();
        var value = await FindResourceAsync($"Enums.{typeof(TEnum).FullName}.{name}");

        return string.IsNullOrEmpty(value) ? Regex.Replace(name, "(?<=[a-z0-9])(?=[A-Z])|(?<=[A-Z])(?=[A-Z][a-z])", " ") : value;
    }

    public async Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources)
    {
        var existing = _lsrRepository.Table.GroupBy(r => r.ResourceName).ToDictionary(g => g.Key, g => g.First());

        foreach (var (name, value) in resources)
        {
            var key = name.Trim().ToLowerInvariant();
            if (existing.TryGetValue(key, out var resource))
            {
                resource.ResourceValue = value;
                await _lsrRepository.UpdateAsync(resource);
            }
            else
            {
                resource = new LocaleStringResource { LanguageId = LanguageId, ResourceName = key, ResourceValue = value };
                await _lsrRepository.InsertAsync(resource);
                existing[key] = resource;
            }
        }

        await _staticCacheManager.RemoveAsync(AllResourcesCacheKey);
    }

    public async Task DeleteLocaleResourcesAsync(IList<string> resourceNames)
    {
        var names = resourceNames.Select(n => n.Trim().ToLowerInvariant()).ToHashSet();
        await _lsrRepository.DeleteAsync(r => names.Contains(r.ResourceName));
        await _staticCacheManager.RemoveAsync(AllResourcesCacheKey);
    }
}
