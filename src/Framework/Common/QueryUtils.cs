namespace GALREVAN.Framework.Common;

public static class QueryUtils
{
    /// <summary>
    /// A blank sort becomes the default, newest change first.
    /// </summary>
    public static string FormatSortInput(string sort)
    {
        return string.IsNullOrWhiteSpace(sort) ? "-LastModifiedOnDate" : sort.Trim();
    }
}
