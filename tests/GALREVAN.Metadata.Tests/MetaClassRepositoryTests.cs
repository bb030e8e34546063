/*
 * Tests MetaClassRepository over the Database helper. They check how SaveAsync picks ids and
 * matches existing rows, and how lists go through the cache that every repository of one Database
 * shares. They also check how GetAllAsync filters, sorts and pages, and that deletes only mark
 * classes deleted. Class builds unsaved classes without an Id, and Listed reads the cached list
 * sorted by code.
 */
using Dapper;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.Metadata.Business.Models;

namespace GALREVAN.Metadata.Tests;

public class MetaClassRepositoryTests
{
    /// <summary>
    /// No Id is set, so SaveAsync has to choose one; the first test expects it to be derived from
    /// the code.
    /// </summary>
    private static MetaClass Class(string code, string friendlyName, string type = "entity", bool isActive = true, string? description = null) =>
        new() { Code = code, FriendlyName = friendlyName, Type = type, IsActive = isActive, Description = description };

    private static async Task<string[]> Listed(Database db) =>
        (await db.MetaClasses().ListAllAsync(db.ApplicationId)).Select(x => x.Code!).Order().ToArray();

    [Fact]
    public async Task SaveAsync_inserts_by_code_id_updates_by_id_and_revives_a_deleted_code()
    {
        using var db = new Database();
        // The expected id comes from the code string alone, so "customer" gets the same id in any
        // application.
        var created = await db.MetaClasses().SaveAsync(db.ApplicationId, Class("customer", "Customer"));
        Assert.Equal(GuidUtils.GenerateGuidFromString("customer"), created.Id);

        var renamed = Class("client", "Client");
        // Passing the old id with a new code is a rename: the row keeps its id, and the list shows
        // "client" where "customer" was.
        renamed.Id = created.Id;
        await db.MetaClasses().SaveAsync(db.ApplicationId, new[] { renamed, Class("order", "Order") });
        Assert.Equal(["client", "order"], await Listed(db));
        Assert.Equal(created.Id, (await db.MetaClasses().FindByCodeAsync(db.ApplicationId, "client"))!.Id);

        await db.MetaClasses().DeleteByCodeAsync(db.ApplicationId, "order");
        // The "order" row still exists but is marked deleted, and FindAsync is expected to return
        // null for it.
        var order = await db.MetaClasses().FindAsync(db.ApplicationId, GuidUtils.GenerateGuidFromString("order"));
        Assert.Null(order);
        // Saving a deleted code again revives the same row: its id is still derived from "order",
        // IsDeleted is false, and the table still holds two rows.
        var revived = await db.MetaClasses().SaveAsync(db.ApplicationId, Class("order", "Orders"));
        Assert.Equal((GuidUtils.GenerateGuidFromString("order"), false), (revived.Id, revived.IsDeleted));
        Assert.Equal(2, db.Context().MetaClasses.Count());
        Assert.Equal("Orders", (await db.MetaClasses().FindByCodeAsync(db.ApplicationId, "order"))!.FriendlyName);
    }

    [Fact]
    public async Task Lists_read_through_the_procedure_and_stay_cached_until_a_write_or_InvalidCache()
    {
        using var db = new Database();
        var saved = (await db.MetaClasses().SaveAsync(db.ApplicationId, new[] { Class("a", "A"), Class("b", "B"), Class("c", "C") })).ToList();
        // A class saved under another application must not appear in this application's list.
        await db.MetaClasses().SaveAsync(Guid.NewGuid(), Class("other", "Other"));
        await db.MetaClasses().DeleteAsync(db.ApplicationId, saved[2].Id);

        Assert.Equal(["a", "b"], await Listed(db));
        // The deleted class "c" is left out even though its id is asked for.
        Assert.Equal(["b"], (await db.MetaClasses().ListByIdsAsync(db.ApplicationId, [saved[1].Id, saved[2].Id])).Select(x => x.Code));
        Assert.Equal("A", (await db.MetaClasses().FindAsync(db.ApplicationId, saved[0].Id))!.FriendlyName);

        // Raw SQL on the connection bypasses the repository, so the cached list is not cleared;
        // FindByCodeAsync still returning "A" shows that it reads the cached list.
        await db.Connection.ExecuteAsync("UPDATE [MetaClasses] SET [FriendlyName] = 'Changed' WHERE [Code] = 'a'");
        Assert.Equal("A", (await db.MetaClasses().FindByCodeAsync(db.ApplicationId, "a"))!.FriendlyName);
        await db.MetaClasses().InvalidCache(db.ApplicationId);
        Assert.Equal("Changed", (await db.MetaClasses().FindByCodeAsync(db.ApplicationId, "a"))!.FriendlyName);
    }

