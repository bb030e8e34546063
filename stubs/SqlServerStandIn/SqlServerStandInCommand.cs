// Stands in for Microsoft SQL Server, which can't run here: a SQLite command that runs the T-SQL
// that SQLite lacks (procedures, IF NOT EXISTS upserts, OFFSET ... FETCH) and passes the rest on.
using System.Data;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

/// <summary>
/// A SQLite command that runs stored procedures, IF NOT EXISTS ... ELSE upserts and OFFSET ...
/// FETCH paging as SQL Server would.
/// </summary>
public class SqlServerStandInCommand : SqliteCommand
{
    private static readonly Regex CreateProcedure = new(@"^\s*CREATE\s+PROC(?:EDURE)?\s+\[?(\w+)\]?.*?\bAS\b(.*)$",
        RegexOptions.IgnoreCase | RegexOptions.Singleline);
    private static readonly Regex IfNotExists = new(@"^\s*IF\s+NOT\s+EXISTS\s*\((.*?)\)\s*BEGIN\b(.*?)\bEND\s+ELSE\s+BEGIN\b(.*)\bEND\s*;?\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Singleline);
    private static readonly Regex StatementStart = new(@"^(\s*)(SELECT|INSERT|UPDATE|DELETE)\b",
        RegexOptions.IgnoreCase | RegexOptions.Multiline);
    private static readonly Regex OffsetFetch = new(@"\bOFFSET\s+(\S+)\s+ROWS\s+FETCH\s+NEXT\s+(\S+)\s+ROWS\s+ONLY\b",
        RegexOptions.IgnoreCase);

    private CommandType _commandType = CommandType.Text;

    /// <summary>Text or StoredProcedure.</summary>
    public override CommandType CommandType
    {
        get => _commandType;
        set => _commandType = value;
    }

    private Dictionary<string, string> Procedures => ((SqlServerStandInConnection)Connection!).Procedures;

    /// <summary>Keeps the body of CREATE PROCEDURE; runs any other statement.</summary>
    public override int ExecuteNonQuery()
    {
        var procedure = CreateProcedure.Match(CommandText);
        if (!procedure.Success)
            return base.ExecuteNonQuery();

        Procedures[procedure.Groups[1].Value] = procedure.Groups[2].Value;
        return -1;
    }

    /// <summary>Runs a procedure, an upsert or a paged query as T-SQL does; runs any other query.</summary>
    public override SqliteDataReader ExecuteReader(CommandBehavior behavior)
    {
        var sql = CommandText;
        if (_commandType == CommandType.StoredProcedure)
        {
            var name = sql.Trim().Trim('[', ']');
            if (!Procedures.TryGetValue(name, out var body))
                throw new SqliteException($"Could not find stored procedure '{name}'.", 1);
            sql = body;
        }

        var upsert = IfNotExists.Match(sql);
        if (upsert.Success)
        {
            CommandText = upsert.Groups[1].Value;
            bool exists;
            using (var reader = base.ExecuteReader())
                exists = reader.Read();
            // T-SQL lets a branch leave out the ';' between its statements; SQLite does not.
            sql = StatementStart.Replace(upsert.Groups[exists ? 3 : 2].Value, ";$1$2");
        }

        CommandText = OffsetFetch.Replace(sql, "LIMIT $2 OFFSET $1");
        return base.ExecuteReader(behavior);
    }
}
