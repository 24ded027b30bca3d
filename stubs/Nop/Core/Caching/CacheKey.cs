// Stand-in for nopCommerce (Nop.Core.Caching): a cache key with its prefixes and lifetime.
namespace Nop.Core.Caching;

public partial class CacheKey
{
    /// <param name="key">Key, may hold {0}, {1}... filled by PrepareKey</param>
    /// <param name="prefixes">Prefixes the key can be removed by, may hold placeholders too</param>
    public CacheKey(string key, params string[] prefixes)
    {
        Key = key;
        Prefixes.AddRange(prefixes.Where(prefix => !string.IsNullOrEmpty(prefix)));
    }

    public string Key { get; protected set; }

    public List<string> Prefixes { get; } = new();

    /// <summary>Lifetime in minutes; 0 or less means not cached</summary>
    public int CacheTime { get; set; } = 60;
}
