namespace GALREVAN.Metadata.Business.Models;

/// <summary>
/// The key of a meta class, as a paged query returns it.
/// </summary>
public class MetaClassIdObject
{
    /// <summary>Class identifier.</summary>
    public Guid Id { get; set; }

    /// <summary>Application that owns the class.</summary>
    public Guid ApplicationId { get; set; }
}
