namespace GALREVAN.Framework.Cache;

public interface ICacheService
{
    /// <summary>
    /// Returns the value cached under key, or runs factory, caches and returns its result.
    /// </summary>
    Task<T> GetOrCreate<T>(String key, Func<Task<T>> factory);
    void Remove(String key);
}
