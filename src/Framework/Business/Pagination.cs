namespace GALREVAN.Framework.Business;

/// <summary>
/// One page of a query's rows and the count of all rows it selects.
/// </summary>
public class Pagination<T>
{
    /// <summary>Creates a page.</summary>
    public Pagination(IEnumerable<T> content, int totalRecords, int currentPage, int pageSize)
    {
        Content = content;
        TotalRecords = totalRecords;
        CurrentPage = currentPage;
        PageSize = pageSize;
    }

    /// <summary>The page's rows.</summary>
    public IEnumerable<T> Content { get; }

    /// <summary>Rows on all pages.</summary>
    public int TotalRecords { get; }

    /// <summary>Page number, from 1.</summary>
    public int CurrentPage { get; }

    /// <summary>Rows a page.</summary>
    public int PageSize { get; }
}
