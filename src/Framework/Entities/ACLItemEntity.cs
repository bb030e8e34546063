namespace GALREVAN.Framework.Entities;

/// <summary>
/// One access-control entry that a source object (OriginalId, OriginalType) keeps for an object.
/// </summary>
public class ACLItemEntity
{
    /// <summary>Entry identifier.</summary>
    public Guid Id { get; set; }

    /// <summary>Application that owns the entry.</summary>
    public Guid ApplicationId { get; set; }

    /// <summary>Identifier of the object the entry grants access to.</summary>
    public Guid? ObjectId { get; set; }

    /// <summary>Kind of access granted.</summary>
    public string? AccessType { get; set; }

    /// <summary>Code of the object.</summary>
    public string? ObjectCode { get; set; }

    /// <summary>Name of the object.</summary>
    public string? ObjectName { get; set; }

    /// <summary>Type of the object.</summary>
    public string? ObjectType { get; set; }

    /// <summary>Identifier of the source object that owns the entry.</summary>
    public string? OriginalId { get; set; }

    /// <summary>Type of the source object that owns the entry.</summary>
    public string? OriginalType { get; set; }
}
