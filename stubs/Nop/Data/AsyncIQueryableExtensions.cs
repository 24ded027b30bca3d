// Stand-in for nopCommerce (Nop.Data): async query helpers over repository tables.
using System.Linq.Expressions;
using Nop.Core;

namespace Nop.Data;

public static class AsyncIQueryableExtensions
{
    public static Task<List<TSource>> ToListAsync<TSource>(this IQueryable<TSource> source)
        => Task.FromResult(source.ToList());

    public static Task<TSource> FirstOrDefaultAsync<TSource>(this IQueryable<TSource> source, Expression<Func<TSource, bool>> predicate)
        => Task.FromResult(source.FirstOrDefault(predicate));

    public static Task<int> CountAsync<TSource>(this IQueryable<TSource> source, Expression<Func<TSource, bool>> predicate)
        => Task.FromResult(source.Count(predicate));

    /// <summary>Page <paramref name="pageIndex"/> (0-based) of the query with its total count</summary>
    public static Task<IPagedList<TSource>> ToPagedListAsync<TSource>(this IQueryable<TSource> source, int pageIndex, int pageSize, bool getOnlyTotalCount = false)
    {
        // Counts and pages synchronously on the calling thread and returns a finished task, while
        // nopCommerce's version awaits the database query.
        var totalCount = source.Count();
        var items = getOnlyTotalCount
            ? new List<TSource>()
            : source.Skip(PagedList<TSource>.GetSkip(pageIndex, pageSize)).Take(Math.Max(1, pageSize)).ToList();

        return Task.FromResult<IPagedList<TSource>>(new PagedList<TSource>(items, pageIndex, pageSize, totalCount));
    }
}
