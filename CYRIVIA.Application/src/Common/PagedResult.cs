namespace CYRIVIA.Application.Common;

/// <summary>
/// One page of a filtered list: the page's items and the count of all filtered rows. Pages are numbered from 1.
/// </summary>
public class PagedResult<T>
{
    public PagedResult(List<T> items, int totalCount, int pageNumber, int pageSize)
    {
        Items = items;
        TotalCount = totalCount;
        PageNumber = pageNumber;
        PageSize = pageSize;
    }

    public List<T> Items { get; set; }
    public int TotalCount { get; set; }
    public int PageNumber { get; set; }
    public int PageSize { get; set; }
}
