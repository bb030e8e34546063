// The caller's part: a database, a cache and the repositories over them, then each job once.
// SqlServerStandInConnection stands in for SQL Server; real use calls UseSqlServer instead.
using GALREVAN.Framework.Cache;
using GALREVAN.Framework.Entities;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.Metadata.Business;
using GALREVAN.Metadata.Business.Models;
using GALREVAN.Metadata.DB;
using GALREVAN.Metadata.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using SqlServerStandIn;

// An in-memory SQLite database lasts only while this connection is open, so it is opened once and
// shared by every context built from the options; disposing it at the end discards the data.
using var connection = new SqlServerStandInConnection("Data Source=:memory:");
connection.Open();
// The options hold this already-open connection object, so each MetadataDbContext made from them
// sees the same in-memory database.
var options = new DbContextOptionsBuilder<MetadataDbContext>().UseSqlite(connection).Options;
using (var setup = new MetadataDbContext(options))
{
    setup.Database.EnsureCreated();
    // The script is read from a DB folder under the output directory, so it has to be copied there
    // with the build.
    setup.Database.ExecuteSqlRaw(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "DB", "ListAllMetaClasses.sql")));
}

// One cache serves every repository made below, so a list cached by one call is seen by the calls
// after it.
var cache = new MemoryCacheService(new MemoryCache(new MemoryCacheOptions()));
// A fresh context for each call, as a scoped request would have.
MetaClassRepository MetaClasses() => new(new MetadataDbContext(options), cache);
var applicationId = Guid.NewGuid();

// Neither class sets an Id, and the tests expect SaveAsync to derive each one from its code; the
// printed ids show the result.
var saved = await MetaClasses().SaveAsync(applicationId, new[]
{
    new MetaClass { Code = "customer", FriendlyName = "Customer", Type = "entity", IsActive = true },
    new MetaClass { Code = "order", FriendlyName = "Order", Type = "entity", IsActive = true },
});
Console.WriteLine($"SaveAsync: {string.Join(", ", saved.Select(x => $"{x.Code} {x.Id}"))}");
// With PageSize 1 and Sort "-Code", descending code puts "order" before "customer", so only
// "order" is on page 1, while TotalRecords still counts both, giving 2.
var page = await MetaClasses().GetAllAsync(applicationId, new MetaClassQueryModel { PageSize = 1, Sort = "-Code" });
Console.WriteLine($"GetAllAsync: {page.TotalRecords} classes, page 1: {string.Join(", ", page.Content.Select(x => x.Code))}");
var customer = await MetaClasses().FindByCodeAsync(applicationId, "customer");
Console.WriteLine($"FindByCodeAsync: {customer?.Code} {customer?.Id}");
// The null-forgiving customer! relies on the lookup above having found the class; a null would
// throw here.
var deleted = await MetaClasses().DeleteAsync(applicationId, customer!.Id);
Console.WriteLine($"DeleteAsync: {deleted.Code} IsDeleted={deleted.IsDeleted}");
// The delete is a write, which the tests show also refreshes the cached list, so only "order"
// should be listed here.
Console.WriteLine($"ListAllAsync after DeleteAsync: {string.Join(", ", (await MetaClasses().ListAllAsync(applicationId)).Select(x => x.Code))}");

var acl = new[]
{
    new ACLItemEntity { Id = Guid.NewGuid(), ApplicationId = applicationId, AccessType = "read", ObjectCode = "sales", OriginalId = "doc-1", OriginalType = "document" },
};
// Like the meta class calls, each ACL call gets its own context; "document" is the original type
// whose entries SaveAsync replaces.
await new ACLItemRepository(new MetadataDbContext(options)).SaveAsync(applicationId, "document", acl);
// The same object with the same Id is changed and sent again, and the tests expect
// CreateOrUpdateAsync to update that row rather than add one, so "write" is printed.
acl[0].AccessType = "write";
foreach (var item in await new ACLItemRepository(new MetadataDbContext(options)).CreateOrUpdateAsync(applicationId, acl))
    Console.WriteLine($"ACL CreateOrUpdateAsync: {item.OriginalId} {item.ObjectCode} {item.AccessType}");

var metadata = new[]
{
    new MetadataEntity { Id = Guid.NewGuid(), ApplicationId = applicationId, MetaFieldName = "Title", StringValue = "Draft", IsMetadataContent = true, OriginalId = "doc-1", OriginalType = "document" },
};
await new MetadataRepository(new MetadataDbContext(options)).SaveAsync(applicationId, true, metadata);
// The same entry object, with the same Id, is changed and saved again, so the second save meets a
// row that already exists.
metadata[0].StringValue = "Final";
foreach (var item in await new MetadataRepository(new MetadataDbContext(options)).SaveAsync(applicationId, metadata))
    Console.WriteLine($"Metadata SaveAsync: {item.MetaFieldName} = {item.StringValue}");
