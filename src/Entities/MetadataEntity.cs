namespace GALREVAN.Metadata.Entities;

/// <summary>
/// One metadata field definition or value that a source object (OriginalId, OriginalType) keeps.
/// </summary>
public class MetadataEntity
{
    /// <summary>Entry identifier.</summary>
    public Guid Id { get; set; }

    /// <summary>Application that owns the entry.</summary>
    public Guid ApplicationId { get; set; }

    /// <summary>Metadata the entry belongs to.</summary>
    public Guid? MetadataId { get; set; }

    /// <summary>Parent entry.</summary>
    public Guid? ParentId { get; set; }

    /// <summary>Value of a Guid field.</summary>
    public Guid? GuidValue { get; set; }

    /// <summary>Whether the field accepts no value.</summary>
    public bool AllowNulls { get; set; }

    /// <summary>Whether the field can be searched.</summary>
    public bool AllowSearch { get; set; }

    /// <summary>Whether the field can be modified.</summary>
    public bool AllowToModify { get; set; }

    /// <summary>Whether the field can be viewed.</summary>
    public bool AllowToView { get; set; }

    /// <summary>Whether the value depends on the culture.</summary>
    public bool IsCultureSpecific { get; set; }

    /// <summary>Whether the entry is content rather than a definition.</summary>
    public bool IsMetadataContent { get; set; }

    /// <summary>Whether the value has several languages.</summary>
    public bool IsMultipleLanguage { get; set; }

    /// <summary>Value of a boolean field.</summary>
    public bool? BooleanValue { get; set; }

    /// <summary>Value of a date field.</summary>
    public DateTime? DateTimeValue { get; set; }

    /// <summary>Value of a number field.</summary>
    public double? DoubleValue { get; set; }

    /// <summary>Position among its siblings.</summary>
    public int? SortOrder { get; set; }

    /// <summary>Language of the value.</summary>
    public string? LanguageName { get; set; }

    /// <summary>Value of a text field.</summary>
    public string? StringValue { get; set; }

    /// <summary>Sort of the field's values.</summary>
    public string? Sort { get; set; }

    /// <summary>Related field names, as JSON.</summary>
    public string? RelatedFieldNameJson { get; set; }

    /// <summary>Default value of the field.</summary>
    public string? DefaultValue { get; set; }

    /// <summary>Display name of the entry.</summary>
    public string? DisplayName { get; set; }

    /// <summary>Display name of the field.</summary>
    public string? FieldDisplayName { get; set; }

    /// <summary>Values the field can be chosen from, as JSON.</summary>
    public string? FieldSelectionValueJson { get; set; }

    /// <summary>Type of the field.</summary>
    public string? FieldType { get; set; }

    /// <summary>Values of the field.</summary>
    public string? FieldValues { get; set; }

    /// <summary>Texts of the field's values.</summary>
    public string? FieldValueTexts { get; set; }

    /// <summary>Type of the field's values.</summary>
    public string? FieldValueType { get; set; }

    /// <summary>Name of the meta field.</summary>
    public string? MetaFieldName { get; set; }

    /// <summary>Identifier of the source object that owns the entry.</summary>
    public string? OriginalId { get; set; }

    /// <summary>Type of the source object that owns the entry.</summary>
    public string? OriginalType { get; set; }
}
