using GALREVAN.Framework.Entities;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.Metadata.Entities;
using Microsoft.EntityFrameworkCore;

namespace GALREVAN.Metadata.DB;

/// <summary>
/// The metadata database. Its caller chooses the provider through the options.
/// </summary>
public class MetadataDbContext : DbContext
{
    /// <summary>Creates the context with options that the caller configured.</summary>
    public MetadataDbContext(DbContextOptions<MetadataDbContext> options) : base(options)
    {
    }

    /// <summary>ACL items.</summary>
    public DbSet<ACLItemEntity> AclItemEntities => Set<ACLItemEntity>();

    /// <summary>Metadata entries.</summary>
    public DbSet<MetadataEntity> MetadataEntities => Set<MetadataEntity>();

    /// <summary>Meta classes.</summary>
    public DbSet<MetaClass> MetaClasses => Set<MetaClass>();
}
