using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Nodes;

namespace GALREVAN.Framework.Entities.Metadata;

/// <summary>
/// A meta class of an application: a type of object and the fields it has.
/// </summary>
public class MetaClass
{
    /// <summary>Class identifier.</summary>
    public Guid Id { get; set; }

    /// <summary>Application that owns the class.</summary>
    public Guid ApplicationId { get; set; }

    /// <summary>User who created the class.</summary>
    public Guid? CreatedByUserId { get; set; }

    /// <summary>User who last modified the class.</summary>
    public Guid? LastModifiedByUserId { get; set; }

    /// <summary>Code of the class, unique within the application.</summary>
    public string? Code { get; set; }

    /// <summary>Name shown for the class.</summary>
    public string? FriendlyName { get; set; }

    /// <summary>Description of the class.</summary>
    public string? Description { get; set; }

    /// <summary>Provider of the class's metadata.</summary>
    public string? MetadataProvider { get; set; }

    /// <summary>Type of the class.</summary>
    public string? Type { get; set; }

    /// <summary>The class's fields, as JSON.</summary>
    public string? MetaFieldsJson { get; set; }

    /// <summary>Whether the class is active.</summary>
    public bool IsActive { get; set; }

    /// <summary>Whether the class is soft-deleted.</summary>
    public bool IsDeleted { get; set; }

    /// <summary>Position of the class.</summary>
    public int Order { get; set; }

    /// <summary>When the class was created.</summary>
    public DateTime CreatedOnDate { get; set; }

    /// <summary>When the class was last modified.</summary>
    public DateTime LastModifiedOnDate { get; set; }

    /// <summary>The class's fields, read from and written to MetaFieldsJson.</summary>
    [NotMapped]
    public JsonArray? MetaFields
    {
        get => MetaFieldsJson == null ? null : JsonNode.Parse(MetaFieldsJson)?.AsArray();
        set => MetaFieldsJson = value?.ToJsonString();
    }
}
