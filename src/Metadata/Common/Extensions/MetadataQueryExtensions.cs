using GALREVAN.Metadata.Models.Query;

namespace GALREVAN.Metadata.Common.Extensions;

public static class MetadataQueryExtensions
{
    /// <summary>
    /// Builds the T-SQL condition over the [MetadataContent] JSON of TEntity's table, one
    /// JSON_VALUE comparison a query item joined by AND. Paths and values go into parameters.
    /// Returns an empty string when there is nothing to filter on.
    /// </summary>
    public static string BuildMetadataQuery<TEntity>(this IMetadataQueryModel queryModel, Dictionary<string, object> parameters)
    {
        if (queryModel.MetaDataQueries == null || queryModel.MetaDataQueries.Count == 0)
            return string.Empty;

        var conditions = new List<string>();
        for (var i = 0; i < queryModel.MetaDataQueries.Count; i++)
        {
            var item = queryModel.MetaDataQueries[i];
            parameters[$"@MetadataPath{i}"] = $"$.{item.Field}";
            parameters[$"@MetadataValue{i}"] = item.Value;
            conditions.Add($"JSON_VALUE([MetadataContent], @MetadataPath{i}) = @MetadataValue{i}");
        }

        return "(" + string.Join(" AND ", conditions) + ")";
    }
}
