namespace GALREVAN.Framework.Cache;

/// <summary>
/// A cache of values by key.
/// </summary>
public interface ICacheService
{
    /// <summary>Returns the value under key, made by factory and kept when there is none.</summary>
    Task<T> GetOrCreate<T>(string key, Func<Task<T>> factory);

    /// <summary>Removes the value under key.</summary>
    Task Remove(string key);
}
