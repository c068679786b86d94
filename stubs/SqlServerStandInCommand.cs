// Stands in for SQL Server (see SqlServerStandInExtensions): a SQLite command that takes the
// project's T-SQL. It accepts Microsoft.Data.SqlClient parameters, reads dbo.[table] as the table,
// keeps procedures made by CREATE PROCEDURE in the database and runs them on EXEC.
using System.Data;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

public class SqlServerStandInCommand : SqliteCommand
{
    private const string ProceduresTable = "__StandInProcedures";
    private const string CreateProceduresTable =
        $"CREATE TABLE IF NOT EXISTS {ProceduresTable} (Name TEXT PRIMARY KEY, Parameters TEXT, Body TEXT); ";
    private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;
    private static readonly Regex CreateProcedure = new Regex(
        @"^(?:\s|--[^\n]*\n)*CREATE\s+PROC(?:EDURE)?\s+(?:\[?dbo\]?\.)?\[?(?<name>\w+)\]?(?<parameters>.*?)\s+AS\s+BEGIN\s+(?<body>.*)\s+END\s*;?\s*$", Options);
    private static readonly Regex Execute = new Regex(
        @"^\s*EXEC(?:UTE)?\s+(?:\[?dbo\]?\.)?\[?(?<name>\w+)\]?(?<arguments>.*)$", Options);
    private static readonly Regex Schema = new Regex(@"\bdbo\.(?=\[)", Options);

    private readonly StandInParameterCollection _parameters = new StandInParameterCollection();

    public override SqliteParameterCollection Parameters => _parameters;

    public override SqliteDataReader ExecuteReader(CommandBehavior behavior)
    {
        var create = CreateProcedure.Match(CommandText);
        var execute = Execute.Match(CommandText);
        if (create.Success)
            StoreProcedure(create.Groups["name"].Value, create.Groups["parameters"].Value, create.Groups["body"].Value);
        else if (execute.Success)
            LoadProcedure(execute.Groups["name"].Value, execute.Groups["arguments"].Value);
        CommandText = Schema.Replace(CommandText, string.Empty);
        // SQLite binds from the command's own collection, not from the one this command shows.
        base.Parameters.Clear();
        base.Parameters.AddRange(_parameters.Cast<SqliteParameter>());
        return base.ExecuteReader(behavior);
    }

    private void StoreProcedure(string name, string parameters, string body)
    {
        CommandText = CreateProceduresTable +
                      $"INSERT INTO {ProceduresTable} (Name, Parameters, Body) VALUES (@Name, @Parameters, @Body);";
        Parameters.Clear();
        Parameters.AddWithValue("@Name", name);
        Parameters.AddWithValue("@Parameters", string.Join(",", Regex.Matches(parameters, @"@\w+").Select(x => x.Value)));
        Parameters.AddWithValue("@Body", body);
    }

    /// <summary>
    /// Makes this command the procedure's body, its declared parameters taking the EXEC arguments
    /// in order.
    /// </summary>
    private void LoadProcedure(string name, string arguments)
    {
        using var lookup = Connection.CreateCommand();
        lookup.Transaction = Transaction;
        lookup.CommandText = CreateProceduresTable +
                             $"SELECT Parameters, Body FROM {ProceduresTable} WHERE Name = @Name;";
        lookup.Parameters.AddWithValue("@Name", name);
        using var reader = lookup.ExecuteReader();
        if (!reader.Read())
            throw new InvalidOperationException($"Could not find stored procedure '{name}'.");

        var declared = reader.GetString(0).Split(',', StringSplitOptions.RemoveEmptyEntries);
        var values = arguments.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(x => Parameters[x].Value).ToList();
        Parameters.Clear();
        for (var i = 0; i < declared.Length; i++)
            Parameters.AddWithValue(declared[i], values[i]);
        CommandText = reader.GetString(1);
    }

    private class StandInParameterCollection : SqliteParameterCollection
    {
        public override int Add(object value)
        {
            if (value is SqlParameter sqlParameter)
                value = new SqliteParameter(sqlParameter.ParameterName, ToSqliteValue(sqlParameter.Value));
            return base.Add(value);
        }

        /// <summary>
        /// EF's SQLite provider stores a Guid as upper-case text, so a Guid, or a string that holds
        /// one, is compared as that text.
        /// </summary>
        private static object ToSqliteValue(object value)
        {
            return value switch
            {
                Guid guid => guid.ToString().ToUpperInvariant(),
                string text when Guid.TryParse(text, out var guid) => guid.ToString().ToUpperInvariant(),
                null => DBNull.Value,
                _ => value
            };
        }
    }
}
