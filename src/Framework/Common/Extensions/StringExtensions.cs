namespace GALREVAN.Framework.Common.Extensions;

/// <summary>
/// Helpers that build parts of queries from strings.
/// </summary>
public static class StringExtensions
{
    /// <summary>
    /// Turns comma-separated field names, each led by '-' (descending), '+' or nothing
    /// (ascending), into the "+Field,-Field" form.
    /// </summary>
    public static string FormatSortInput(this string sort)
    {
        return string.Join(",", sort.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(x => x.StartsWith('-') || x.StartsWith('+') ? x : "+" + x));
    }

    /// <summary>
    /// Builds " ([A] LIKE CONCAT('%', @p, '%') OR [B] LIKE ...)": any of the fields contains the
    /// value of the parameter.
    /// </summary>
    public static string BuildContainsQueryString(this IEnumerable<string> fields, string parameterName)
    {
        return $" ({string.Join(" OR ", fields.Select(x => $"[{x}] LIKE CONCAT('%', {parameterName}, '%')"))})";
    }
}
