/*
 * Stores access-control entries for an application in two ways. The EF Core path uses the injected
 * MetadataDbContext to replace or delete every entry tied to a set of OriginalId values in one
 * SaveChangesAsync call. The SQL path runs hand-built SQL with Dapper on that context's connection
 * and inserts or updates entries one at a time, keyed on Id and ApplicationId. The SQL path reads
 * its table name from the context's model, and rows it writes are not added to the change tracker.
 */
using Dapper;
using GALREVAN.Framework.Entities;
using Microsoft.EntityFrameworkCore;
using GALREVAN.Metadata.DB;
using static Dapper.SqlMapper;

namespace GALREVAN.Metadata.Business;

public interface IACLItemRepository
{
    Task<IEnumerable<ACLItemEntity>> SaveAsync(Guid applicationId, string originalType, IEnumerable<ACLItemEntity> aclItems);

    Task<IEnumerable<ACLItemEntity>> SaveAsync(Guid applicationId, string originalId, string originalType, IEnumerable<ACLItemEntity> aclItems);

    /// <summary>
    /// Upserts each item by Id and ApplicationId and returns the rows as read back from the table,
    /// in input order.
    /// </summary>
    Task<IEnumerable<ACLItemEntity>> CreateOrUpdateAsync(Guid applicationId, IEnumerable<ACLItemEntity> aclItems);

    Task DeleteByOriginalAsync(Guid applicationId, string originalType, IEnumerable<string> originalIds);
}

public class ACLItemRepository : IACLItemRepository
{
    private readonly MetadataDbContext _dbContext;

