/*
 * ICacheService on top of IMemoryCache. GetOrCreate runs the factory only on a miss and stores the
 * result with no expiry set here, so it stays until Remove or eviction.
 */
using Microsoft.Extensions.Caching.Memory;

namespace GALREVAN.Framework.Cache;

public class MemoryCacheService : ICacheService
{
    private readonly IMemoryCache _memoryCache;

    public MemoryCacheService(IMemoryCache memoryCache)
    {
        _memoryCache = memoryCache;
    }

    public async Task<T> GetOrCreate<T>(string key, Func<Task<T>> factory)
    {
        return await _memoryCache.GetOrCreateAsync(key, _ => factory());
    }

    public void Remove(string key)
    {
        _memoryCache.Remove(key);
    }
}
