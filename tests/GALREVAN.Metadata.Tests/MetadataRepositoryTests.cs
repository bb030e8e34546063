/*
 * Tests the repository's SaveAsync against a fresh Database per test, checking results through a
 * separate context. One test shows that saving with the content flag replaces only rows in that
 * flag's group. The other covers insert, update by Id, and the copies returned.
 */
using GALREVAN.Metadata.Entities;

namespace GALREVAN.Metadata.Tests;

public class MetadataRepositoryTests
{
    /// <summary>
    /// Each entity gets a new Id but shares one original id and type, so rows differ only by flag
    /// and value.
    /// </summary>
    private static MetadataEntity Entity(Guid applicationId, bool isMetadataContent, string value) =>
        new() { Id = Guid.NewGuid(), ApplicationId = applicationId, IsMetadataContent = isMetadataContent, StringValue = value, OriginalId = "doc-1", OriginalType = "document" };

    [Fact]
    public async Task SaveAsync_with_isMetadataContent_replaces_within_that_group()
    {
        using var db = new Database();
        db.Add(Entity(db.ApplicationId, true, "old content"), Entity(db.ApplicationId, false, "definition"));

        // Only the true-flagged group is replaced, so the false-flagged definition row must
        // remain.
        await db.Metadata().SaveAsync(db.ApplicationId, true, new[] { Entity(db.ApplicationId, true, "new content") });

        Assert.Equal(["definition", "new content"], db.Context().MetadataEntities.Select(x => x.StringValue).AsEnumerable().Order());
    }

    [Fact]
    public async Task SaveAsync_inserts_then_updates_by_id_and_returns_the_rows_read_back()
    {
        using var db = new Database();
        // The random ApplicationId here is replaced by db.ApplicationId, as the assertion below
        // shows.
        var entity = Entity(Guid.NewGuid(), true, "draft");
        entity.DateTimeValue = new DateTime(2026, 1, 2, 3, 4, 5);
        entity.MetadataId = Guid.NewGuid();

        var inserted = (await db.Metadata().SaveAsync(db.ApplicationId, new[] { entity })).Single();
        Assert.NotSame(entity, inserted);
        Assert.Equal((entity.Id, db.ApplicationId, "draft", entity.DateTimeValue, entity.MetadataId),
            (inserted.Id, inserted.ApplicationId, inserted.StringValue, inserted.DateTimeValue, inserted.MetadataId));

        entity.StringValue = "final";
        entity.SortOrder = 3;
        // The Id is unchanged, so this updates the row, and the Single below confirms no second
        // row was added.
        var updated = (await db.Metadata().SaveAsync(db.ApplicationId, new[] { entity })).Single();
        Assert.Equal(("final", 3), (updated.StringValue, updated.SortOrder));
        var stored = db.Context().MetadataEntities.Single();
        Assert.Equal((entity.Id, "final"), (stored.Id, stored.StringValue));

        var untyped = Entity(db.ApplicationId, false, "untyped");
        // A null OriginalType must still save.
        untyped.OriginalType = null;
        Assert.Equal("untyped", (await db.Metadata().SaveAsync(db.ApplicationId, new[] { untyped })).Single().StringValue);
    }
}