    public ACLItemRepository(MetadataDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    /// <summary>
    /// Read from the EF model on each access and spliced into the SQL text as [name], so the SQL
    /// follows whatever table the ACLItemEntity mapping names.
    /// </summary>
    private string ACLItemEntityTableName => _dbContext.Model.FindEntityType(typeof(ACLItemEntity)).GetTableName();

    public async Task<IEnumerable<ACLItemEntity>> CreateOrUpdateAsync(Guid applicationId, IEnumerable<ACLItemEntity> aclItems)
    {
        var updates = new List<ACLItemEntity>();

        // One database round trip per item, so an empty aclItems returns an empty list without
        // running any query.
        foreach (var x in aclItems)
        {
            var connection = _dbContext.Database.GetDbConnection();
                
            // @ApplicationId takes the applicationId argument, not x.ApplicationId, for both the
            // existence check and the inserted row.
            var dicPara = new Dictionary<string, object?>()
            {
                { "@Id", x.Id },
                { "@ApplicationId", applicationId },
                { "@AccessType", x.AccessType },
                { "@ObjectCode", x.ObjectCode },
                { "@ObjectId", x.ObjectId },
                { "@ObjectName", x.ObjectName },
                { "@ObjectType", x.ObjectType },
                { "@OriginalId", x.OriginalId },
                { "@OriginalType", x.OriginalType }
            };
            
            // Column names come from property names via nameof, so each property must match its
            // column. When no row has this Id in this application, the item is inserted; otherwise
            // every column except Id and ApplicationId is overwritten. For example, the same item
            // saved twice is inserted on the first call and updated on the second.
            var sql = $@"
IF NOT EXISTS (
    SELECT [{nameof(x.Id)}] 
    FROM [{ACLItemEntityTableName}] 
    WHERE 
        [{nameof(x.Id)}] = @Id AND
        [{nameof(x.ApplicationId)}] = @ApplicationId)
BEGIN
    INSERT INTO [{ACLItemEntityTableName}]
    (
        [{nameof(x.Id)}]
        ,[{nameof(x.ApplicationId)}]
        ,[{nameof(x.AccessType)}]
        ,[{nameof(x.ObjectCode)}]
        ,[{nameof(x.ObjectId)}]
        ,[{nameof(x.ObjectName)}]
        ,[{nameof(x.ObjectType)}]
        ,[{nameof(x.OriginalId)}]
        ,[{nameof(x.OriginalType)}]
    )
    VALUES(
         @{nameof(x.Id)}
        ,@{nameof(x.ApplicationId)}
        ,@{nameof(x.AccessType)}
        ,@{nameof(x.ObjectCode)}
        ,@{nameof(x.ObjectId)}
        ,@{nameof(x.ObjectName)}
        ,@{nameof(x.ObjectType)}
        ,@{nameof(x.OriginalId)}
        ,@{nameof(x.OriginalType)}
);

SELECT *
FROM [{ACLItemEntityTableName}]
WHERE 
    [{nameof(x.Id)}] = @Id AND
    [{nameof(x.ApplicationId)}] = @ApplicationId AND
    ([{nameof(x.OriginalType)}] = @OriginalType OR ([{nameof(x.OriginalType)}] IS NULL AND @OriginalType IS NULL));

END
ELSE
BEGIN
    UPDATE [{ACLItemEntityTableName}]
    SET 
         [{nameof(x.AccessType)}]=@{nameof(x.AccessType)}
        ,[{nameof(x.ObjectCode)}]=@{nameof(x.ObjectCode)}
        ,[{nameof(x.ObjectId)}]=@{nameof(x.ObjectId)}
        ,[{nameof(x.ObjectName)}]=@{nameof(x.ObjectName)}
        ,[{nameof(x.ObjectType)}]=@{nameof(x.ObjectType)}
        ,[{nameof(x.OriginalId)}]=@{nameof(x.OriginalId)}
        ,[{nameof(x.OriginalType)}]=@{nameof(x.OriginalType)}

    WHERE 
        [{nameof(x.Id)}] = @Id AND
        [{nameof(x.ApplicationId)}] = @ApplicationId 

    SELECT *
    FROM [{ACLItemEntityTableName}]
    WHERE 
        [{nameof(x.Id)}] = @Id AND
        [{nameof(x.ApplicationId)}] = @ApplicationId AND
        ([{nameof(x.OriginalType)}] = @OriginalType OR ([{nameof(x.OriginalType)}] IS NULL AND @OriginalType IS NULL));
END";

            // QueryFirstAsync throws if the SELECT in the chosen branch returns no row. Both
            // branches also filter on OriginalType, where a null OriginalType matches a null
            // stored value, so the row just written always comes back.
            var update = await connection.QueryFirstAsync<ACLItemEntity>(sql, dicPara);

            updates.Add(update);
        }

        return updates;
    }

    /// <summary>
    /// Removes every entry of the application and originalType whose OriginalId is in
    /// originalIds. An empty list removes nothing.
    /// </summary>
    public async Task DeleteByOriginalAsync(Guid applicationId, string originalType, IEnumerable<string> originalIds)
    {
        var oldItems = _dbContext.AclItemEntities.AsNoTracking()
            .Where(x => x.ApplicationId == applicationId && x.OriginalType == originalType && originalIds.Contains(x.OriginalId));

        // oldItems is untracked, so RemoveRange runs the query and attaches each result in the
        // Deleted state for SaveChangesAsync to remove.
        _dbContext.AclItemEntities.RemoveRange(oldItems);
        await _dbContext.SaveChangesAsync();
    }

    public async Task<IEnumerable<ACLItemEntity>> SaveAsync(Guid applicationId, string originalType, IEnumerable<ACLItemEntity> aclItems)
    {
        // Deferred: EF Core evaluates this set only when the delete query runs. For example,
        // OriginalIds a, a, b become the filter set {a, b}.
        var originalIds = aclItems.Select(x => x.OriginalId).Distinct();

        var oldItems = _dbContext.AclItemEntities
            .Where(x => originalIds.Contains(x.OriginalId) && 
                        (x.OriginalType == originalType) && 
                        (x.ApplicationId == applicationId));

        // Old rows are chosen by the arguments, while the added rows keep the ApplicationId and
        // OriginalType set on each item. Both the removals and the additions go out in a single
        // SaveChangesAsync call.
        _dbContext.AclItemEntities.RemoveRange(oldItems);
        _dbContext.AclItemEntities.AddRange(aclItems);
        await _dbContext.SaveChangesAsync();
        return aclItems;
    }

    public async Task<IEnumerable<ACLItemEntity>> SaveAsync(Guid applicationId, string originalId, string originalType, IEnumerable<ACLItemEntity> aclItems)
    {
        // Delegates to the overload above, which takes the OriginalIds to replace from aclItems.
        return await SaveAsync(applicationId, originalType, aclItems);
    }
}
