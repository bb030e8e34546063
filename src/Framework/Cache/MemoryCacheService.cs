using Microsoft.Extensions.Caching.Memory;

namespace GALREVAN.Framework.Cache;

/// <summary>
/// A cache in the process's memory.
/// </summary>
public class MemoryCacheService : ICacheService
{
    private readonly IMemoryCache _memoryCache;

    /// <summary>Creates the service over a memory cache.</summary>
    public MemoryCacheService(IMemoryCache memoryCache)
    {
        _memoryCache = memoryCache;
    }

    /// <inheritdoc />
    public async Task<T> GetOrCreate<T>(string key, Func<Task<T>> factory)
    {
        return (await _memoryCache.GetOrCreateAsync(key, _ => factory()))!;
    }

    /// <inheritdoc />
    public Task Remove(string key)
    {
        _memoryCache.Remove(key);
        return Task.CompletedTask;
    }
}
