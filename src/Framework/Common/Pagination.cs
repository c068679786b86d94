namespace GALREVAN.Framework.Common;

/// <summary>
/// One page of a query's result.
/// </summary>
public class Pagination<T>
{
    public IEnumerable<T> Content { get; set; }
    public int TotalRecords { get; set; }
    public int CurrentPage { get; set; }
    public int PageSize { get; set; }
}
