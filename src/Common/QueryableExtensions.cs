using System.Linq.Expressions;

namespace GALREVAN.Metadata.Common;

/// <summary>
/// Sorting of queries by property name.
/// </summary>
public static class QueryableExtensions
{
    /// <summary>
    /// Sorts by a "+A,-B" sort: by A ascending, then by B descending.
    /// </summary>
    public static IQueryable<T> ApplySorting<T>(this IQueryable<T> query, string sort)
    {
        var first = true;
        foreach (var field in sort.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var parameter = Expression.Parameter(typeof(T), "x");
            var property = Expression.Property(parameter, field.TrimStart('+', '-'));
            var method = (first ? "OrderBy" : "ThenBy") + (field.StartsWith('-') ? "Descending" : "");
            query = query.Provider.CreateQuery<T>(Expression.Call(typeof(Queryable), method, new[] { typeof(T), property.Type },
                query.Expression, Expression.Quote(Expression.Lambda(property, parameter))));
            first = false;
        }

        return query;
    }
}