    [Fact]
    public async Task GetAllAsync_filters_pages_and_sorts()
    {
        using var db = new Database();
        await db.MetaClasses().SaveAsync(db.ApplicationId, new[]
        {
            Class("alpha", "Zeta", description: "first"), Class("beta", "Alpha", isActive: false, description: "second"),
            Class("gamma", "Mu", type: "view"), Class("delta", "Beta", description: "first"),
        });

        async Task<string[]> Codes(MetaClassQueryModel query) =>
            (await db.MetaClasses().GetAllAsync(db.ApplicationId, query)).Content.Select(x => x.Code!).ToArray();

        // The expected order matches FriendlyName ascending: Alpha (beta), Beta (delta), Mu
        // (gamma), Zeta (alpha); the inactive "beta" is still returned.
        Assert.Equal(["beta", "delta", "gamma", "alpha"], await Codes(new MetaClassQueryModel()));
        Assert.Equal(["gamma", "delta", "beta", "alpha"], await Codes(new MetaClassQueryModel { Sort = "-Code" }));
        // The codes filter keeps the same order, so delta (Beta) comes before alpha (Zeta).
        Assert.Equal(["delta", "alpha"], await Codes(new MetaClassQueryModel { Codes = ["alpha", "delta"] }));
        Assert.Equal(["gamma"], await Codes(new MetaClassQueryModel { Type = "view" }));
        // Both keywords must match: "first" is in the descriptions of alpha and delta, and "bet"
        // is in beta's code and delta's name "Beta", so only delta is left.
        Assert.Equal(["delta"], await Codes(new MetaClassQueryModel { Name = "first", FullTextSearch = "bet" }));

        // Page 2 with size 3 skips the first 3 of the 4 rows, leaving alpha, last by friendly
        // name, while TotalRecords still counts all 4.
        var page = await db.MetaClasses().GetAllAsync(db.ApplicationId, new MetaClassQueryModel { PageSize = 3, CurrentPage = 2 });
        Assert.Equal((4, 2, 3), (page.TotalRecords, page.CurrentPage, page.PageSize));
        Assert.Equal(["alpha"], page.Content.Select(x => x.Code));
    }

    [Fact]
    public async Task Deletes_mark_classes_deleted_and_unknown_ones_throw()
    {
        using var db = new Database();
        var saved = (await db.MetaClasses().SaveAsync(db.ApplicationId, new[] { Class("a", "A"), Class("b", "B"), Class("c", "C"), Class("d", "D") })).ToList();

        Assert.True((await db.MetaClasses().DeleteAsync(db.ApplicationId, saved[0].Id)).IsDeleted);
        // The unknown third id does not throw; it is skipped, so only the two existing classes
        // come back.
        Assert.Equal(2, (await db.MetaClasses().DeleteManyAsync(db.ApplicationId, [saved[1].Id, saved[2].Id, Guid.NewGuid()])).Count);
        Assert.True((await db.MetaClasses().DeleteByCodeAsync(db.ApplicationId, "d")).IsDeleted);
        Assert.All(db.Context().MetaClasses, x => Assert.True(x.IsDeleted));
        Assert.Empty(await Listed(db));

        // An unknown id throws ArgumentException with the message "MetaClassNotFound".
        var unknown = await Assert.ThrowsAsync<ArgumentException>(() => db.MetaClasses().DeleteAsync(db.ApplicationId, Guid.NewGuid()));
        Assert.Equal("MetaClassNotFound", unknown.Message);
        // A code that is already deleted also throws, so a deleted class counts as not found.
        var again = await Assert.ThrowsAsync<ArgumentException>(() => db.MetaClasses().DeleteByCodeAsync(db.ApplicationId, "d"));
        Assert.Equal("MetaClassNotFound", again.Message);
    }
}
