// Stands in for nopCommerce's Nop.Core.IPagedList/PagedList and its async LINQ helpers (ToListAsync, ToPagedListAsync, SelectAwait).
namespace Nop.Core;

/// <summary>
/// Paged list interface
/// </summary>
public interface IPagedList<T> : IList<T>
{
    int PageSize { get; }
    int TotalCount { get; }
}

/// <summary>
/// Paged list
/// </summary>
public class PagedList<T> : List<T>, IPagedList<T>
{
    /// <summary>
    /// Ctor
    /// </summary>
    /// <param name="source">The items of this page</param>
    /// <param name="pageIndex">Page index (0-based)</param>
    /// <param name="pageSize">Page size</param>
    /// <param name="totalCount">Total count of all items</param>
    public PagedList(IList<T> source, int pageIndex, int pageSize, int totalCount)
    {
        TotalCount = totalCount;
        PageSize = Math.Max(pageSize, 1);
        AddRange(source);
    }

    public int PageSize { get; }
    public int TotalCount { get; }
}

/// <summary>
/// Async helpers over queries (the data here is in memory)
/// </summary>
public static class AsyncIQueryableExtensions
{
    /// <summary>
    /// Runs the query into a list
    /// </summary>
    public static Task<List<TSource>> ToListAsync<TSource>(this IQueryable<TSource> source)
    {
        return Task.FromResult(source.ToList());
    }

    /// <summary>
    /// Runs the query into one page
    /// </summary>
    public static Task<IPagedList<TSource>> ToPagedListAsync<TSource>(this IQueryable<TSource> source, int pageIndex, int pageSize)
    {
        pageSize = Math.Max(pageSize, 1);
        var count = source.Count();
        var items = source.Skip(pageIndex * pageSize).Take(pageSize).ToList();

        return Task.FromResult<IPagedList<TSource>>(new PagedList<TSource>(items, pageIndex, pageSize, count));
    }

    /// <summary>
    /// Projects each element through an async selector, one after another
    /// </summary>
    public static async IAsyncEnumerable<TResult> SelectAwait<TSource, TResult>(this IEnumerable<TSource> source, Func<TSource, Task<TResult>> selector)
    {
        foreach (var item in source)
            yield return await selector(item);
    }
}
