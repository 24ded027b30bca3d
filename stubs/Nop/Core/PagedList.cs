// Stand-in for nopCommerce (Nop.Core): one page of a list with its paging figures.
namespace Nop.Core;

public partial interface IPagedList<T> : IList<T>
{
    int PageIndex { get; }
    int PageSize { get; }
    int TotalCount { get; }
    int TotalPages { get; }
    bool HasPreviousPage { get; }
    bool HasNextPage { get; }
}

public partial class PagedList<T> : List<T>, IPagedList<T>
{
    /// <summary>Takes page <paramref name="pageIndex"/> (0-based) out of the whole list</summary>
    public PagedList(IList<T> source, int pageIndex, int pageSize)
        : this(source.Skip(GetSkip(pageIndex, pageSize)).Take(Math.Max(1, pageSize)), pageIndex, pageSize, source.Count)
    {
    }

    /// <summary>Wraps the items of one page already taken</summary>
    public PagedList(IEnumerable<T> pageItems, int pageIndex, int pageSize, int totalCount)
    {
        PageSize = Math.Max(1, pageSize);
        PageIndex = Math.Max(0, pageIndex);
        TotalCount = totalCount;
        TotalPages = TotalCount / PageSize + (TotalCount % PageSize > 0 ? 1 : 0);
        AddRange(pageItems);
    }

    internal static int GetSkip(int pageIndex, int pageSize)
        => (int)Math.Min(int.MaxValue, (long)Math.Max(0, pageIndex) * Math.Max(1, pageSize));

    public int PageIndex { get; }
    public int PageSize { get; }
    public int TotalCount { get; }
    public int TotalPages { get; }
    public bool HasPreviousPage => PageIndex > 0;
    public bool HasNextPage => PageIndex + 1 < TotalPages;
}
