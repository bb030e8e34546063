/*
 * Gives each test its own open in-memory database, with the schema created and the DB script run
 * on it. Repositories are handed out over a new MetadataDbContext each, all built from the same
 * options and so the same connection. Meta class repositories share one memory cache, so cached
 * lists last across calls within a test but not between tests. Dispose closes the connection,
 * which discards the database.
 */
using GALREVAN.Framework.Cache;
using GALREVAN.Metadata.Business;
using GALREVAN.Metadata.DB;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using SqlServerStandIn;

namespace GALREVAN.Metadata.Tests;

/// <summary>
/// An in-memory database on the SQL Server stand-in, set up as the library's caller does, and
/// repositories over it with a fresh context each.
/// </summary>
public sealed class Database : IDisposable
{
    private readonly DbContextOptions<MetadataDbContext> _options;
    private readonly MemoryCacheService _cache = new(new MemoryCache(new MemoryCacheOptions()));

    public Database()
    {
        // The Connection property initializer runs before this body, so the connection already
        // exists here; it must stay open, or the in-memory database is lost.
        Connection.Open();
        _options = new DbContextOptionsBuilder<MetadataDbContext>().UseSqlite(Connection).Options;
        using var context = Context();
        context.Database.EnsureCreated();
        context.Database.ExecuteSqlRaw(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "DB", "ListAllMetaClasses.sql")));
    }

    public Guid ApplicationId { get; } = Guid.NewGuid();

    public SqlServerStandInConnection Connection { get; } = new("Data Source=:memory:");

    public MetadataDbContext Context() => new(_options);

    public ACLItemRepository AclItems() => new(Context());

    public MetadataRepository Metadata() => new(Context());

    public MetaClassRepository MetaClasses() => new(Context(), _cache);

    /// <summary>
    /// Seeds rows through a short-lived context, without going through any repository or the cache.
    /// </summary>
    public void Add(params object[] entities)
    {
        using var context = Context();
        context.AddRange(entities);
        context.SaveChanges();
    }

    public void Dispose() => Connection.Dispose();
}
