// Stand-in for nopCommerce (Nop.Core.Caching): the shared cache.
namespace Nop.Core.Caching;

public partial interface IStaticCacheManager
{
    /// <summary>Key with its placeholders filled (entities by their Id)</summary>
    CacheKey PrepareKey(CacheKey cacheKey, params object[] cacheKeyParameters);

    /// <summary>Same as PrepareKey, keeping the key's own lifetime</summary>
    CacheKey PrepareKeyForDefaultCache(CacheKey cacheKey, params object[] cacheKeyParameters);

    /// <summary>Cached value, or <paramref name="defaultValue"/> when absent or expired</summary>
    Task<T> GetAsync<T>(CacheKey key, T defaultValue = default);

    /// <summary>Stores the value for the key's CacheTime minutes</summary>
    Task SetAsync(CacheKey key, object data);

    Task RemoveAsync(CacheKey cacheKey, params object[] cacheKeyParameters);

    /// <summary>Removes every key starting with the prefix or registered under it</summary>
    Task RemoveByPrefixAsync(string prefix, params object[] prefixParameters);
}
