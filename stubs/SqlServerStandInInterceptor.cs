// Stands in for SQL Server (see SqlServerStandInExtensions): hands EF the stand-in's commands and
// gives every SQLite connection the SQL Server function JSON_VALUE.
using System.Data.Common;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace SqlServerStandIn;

public class SqlServerStandInInterceptor : IDbCommandInterceptor, IDbConnectionInterceptor
{
    private static readonly Regex JsonPathStep = new Regex(@"\.(?:""(?<key>[^""]*)""|(?<key>[^.\[]+))|\[(?<index>\d+)\]");

    // EF adds a command's parameters before any execution hook, so the command that takes SQL
    // Server's parameters has to be the one EF creates.
    public DbCommand CommandCreated(CommandEndEventData eventData, DbCommand result)
    {
        using var created = (SqliteCommand)result;
        return new SqlServerStandInCommand
        {
            Connection = created.Connection,
            Transaction = created.Transaction,
            CommandTimeout = created.CommandTimeout
        };
    }

    public void ConnectionOpened(DbConnection connection, ConnectionEndEventData eventData)
    {
        ((SqliteConnection)connection).CreateFunction<string, string, string>("JSON_VALUE", JsonValue, isDeterministic: true);
    }

    public Task ConnectionOpenedAsync(DbConnection connection, ConnectionEndEventData eventData, CancellationToken cancellationToken = default)
    {
        ConnectionOpened(connection, eventData);
        return Task.CompletedTask;
    }

    /// <summary>
    /// JSON_VALUE(json, path) as SQL Server answers it in lax mode: the scalar at path as text,
    /// NULL where path finds nothing, an object or an array.
    /// </summary>
    private static string JsonValue(string json, string path)
    {
        if (json == null || path == null)
            return null;
        using var document = JsonDocument.Parse(json);
        var element = document.RootElement;
        foreach (Match step in JsonPathStep.Matches(path))
        {
            var found = step.Groups["key"].Success
                ? element.ValueKind == JsonValueKind.Object && element.TryGetProperty(step.Groups["key"].Value, out element)
                : element.ValueKind == JsonValueKind.Array && int.Parse(step.Groups["index"].Value) < element.GetArrayLength();
            if (!found)
                return null;
            if (step.Groups["index"].Success)
                element = element[int.Parse(step.Groups["index"].Value)];
        }

        return element.ValueKind switch
        {
            JsonValueKind.String => element.GetString(),
            JsonValueKind.Number => element.GetRawText(),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            _ => null
        };
    }
}
