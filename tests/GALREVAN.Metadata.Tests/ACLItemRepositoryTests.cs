/*
 * Tests ACLItemRepository on a fresh Database for each test. Entries are seeded through
 * Database.Add and changed through the repository. They are then read back with Stored, which
 * turns every row into "scope type id access" text and sorts it, so no assertion depends on row
 * order. The tests check three things: replacing and deleting touch only the given application and
 * original type, and CreateOrUpdateAsync returns its items in input order.
 */
using GALREVAN.Framework.Entities;

namespace GALREVAN.Metadata.Tests;

public class ACLItemRepositoryTests
{
    /// <summary>
    /// Every call makes a new Id, so two items with the same original id and type are still
    /// separate rows.
    /// </summary>
    private static ACLItemEntity Item(Guid applicationId, string originalId, string? originalType, string accessType = "read") =>
        new() { Id = Guid.NewGuid(), ApplicationId = applicationId, OriginalId = originalId, OriginalType = originalType, AccessType = accessType };

    /// <summary>
    /// Rows of any other application print as "other", and a null OriginalType prints as nothing,
    /// which leaves two spaces, as in "app  doc-1 read".
    /// </summary>
    private static string[] Stored(Database db) =>
        db.Context().AclItemEntities.AsEnumerable()
            .Select(x => $"{(x.ApplicationId == db.ApplicationId ? "app" : "other")} {x.OriginalType} {x.OriginalId} {x.AccessType}")
            .Order().ToArray();

    [Fact]
    public async Task SaveAsync_replaces_the_entries_of_its_original_ids_within_application_and_type()
    {
        using var db = new Database();
        var otherApplication = Guid.NewGuid();
        db.Add(Item(db.ApplicationId, "doc-1", "document"), Item(db.ApplicationId, "doc-2", "document"),
            Item(db.ApplicationId, "doc-1", "folder"), Item(otherApplication, "doc-1", "document"));

        // Only doc-1 under "document" in this application is expected to change to write; doc-2,
        // the "folder" row and the other application's doc-1 keep "read".
        await db.AclItems().SaveAsync(db.ApplicationId, "document", new[] { Item(db.ApplicationId, "doc-1", "document", "write") });
        string[] expected = ["app document doc-1 write", "app document doc-2 read", "app folder doc-1 read", "other document doc-1 read"];
        Assert.Equal(expected, Stored(db));

        // The overload that also takes the original id "doc-1" replaces just that entry, so
        // "write" becomes "owner" and every other row is unchanged.
        await db.AclItems().SaveAsync(db.ApplicationId, "doc-1", "document", new[] { Item(db.ApplicationId, "doc-1", "document", "owner") });
        Assert.Equal(expected.Select(x => x.Replace("doc-1 write", "doc-1 owner")), Stored(db));
    }

    [Fact]
    public async Task CreateOrUpdateAsync_inserts_then_updates_in_input_order_under_the_given_application()
    {
        using var db = new Database();
        // The items carry random application ids; the call is expected to store and return them
        // under db.ApplicationId instead.
        var items = new[] { Item(Guid.NewGuid(), "doc-2", "document"), Item(Guid.NewGuid(), "doc-1", null) };

        var inserted = (await db.AclItems().CreateOrUpdateAsync(db.ApplicationId, items)).ToList();
        Assert.Equal(items.Select(x => x.Id), inserted.Select(x => x.Id));
        Assert.All(inserted, x => Assert.Equal(db.ApplicationId, x.ApplicationId));

        items[0].AccessType = "write";
        items[1].ObjectCode = "sales";
        // The same Ids are sent again, so the rows are updated rather than added, and Stored still
        // holds exactly two rows.
        var updated = (await db.AclItems().CreateOrUpdateAsync(db.ApplicationId, items)).ToList();
        Assert.Equal(["write", "read"], updated.Select(x => x.AccessType));
        Assert.Equal([null, "sales"], updated.Select(x => x.ObjectCode));
        Assert.Equal(["app  doc-1 read", "app document doc-2 write"], Stored(db));
    }

    [Fact]
    public async Task DeleteByOriginalAsync_removes_only_the_given_type_and_application()
    {
        using var db = new Database();
        db.Add(Item(db.ApplicationId, "doc-1", "document"), Item(db.ApplicationId, "doc-2", "document"), Item(db.ApplicationId, "doc-3", "document"),
            Item(db.ApplicationId, "doc-1", "folder"), Item(Guid.NewGuid(), "doc-1", "document"));

        // doc-1 and doc-2 of "document" in this application go; doc-3, the "folder" doc-1 and the
        // other application's doc-1 remain.
        await db.AclItems().DeleteByOriginalAsync(db.ApplicationId, "document", new[] { "doc-1", "doc-2" });

        Assert.Equal(["app document doc-3 read", "app folder doc-1 read", "other document doc-1 read"], Stored(db));
    }
}
