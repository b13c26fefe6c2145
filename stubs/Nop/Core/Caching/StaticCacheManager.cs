// Stands in for nopCommerce's Nop.Core.Caching.CacheKey and IStaticCacheManager (an in-memory cache).
using System.Collections.Concurrent;
using System.Globalization;

namespace Nop.Core.Caching;

/// <summary>
/// Represents key for caching objects
/// </summary>
public class CacheKey
{
    public CacheKey(string key)
    {
        Key = key;
    }

    /// <summary>
    /// Gets or sets a cache key
    /// </summary>
    public string Key { get; protected set; }

    /// <summary>
    /// Gets or sets a cache time in minutes
    /// </summary>
    public int CacheTime { get; set; } = 60;
}

/// <summary>
/// Represents a manager for caching between HTTP requests (long term caching)
/// </summary>
public interface IStaticCacheManager
{
    /// <summary>
    /// Get a cached item. If it's not in the cache yet, then load and cache it
    /// </summary>
    Task<T> GetAsync<T>(CacheKey key, Func<Task<T>> acquire);

    /// <summary>
    /// Create a copy of cache key and fills it by passed parameters
    /// </summary>
    CacheKey PrepareKey(CacheKey cacheKey, params object[] cacheKeyParameters);

    /// <summary>
    /// Remove the value with the specified key from the cache
    /// </summary>
    Task RemoveAsync(CacheKey cacheKey, params object[] cacheKeyParameters);
}

/// <summary>
/// In-memory static cache
/// </summary>
public class MemoryStaticCacheManager : IStaticCacheManager
{
    private readonly ConcurrentDictionary<string, (object Value, DateTime ExpiresUtc)> _items = new(StringComparer.OrdinalIgnoreCase);

    public async Task<T> GetAsync<T>(CacheKey key, Func<Task<T>> acquire)
    {
        if (key.CacheTime > 0 && _items.TryGetValue(key.Key, out var entry) && entry.ExpiresUtc > DateTime.UtcNow)
            return (T)entry.Value;

        var value = await acquire();
        if (key.CacheTime > 0 && value is not null)
            _items[key.Key] = (value, DateTime.UtcNow.AddMinutes(key.CacheTime));

        return value;
    }

    public CacheKey PrepareKey(CacheKey cacheKey, params object[] cacheKeyParameters)
    {
        var parameters = cacheKeyParameters.Select(p => p is BaseEntity entity ? entity.Id : p).ToArray();
        var key = parameters.Length == 0 ? cacheKey.Key : string.Format(CultureInfo.InvariantCulture, cacheKey.Key, parameters);

        return new CacheKey(key) { CacheTime = cacheKey.CacheTime };
    }

    public Task RemoveAsync(CacheKey cacheKey, params object[] cacheKeyParameters)
    {
        _items.TryRemove(PrepareKey(cacheKey, cacheKeyParameters).Key, out _);

        return Task.CompletedTask;
    }
}
