/*
 * Stores MetadataEntity rows for an application in two ways. One overload uses the EF Core context
 * to remove every stored row that has the chosen IsMetadataContent value and an OriginalId found
 * in the input, then adds the input, all in one SaveChangesAsync call. The other runs hand-built
 * SQL with Dapper on the context's connection to insert or update each row by Id and
 * ApplicationId, and it returns the rows as read back from the table. Both paths share the
 * injected MetadataDbContext, whose model supplies the table name spliced into the SQL.
 */
using Dapper;
using Microsoft.EntityFrameworkCore;
using GALREVAN.Framework.Entities;
using GALREVAN.Metadata.DB;
using GALREVAN.Metadata.Entities;
using static Dapper.SqlMapper;

namespace GALREVAN.Metadata.Business;

public interface IMetadataRepository
{
    /// <summary>
    /// Replaces rows by OriginalId within one application and one IsMetadataContent value.
    /// </summary>
    Task<IEnumerable<MetadataEntity>> SaveAsync(Guid applicationId, bool isMetadataContent, IEnumerable<MetadataEntity> metadataEntities);
        
    /// <summary>
    /// Upserts rows one at a time by Id and ApplicationId.
    /// </summary>
    Task<IEnumerable<MetadataEntity>> SaveAsync(Guid applicationId, IEnumerable<MetadataEntity> metadataEntities);
}

public class MetadataRepository : IMetadataRepository
{
    private readonly MetadataDbContext _dbContext;

