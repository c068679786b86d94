/*
 * Helpers for raw SQL through EF: running a stored procedure with SqlClient parameters, and
 * turning a name-to-value map into those parameters.
 */
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;

namespace GALREVAN.Framework.DB.Extensions;

public static class DbContextExtensions
{
    /// <summary>
    /// Runs a stored procedure: EXEC procedureName @first, @second, ... with the given parameters.
    /// </summary>
    public static Task<int> ExecuteCommand(this DbContext dbContext, string procedureName, List<SqlParameter> parameters)
    {
        // Arguments go positionally, in list order, so the list must follow the procedure's
        // declared order; an empty list gives a bare EXEC.
        var sql = $"EXEC {procedureName} " + string.Join(", ", parameters.Select(x => x.ParameterName));
        return dbContext.Database.ExecuteSqlRawAsync(sql, parameters);
    }

    public static SqlParameter[] ConvertToSqlParameters(this Dictionary<string, object> parameters)
    {
        // Null values become DBNull.Value, so they are sent as SQL NULL.
        return parameters.Select(x => new SqlParameter(x.Key, x.Value ?? DBNull.Value)).ToArray();
    }
}
