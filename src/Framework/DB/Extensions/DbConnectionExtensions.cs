using System.Data;
using Dapper;
using GALREVAN.Framework.Business;

namespace GALREVAN.Framework.DB.Extensions;

/// <summary>
/// Paged queries over a connection.
/// </summary>
public static class DbConnectionExtensions
{
    /// <summary>
    /// Reads one page of a table's rows that match where, sorted by a "+A,-B" sort, and the count
    /// of all matching rows, in one round trip.
    /// </summary>
    public static async Task<Pagination<T>> GetPagedAsync<T>(this IDbConnection connection, string tableName, string columns, string where,
        IDictionary<string, object> parameters, int currentPage, int pageSize, string sort)
    {
        var orderBy = string.Join(", ", sort.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(x => $"[{x.TrimStart('+', '-')}] {(x.StartsWith('-') ? "DESC" : "ASC")}"));
        var sql = $@"SELECT COUNT(*) FROM [{tableName}] WHERE {where};
SELECT {columns} FROM [{tableName}] WHERE {where} ORDER BY {orderBy} OFFSET @Offset ROWS FETCH NEXT @PageSize ROWS ONLY;";

        var queryParameters = new DynamicParameters(parameters);
        queryParameters.Add("@Offset", (currentPage - 1) * pageSize);
        queryParameters.Add("@PageSize", pageSize);

        using var results = await connection.QueryMultipleAsync(sql, queryParameters);
        var totalRecords = await results.ReadSingleAsync<int>();
        var content = await results.ReadAsync<T>();
        return new Pagination<T>(content, totalRecords, currentPage, pageSize);
    }
}
