using Microsoft.Extensions.Caching.Memory;

namespace Telnedex.Services;

/// <summary>
/// A lightweight, thread-safe, bounded, non-persistent singleton cache
/// for Telnedex package use.
/// </summary>
public sealed class TelnedexMemoryCache : IDisposable
{
    /// <summary>
    /// With SizeLimit set, every entry must declare a size. Each entry counts 1, so at most 1000
    /// entries are held. Expired entries are purged on scans at most every five minutes.
    /// </summary>
    private readonly MemoryCache _cache = new(new MemoryCacheOptions
    {
        SizeLimit = 1000,
        ExpirationScanFrequency = TimeSpan.FromMinutes(5)
    });

    /// <summary>
    /// Attempts to retrieve a cached value by key.
    /// </summary>
    public bool TryGet<T>(object key, out T? value)
    {
        // A value stored under this key with a different type reports a miss rather than throwing.
        if (_cache.TryGetValue(key, out var cached) && cached is T typed)
        {
            value = typed;
            return true;
        }

        value = default;
        return false;
    }

    /// <summary>
    /// Adds or replaces a cached value with default expiration and size.
    /// </summary>
    public void Set<T>(object key, T value)
    {
        // Once the 1000-unit limit is reached, new entries are not stored until compaction or
        // expiry frees space.
        var entryOptions = new MemoryCacheEntryOptions()
            .SetSize(1)
            .SetAbsoluteExpiration(TimeSpan.FromMinutes(15));

        _cache.Set(key, value, entryOptions);
    }

    /// <summary>
    /// Removes a cached value by key.
    /// </summary>
    public void Remove(object key)
    {
        _cache.Remove(key);
    }

    public void Dispose()
    {
        _cache.Dispose();
    }
}
