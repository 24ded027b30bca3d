// Stand-in for nopCommerce (Nop.Core.Caching): the shared cache, kept in memory.
using System.Collections.Concurrent;
using System.Globalization;

namespace Nop.Core.Caching;

public partial class MemoryStaticCacheManager : IStaticCacheManager
{
    private readonly ConcurrentDictionary<string, (object Value, DateTime ExpiresUtc, string[] Prefixes)> _entries = new(StringComparer.OrdinalIgnoreCase);

    #region Utilities

    protected static object NormalizeParameter(object parameter) => parameter switch
    {
        null => "null",
        BaseEntity entity => entity.Id,
        string text => text,
        System.Collections.IEnumerable items => string.Join(",", items.Cast<object>().Select(NormalizeParameter)),
        IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
        _ => parameter
    };

    protected static string Fill(string text, object[] parameters)
        => parameters is { Length: > 0 }
            ? string.Format(CultureInfo.InvariantCulture, text, parameters.Select(NormalizeParameter).ToArray())
            : text;

    #endregion

    #region Methods

    public virtual CacheKey PrepareKey(CacheKey cacheKey, params object[] cacheKeyParameters)
    {
        return new CacheKey(Fill(cacheKey.Key, cacheKeyParameters), cacheKey.Prefixes.Select(prefix => Fill(prefix, cacheKeyParameters)).ToArray())
        {
            CacheTime = cacheKey.CacheTime
        };
    }

    public virtual CacheKey PrepareKeyForDefaultCache(CacheKey cacheKey, params object[] cacheKeyParameters)
        => PrepareKey(cacheKey, cacheKeyParameters);

    public virtual Task<T> GetAsync<T>(CacheKey key, T defaultValue = default)
    {
        if (_entries.TryGetValue(key.Key, out var entry))
        {
            if (entry.ExpiresUtc > DateTime.UtcNow && entry.Value is T value)
                return Task.FromResult(value);

            if (entry.ExpiresUtc <= DateTime.UtcNow)
                _entries.TryRemove(new KeyValuePair<string, (object, DateTime, string[])>(key.Key, entry));
        }

        return Task.FromResult(defaultValue);
    }

    public virtual Task SetAsync(CacheKey key, object data)
    {
        if (key.CacheTime <= 0 || data is null)
            _entries.TryRemove(key.Key, out _);
        else
            _entries[key.Key] = (data, DateTime.UtcNow.AddMinutes(key.CacheTime), key.Prefixes.ToArray());

        return Task.CompletedTask;
    }

    public virtual Task RemoveAsync(CacheKey cacheKey, params object[] cacheKeyParameters)
    {
        _entries.TryRemove(Fill(cacheKey.Key, cacheKeyParameters), out _);
        return Task.CompletedTask;
    }

    public virtual Task RemoveByPrefixAsync(string prefix, params object[] prefixParameters)
    {
        prefix = Fill(prefix, prefixParameters);
        foreach (var (key, entry) in _entries)
        {
            if (key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                || entry.Prefixes.Any(keyPrefix => keyPrefix.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
                _entries.TryRemove(key, out _);
        }

        return Task.CompletedTask;
    }

    #endregion
}
