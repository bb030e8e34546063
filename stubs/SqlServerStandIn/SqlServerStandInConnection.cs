// Stands in for Microsoft SQL Server, which can't run here: a SQLite connection whose commands run
// the T-SQL that the library sends. Real use builds MetadataDbContext with UseSqlServer instead.
using System.Data;
using Dapper;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

/// <summary>
/// A SQLite connection that keeps the procedures created on it and hands out commands that run
/// the library's T-SQL.
/// </summary>
public class SqlServerStandInConnection : SqliteConnection
{
    static SqlServerStandInConnection()
    {
        // SQLite keeps Guids as TEXT, which Dapper can't read back into a Guid by itself.
        SqlMapper.AddTypeHandler(new GuidTypeHandler());
    }

    /// <summary>Creates the connection, as SqliteConnection does.</summary>
    public SqlServerStandInConnection(string connectionString) : base(connectionString)
    {
    }

    /// <summary>Bodies of the procedures created on this connection, by name.</summary>
    internal Dictionary<string, string> Procedures { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Creates a command that runs T-SQL, in the connection's open transaction.</summary>
    public override SqliteCommand CreateCommand()
    {
        return new SqlServerStandInCommand { Connection = this, CommandTimeout = DefaultTimeout, Transaction = Transaction };
    }

    private class GuidTypeHandler : SqlMapper.TypeHandler<Guid>
    {
        public override void SetValue(IDbDataParameter parameter, Guid value) => parameter.Value = value;

        public override Guid Parse(object value) => Guid.Parse((string)value);
    }
}
