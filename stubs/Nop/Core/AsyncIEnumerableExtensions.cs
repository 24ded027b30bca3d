// Stand-in for nopCommerce (Nop.Core): async projection of a sequence.
namespace Nop.Core;

public static class AsyncIEnumerableExtensions
{
    /// <summary>Projects each element with an async selector, in order</summary>
    public static async IAsyncEnumerable<TResult> SelectAwait<TSource, TResult>(this IEnumerable<TSource> source,
        Func<TSource, ValueTask<TResult>> selector)
    {
        foreach (var item in source)
            yield return await selector(item);
    }
}