    public MetadataRepository(MetadataDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    /// <summary>
    /// Looked up from the EF model on each access, so the SQL targets whatever table the
    /// MetadataEntity mapping names. It goes into the SQL text as [name], not as a parameter.
    /// </summary>
    private string MetadataEntityTableName => _dbContext.Model.FindEntityType(typeof(MetadataEntity)).GetTableName();

    /// <summary>
    /// Any stored row whose OriginalId is missing from the input is left untouched, so only the
    /// OriginalIds present are replaced.
    /// </summary>
    public async Task<IEnumerable<MetadataEntity>> SaveAsync(Guid applicationId, bool isMetadataContent, IEnumerable<MetadataEntity> metadataEntities)
    {
        // Deferred: EF Core evaluates this set when the delete query runs. For example, entities
        // with OriginalId a, a, b give the set {a, b}, and every matching stored row for a or b is
        // deleted before the three entities are added.
        var originalIds = metadataEntities.Select(x => x.OriginalId).Distinct();

        // The isMetadataContent argument only chooses which old rows go; the added rows keep
        // whatever IsMetadataContent each entity carries.
        var oldItems = _dbContext.MetadataEntities.AsNoTracking()
            .Where(x => x.ApplicationId == applicationId && x.IsMetadataContent == isMetadataContent && originalIds.Contains(x.OriginalId));

        // The query is untracked, so RemoveRange runs it and attaches each result in the Deleted
        // state; SaveChangesAsync then issues the deletes.
        _dbContext.MetadataEntities.RemoveRange(oldItems);
        _dbContext.MetadataEntities.AddRange(metadataEntities);
        // Removals and additions are written together in this one call.
        await _dbContext.SaveChangesAsync();
        // Returns the same instances that were passed in.
        return metadataEntities;
    }

    public async Task<IEnumerable<MetadataEntity>> SaveAsync(Guid applicationId, IEnumerable<MetadataEntity> metadataEntities)
    {
        // One round trip per entity, so an empty input returns an empty list without touching the
        // database.
        var updates = new List<MetadataEntity>();

        foreach (var metadataEntity in metadataEntities)
        {
            // Dapper runs on the context's own connection and opens it for the call if it is
            // closed.
            var connection = _dbContext.Database.GetDbConnection();
                
            // Every parameter named in the SQL needs a key here. @ApplicationId takes the
            // applicationId argument rather than metadataEntity.ApplicationId, so the lookup and
            // the inserted row both use the argument. Adding a column means changing this
            // dictionary, the INSERT column list, the VALUES list and the UPDATE SET list
            // together.
            var dicPara = new Dictionary<string, object?>()
            {
                { "@Id", metadataEntity.Id },
                { "@ApplicationId", applicationId },
                { "@LanguageName", metadataEntity.LanguageName },
                { "@ParentId", metadataEntity.ParentId },
                { "@StringValue", metadataEntity.StringValue },
                { "@SortOrder", metadataEntity.SortOrder },
                { "@Sort", metadataEntity.Sort },
                { "@RelatedFieldNameJson", metadataEntity.RelatedFieldNameJson },
                { "@AllowNulls", metadataEntity.AllowNulls },
                { "@AllowSearch", metadataEntity.AllowSearch },
                { "@AllowToModify", metadataEntity.AllowToModify },
                { "@AllowToView", metadataEntity.AllowToView },
                { "@BooleanValue", metadataEntity.BooleanValue },
                { "@DateTimeValue", metadataEntity.DateTimeValue },
                { "@DefaultValue", metadataEntity.DefaultValue },
                { "@DisplayName", metadataEntity.DisplayName },
                { "@DoubleValue", metadataEntity.DoubleValue },
                { "@FieldDisplayName", metadataEntity.FieldDisplayName },
                { "@FieldSelectionValueJson", metadataEntity.FieldSelectionValueJson },
                { "@FieldType", metadataEntity.FieldType },
                { "@FieldValues", metadataEntity.FieldValues },
                { "@FieldValueTexts", metadataEntity.FieldValueTexts },
                { "@FieldValueType", metadataEntity.FieldValueType },
                { "@GuidValue", metadataEntity.GuidValue },
                { "@IsCultureSpecific", metadataEntity.IsCultureSpecific },
                { "@IsMetadataContent", metadataEntity.IsMetadataContent },
                { "@IsMultipleLanguage", metadataEntity.IsMultipleLanguage },
                { "@MetaFieldName", metadataEntity.MetaFieldName },
                { "@OriginalId", metadataEntity.OriginalId },
                { "@OriginalType", metadataEntity.OriginalType },
                { "MetadataId", metadataEntity.MetadataId }
            };
            
            // The insert branch runs when no row has this Id in this application. Otherwise every
            // column except Id and ApplicationId is overwritten, including IsMetadataContent,
            // OriginalId and OriginalType, so an update can move a row to another OriginalId.
            // Column names follow property names through nameof, so renaming a property changes
            // the SQL. For example, the same entity saved twice is inserted on the first call and
            // updated on the second.
            var sql = $@"
IF NOT EXISTS (
    SELECT [Id] 
    FROM [{MetadataEntityTableName}] 
    WHERE 
        [{nameof(metadataEntity.Id)}] = @Id AND
        [{nameof(metadataEntity.ApplicationId)}] = @ApplicationId)
BEGIN
    INSERT INTO [{MetadataEntityTableName}]
    (
        [{nameof(metadataEntity.Id)}]
        ,[{nameof(metadataEntity.ApplicationId)}]
        ,[{nameof(metadataEntity.LanguageName)}]
        ,[{nameof(metadataEntity.ParentId)}]
        ,[{nameof(metadataEntity.StringValue)}]
        ,[{nameof(metadataEntity.SortOrder)}]
        ,[{nameof(metadataEntity.Sort)}]
        ,[{nameof(metadataEntity.RelatedFieldNameJson)}]
        ,[{nameof(metadataEntity.AllowNulls)}]
        ,[{nameof(metadataEntity.AllowSearch)}]
        ,[{nameof(metadataEntity.AllowToModify)}]
        ,[{nameof(metadataEntity.AllowToView)}]
        ,[{nameof(metadataEntity.BooleanValue)}]
        ,[{nameof(metadataEntity.DateTimeValue)}]
        ,[{nameof(metadataEntity.DefaultValue)}]
        ,[{nameof(metadataEntity.DisplayName)}]
        ,[{nameof(metadataEntity.DoubleValue)}]
        ,[{nameof(metadataEntity.FieldDisplayName)}]
        ,[{nameof(metadataEntity.FieldSelectionValueJson)}]
        ,[{nameof(metadataEntity.FieldType)}]
        ,[{nameof(metadataEntity.FieldValues)}]
        ,[{nameof(metadataEntity.FieldValueTexts)}]
        ,[{nameof(metadataEntity.FieldValueType)}]
        ,[{nameof(metadataEntity.GuidValue)}]
        ,[{nameof(metadataEntity.IsCultureSpecific)}]
        ,[{nameof(metadataEntity.IsMetadataContent)}]
        ,[{nameof(metadataEntity.IsMultipleLanguage)}]
        ,[{nameof(metadataEntity.MetaFieldName)}]
        ,[{nameof(metadataEntity.MetadataId)}]
        ,[{nameof(metadataEntity.OriginalId)}]
        ,[{nameof(metadataEntity.OriginalType)}]
    )
    VALUES(
         @{nameof(metadataEntity.Id)}
        ,@{nameof(metadataEntity.ApplicationId)}
        ,@{nameof(metadataEntity.LanguageName)}
        ,@{nameof(metadataEntity.ParentId)}
        ,@{nameof(metadataEntity.StringValue)}
        ,@{nameof(metadataEntity.SortOrder)}
        ,@{nameof(metadataEntity.Sort)}
        ,@{nameof(metadataEntity.RelatedFieldNameJson)}
        ,@{nameof(metadataEntity.AllowNulls)}
        ,@{nameof(metadataEntity.AllowSearch)}
        ,@{nameof(metadataEntity.AllowToModify)}
        ,@{nameof(metadataEntity.AllowToView)}
        ,@{nameof(metadataEntity.BooleanValue)}
        ,@{nameof(metadataEntity.DateTimeValue)}
        ,@{nameof(metadataEntity.DefaultValue)}
        ,@{nameof(metadataEntity.DisplayName)}
        ,@{nameof(metadataEntity.DoubleValue)}
        ,@{nameof(metadataEntity.FieldDisplayName)}
        ,@{nameof(metadataEntity.FieldSelectionValueJson)}
        ,@{nameof(metadataEntity.FieldType)}
        ,@{nameof(metadataEntity.FieldValues)}
        ,@{nameof(metadataEntity.FieldValueTexts)}
        ,@{nameof(metadataEntity.FieldValueType)}
        ,@{nameof(metadataEntity.GuidValue)}
        ,@{nameof(metadataEntity.IsCultureSpecific)}
        ,@{nameof(metadataEntity.IsMetadataContent)}
        ,@{nameof(metadataEntity.IsMultipleLanguage)}
        ,@{nameof(metadataEntity.MetaFieldName)}
        ,@{nameof(metadataEntity.MetadataId)}
        ,@{nameof(metadataEntity.OriginalId)}
        ,@{nameof(metadataEntity.OriginalType)}
);

SELECT *
FROM [{MetadataEntityTableName}]
WHERE 
    [{nameof(metadataEntity.Id)}] = @Id AND
    [{nameof(metadataEntity.ApplicationId)}] = @ApplicationId AND
    ([{nameof(metadataEntity.OriginalType)}] = @OriginalType OR ([{nameof(metadataEntity.OriginalType)}] IS NULL AND @OriginalType IS NULL))

END
ELSE
BEGIN
    UPDATE [{MetadataEntityTableName}]
    SET 
        [{nameof(metadataEntity.LanguageName)}]=@{nameof(metadataEntity.LanguageName)}
        ,[{nameof(metadataEntity.ParentId)}]=@{nameof(metadataEntity.ParentId)}
        ,[{nameof(metadataEntity.StringValue)}]=@{nameof(metadataEntity.StringValue)}
        ,[{nameof(metadataEntity.SortOrder)}]=@{nameof(metadataEntity.SortOrder)}
        ,[{nameof(metadataEntity.Sort)}]=@{nameof(metadataEntity.Sort)}
        ,[{nameof(metadataEntity.RelatedFieldNameJson)}]=@{nameof(metadataEntity.RelatedFieldNameJson)}
        ,[{nameof(metadataEntity.AllowNulls)}]=@{nameof(metadataEntity.AllowNulls)}
        ,[{nameof(metadataEntity.AllowSearch)}]=@{nameof(metadataEntity.AllowSearch)}
        ,[{nameof(metadataEntity.AllowToModify)}]=@{nameof(metadataEntity.AllowToModify)}
        ,[{nameof(metadataEntity.AllowToView)}]=@{nameof(metadataEntity.AllowToView)}
        ,[{nameof(metadataEntity.BooleanValue)}]=@{nameof(metadataEntity.BooleanValue)}
        ,[{nameof(metadataEntity.DateTimeValue)}]=@{nameof(metadataEntity.DateTimeValue)}
        ,[{nameof(metadataEntity.DefaultValue)}]=@{nameof(metadataEntity.DefaultValue)}
        ,[{nameof(metadataEntity.DisplayName)}]=@{nameof(metadataEntity.DisplayName)}
        ,[{nameof(metadataEntity.DoubleValue)}]=@{nameof(metadataEntity.DoubleValue)}
        ,[{nameof(metadataEntity.FieldDisplayName)}]=@{nameof(metadataEntity.FieldDisplayName)}
        ,[{nameof(metadataEntity.FieldSelectionValueJson)}]=@{nameof(metadataEntity.FieldSelectionValueJson)}
        ,[{nameof(metadataEntity.FieldType)}]=@{nameof(metadataEntity.FieldType)}
        ,[{nameof(metadataEntity.FieldValues)}]=@{nameof(metadataEntity.FieldValues)}
        ,[{nameof(metadataEntity.FieldValueTexts)}]=@{nameof(metadataEntity.FieldValueTexts)}
        ,[{nameof(metadataEntity.FieldValueType)}]=@{nameof(metadataEntity.FieldValueType)}
        ,[{nameof(metadataEntity.GuidValue)}]=@{nameof(metadataEntity.GuidValue)}
        ,[{nameof(metadataEntity.IsCultureSpecific)}]=@{nameof(metadataEntity.IsCultureSpecific)}
        ,[{nameof(metadataEntity.IsMetadataContent)}]=@{nameof(metadataEntity.IsMetadataContent)}
        ,[{nameof(metadataEntity.IsMultipleLanguage)}]=@{nameof(metadataEntity.IsMultipleLanguage)}
        ,[{nameof(metadataEntity.MetaFieldName)}]=@{nameof(metadataEntity.MetaFieldName)}
        ,[{nameof(metadataEntity.MetadataId)}]=@{nameof(metadataEntity.MetadataId)}
        ,[{nameof(metadataEntity.OriginalId)}]=@{nameof(metadataEntity.OriginalId)}
        ,[{nameof(metadataEntity.OriginalType)}] = @{nameof(metadataEntity.OriginalType)}
    WHERE 
        [{nameof(metadataEntity.Id)}] = @Id AND
        [{nameof(metadataEntity.ApplicationId)}] = @ApplicationId 

    SELECT *
    FROM [{MetadataEntityTableName}]
    WHERE 
        [Id] = @Id AND 
        [{nameof(metadataEntity.ApplicationId)}] = @ApplicationId
END";
            
            // QueryFirstAsync throws when the SELECT returns no row. The insert branch filters on
            // OriginalType as well, where a null OriginalType matches a null stored value, so the
            // new row always comes back. The update branch reads back by Id and ApplicationId only.
            var update = await connection.QueryFirstAsync<MetadataEntity>(sql, dicPara);

            // Adds the row as read back from the table rather than the input instance, so the list
            // holds the stored values in input order.
            updates.Add(update);
        }

        // Each entry corresponds to the input entity at the same position.
        return updates;
    }
}
