namespace GALREVAN.Metadata.Business.Models;

/// <summary>
/// Filters, sort and page of a meta class query.
/// </summary>
public class MetaClassQueryModel
{
    /// <summary>Rows a page; 20 when not set.</summary>
    public int? PageSize { get; set; }

    /// <summary>Page number, from 1; 1 when not set.</summary>
    public int? CurrentPage { get; set; }

    /// <summary>Only the class with this id.</summary>
    public Guid? Id { get; set; }

    /// <summary>Only classes of this type.</summary>
    public string? Type { get; set; }

    /// <summary>A keyword searched in code, name and description.</summary>
    public string? Name { get; set; }

    /// <summary>A keyword searched in code, name and description.</summary>
    public string? FullTextSearch { get; set; }

    /// <summary>Sort, as comma-separated field names led by '-' for descending.</summary>
    public string? Sort { get; set; }

    /// <summary>Only classes with these codes.</summary>
    public IEnumerable<string>? Codes { get; set; }

    /// <summary>Keywords of which one is searched in code, name and description.</summary>
    public IEnumerable<string>? ListTextSearch { get; set; }

    /// <summary>Only classes with these ids.</summary>
    public IEnumerable<Guid>? ListId { get; set; }
}
