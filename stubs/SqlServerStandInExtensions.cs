// Stands in for SQL Server, which does not run on these machines: a host calls
// UseSqlServerStandIn where a real one calls UseSqlServer. See SqlServerStandInCommand.
using Microsoft.EntityFrameworkCore;

namespace SqlServerStandIn;

public static class SqlServerStandInExtensions
{
    /// <summary>
    /// Keeps the context's data in the SQLite file at databasePath and runs the project's T-SQL
    /// on it.
    /// </summary>
    public static DbContextOptionsBuilder UseSqlServerStandIn(this DbContextOptionsBuilder optionsBuilder, string databasePath)
    {
        return optionsBuilder.UseSqlite($"Data Source={databasePath}")
            .AddInterceptors(new SqlServerStandInInterceptor());
    }
}
