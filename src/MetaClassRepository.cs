/*
 * Stores and queries MetaClass records for each application. Reads come from a cached full list,
 * and writes go through the EF Core context. ListAllAsync fills the cache from the
 * ListAllMetaClasses stored procedure through Dapper, and the lookups by id, ids and code filter
 * that cached list in memory. GetAllAsync builds a parameterised SQL filter, asks the database
 * only for the matching page of ids, and then takes the full objects from the cached list. Every
 * write path saves its changes and then calls InvalidCache, so the next read reloads the list for
 * that application.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Dapper;
using LinqKit;
using Microsoft.EntityFrameworkCore;
using GALREVAN.Framework.Cache;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Common.Extensions;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.Framework.Business;
using GALREVAN.Metadata.Business.Models;
using GALREVAN.Metadata.Common;
using GALREVAN.Metadata.DB;
using GALREVAN.Framework.DB.Extensions;

namespace GALREVAN.Metadata.Business;

/// <summary>
/// Deletes here are soft: each delete path sets IsDeleted and updates the row instead of removing
/// it.
/// </summary>
public class MetaClassRepository : IMetaClassRepository
{
    private readonly MetadataDbContext _dataContext;
    /// <summary>
    /// Prefix of every cache key built here; both the per-application key and the master key start
    /// with it.
    /// </summary>
    private const string CachePrefix = "MetaClass-";
    private readonly ICacheService _cacheService;

    public MetaClassRepository(MetadataDbContext dataContext, ICacheService cacheService)
    {
        _dataContext = dataContext;
        _cacheService = cacheService;
    }

    /// <summary>
    /// Table name taken from the EF Core model mapping for MetaClass, or null when the type is not
    /// mapped; GetAllAsync falls back to an empty name.
    /// </summary>
    protected string? MetaClassTableName => _dataContext.Model.FindEntityType(typeof(MetaClass))?.GetTableName();

    /// <summary>
    /// List all MetaClass.
    /// </summary>
    /// <returns>MetaClass list</returns>
    public virtual async Task<IEnumerable<MetaClass>> ListAllAsync(Guid applicationId)
    {
        // One cache entry per application holds the whole list; the factory below loads it from
        // the database when the cache service has to create that entry.
        var cacheKey = BuildCacheKey(applicationId);
        return await _cacheService.GetOrCreate<IEnumerable<MetaClass>>(cacheKey, async () =>
        {
            return await ListAllWithoutCacheAsync(applicationId);
        });
    }

    /// <summary>
    /// List all MetaClass.
    /// </summary>
    /// <returns>MetaClass list</returns>
    public virtual async Task<IEnumerable<MetaClass>> ListAllWithoutCacheAsync(Guid applicationId)
    {
        var connection = _dataContext.Database.GetDbConnection();
        // Runs the ListAllMetaClasses stored procedure with the application id as its only
        // parameter. It bypasses the cache, and the returned objects are not tracked by the EF
        // context.
        return await connection.QueryAsync<MetaClass>("ListAllMetaClasses", new
        {
            ApplicationId = applicationId
        }, commandType: CommandType.StoredProcedure);
    }

    /// <summary>
    /// List MetaClass by list ids.
    /// </summary>
    /// <returns>MetaClass list</returns>
    public virtual async Task<IEnumerable<MetaClass>> ListByIdsAsync(Guid applicationId, IEnumerable<Guid> ids)
    {
        // Filters the cached list in memory. Results keep cache order, ids that are not present
        // are skipped, and the Where is lazy, so ids is read only when the result is enumerated.
        var items = await ListAllAsync(applicationId);
        return items.Where(x => ids.Contains(x.Id));
    }

    /// <summary>
    /// Gets all MetaClass paginated.
    /// </summary>
    /// <returns>MetaClass list</returns>
    public virtual async Task<Pagination<MetaClass>> GetAllAsync(Guid applicationId, MetaClassQueryModel queryModel)
    {
        // Apply pagination
        queryModel.PageSize ??= 20;
        // Defaults are written back onto the caller's query model; for example, a model with no
        // paging becomes page 1 of 20.
        queryModel.CurrentPage ??= 1;

        var conditionParameters = new Dictionary<string, object>();
        // conditionParameters is filled as a side effect and must travel with queryExpression, so
        // that every @name in the text has a value.
        var queryExpression = BuildQueryExpression(applicationId, queryModel, conditionParameters);
        var sortExpression = BuildSortExpression(queryModel);
        var metaDataTableName = MetaClassTableName ?? "";
        var connection = _dataContext.Database.GetDbConnection();
        // Only Id and ApplicationId are selected for the page; the total record count and the page
        // numbers come from this query.
        var paged = await connection.GetPagedAsync<MetaClassIdObject>(
            metaDataTableName,
            "Id, ApplicationId",
            queryExpression,
            conditionParameters,
            queryModel.CurrentPage.Value,
            queryModel.PageSize.Value,
            sortExpression
        );

        // Full rows come from the cached list, which keeps cache order rather than page order, so
        // the same sort is applied again to the page in memory.
        var content = (await ListByIdsAsync(applicationId, paged.Content.Select(x => x.Id)))
            .AsQueryable()
            .ApplySorting(sortExpression);
        return new Pagination<MetaClass>(content, paged.TotalRecords, paged.CurrentPage, paged.PageSize);
    }


    /// <summary>
    /// Find a MetaClass by Id.
    /// </summary>
    /// <param name="id">A class identifier.</param>
    /// <returns>A MetaClass.</returns>
    public virtual async Task<MetaClass?> FindAsync(Guid applicationId, Guid id)
    {
        // Searches the cached list and returns null when no item has this id.
        var metaClasses = await ListAllAsync(applicationId);
        return metaClasses.FirstOrDefault(x => x.Id == id);
    }

    /// <summary>
    /// Find a MetaClass by code.
    /// </summary>
    /// <param name="code">A class identifier.</param>
    /// <returns>A MetaClass.</returns>
    public virtual async Task<MetaClass?> FindByCodeAsync(Guid applicationId, string code)
    {
        var metaClasses = await ListAllAsync(applicationId);
        // Searches the cached list; returns null when nothing matches, and the first item in cache
        // order when several share the code.
        return metaClasses.FirstOrDefault(x => x.Code == code);
    }

    /// <summary>
    /// Removes a MetaClass by Id.
    /// </summary>
    /// <param name="id">A class identifier.</param>
    /// <returns>A MetaClass.</returns>
    public virtual async Task<MetaClass> DeleteAsync(Guid applicationId, Guid id)
    {
        // Resolves the item from the cached list rather than a fresh query, then attaches it with
        // Update, so the whole row is written back with IsDeleted set.
        var metaClassUpdate = await FindAsync(applicationId, id);
        if (metaClassUpdate == null)
            throw new ArgumentException("MetaClassNotFound");
        metaClassUpdate.IsDeleted = true;
        _dataContext.MetaClasses.Update(metaClassUpdate);
        await _dataContext.SaveChangesAsync();

        await InvalidCache(applicationId);
        return metaClassUpdate;
    }

    /// <summary>
    /// Removes many MetaClass by Ids.
    /// </summary>
    /// <param name="deleteIds">A class id array.</param>
    /// <returns>A MetaClass.</returns>
    public virtual async Task<List<MetaClass>> DeleteManyAsync(Guid applicationId, Guid[] deleteIds)
    {
        // Ids with no match are ignored; even when nothing matches, SaveChangesAsync and the cache
        // invalidation still run.
        var metaClasses = (await ListAllAsync(applicationId)).Where(x => deleteIds.Contains(x.Id));
        metaClasses.ForEach(c => {
            c.IsDeleted = true;
        });

        _dataContext.MetaClasses.UpdateRange(metaClasses);
        await _dataContext.SaveChangesAsync();

        await InvalidCache(applicationId);
        return metaClasses.ToList();
    }

    /// <summary>
    /// Removes a MetaClass by Code.
    /// </summary>
    /// <param name="code">A class code</param>
    /// <returns>A meta class.</returns>
    public async Task<MetaClass> DeleteByCodeAsync(Guid applicationId, string code)
    {
        // Unlike DeleteAsync, this reads the database directly and skips rows already marked
        // deleted, so deleting the same code twice throws on the second call.
        var metaClassUpdate = await _dataContext.MetaClasses.FirstOrDefaultAsync(x => x.Code == code && x.ApplicationId == applicationId && !x.IsDeleted);
        if (metaClassUpdate == null)
            throw new ArgumentException("MetaClassNotFound");
        metaClassUpdate.IsDeleted = true;
        _dataContext.MetaClasses.Update(metaClassUpdate);
        await _dataContext.SaveChangesAsync();

        await InvalidCache(applicationId);
        return metaClassUpdate;
    }

    /// <summary>
    /// Save a MetaClass.
    /// </summary>
    /// <param name="metaClass">A MetaClass to save.</param>
    /// <returns>A MetaClass.</returns>
    public virtual async Task<MetaClass> SaveAsync(Guid applicationId, MetaClass metaClass)
    {
        // Wraps the single item in an array to reuse the list overload, and returns its one
        // result.
        return (await SaveAsync(applicationId, new[] { metaClass })).FirstOrDefault()!;
    }

    /// <summary>
    /// Save a MetaClass list.
    /// </summary>
    /// <param name="metaClasses">A MetaClass to save.</param>
    /// <returns>A MetaClass.</returns>
    public virtual async Task<IEnumerable<MetaClass>> SaveAsync(Guid applicationId, IEnumerable<MetaClass> metaClasses)
    {
        var updated = new List<MetaClass>();
        foreach (var metaClass in metaClasses)
        {
            // When the item carries an Id, it is looked up untracked within this application; an
            // empty Guid skips straight to the code lookup.
            var existedMetaClass = metaClass.Id == Guid.Empty
                ? null
                : await _dataContext.MetaClasses.AsNoTracking().FirstOrDefaultAsync(x => x.Id == metaClass.Id && x.ApplicationId == applicationId);
            // Falls back to matching by code. This lookup does not filter on IsDeleted, so a
            // soft-deleted row with the same code is found and revived below.
            if (existedMetaClass == null && !string.IsNullOrEmpty(metaClass.Code))
            {
                existedMetaClass = await _dataContext.MetaClasses.FirstOrDefaultAsync(x => x.Code == metaClass.Code && x.ApplicationId == applicationId);
            }
            
            // Copies the editable fields onto the stored row while CreatedOnDate keeps its stored
            // value; the object added to the result is the stored row, not the caller's input.
            if (existedMetaClass != null)
            {
                existedMetaClass.Type            = metaClass.Type;
                existedMetaClass.Code            = metaClass.Code;
                existedMetaClass.Description     = metaClass.Description;
                existedMetaClass.FriendlyName    = metaClass.FriendlyName;
                existedMetaClass.MetadataProvider = metaClass.MetadataProvider;
                existedMetaClass.MetaFields      = metaClass.MetaFields;
                existedMetaClass.IsActive        = metaClass.IsActive;
                existedMetaClass.ApplicationId   = applicationId;
                existedMetaClass.IsDeleted       = false;
                existedMetaClass.LastModifiedOnDate = DateTime.UtcNow;
                _dataContext.MetaClasses.Update(existedMetaClass);
                updated.Add(existedMetaClass);
            }
            else
            {
                // New rows get an Id from GuidUtils.GenerateGuidFromString applied to Code, which
                // replaces any Id the caller supplied.
                metaClass.Id                = GuidUtils.GenerateGuidFromString(metaClass.Code);
                metaClass.ApplicationId     = applicationId;
                metaClass.CreatedOnDate     = DateTime.UtcNow;
                metaClass.LastModifiedOnDate = DateTime.UtcNow;
                metaClass.IsDeleted         = false;
                _dataContext.MetaClasses.Add(metaClass);
                updated.Add(metaClass);
            }
            
        }

        // All adds and updates of the batch are saved in one call after the loop.
        await _dataContext.SaveChangesAsync();

        await InvalidCache(applicationId);
        return updated;
    }

    /// <summary>
    /// Build dynamic expression for query string
    /// </summary>
    /// <param name="applicationId">Application Id</param>
    /// <param name="queryModel">Query Model </param>
    /// <param name="conditionParameters">Condition parameter match with Sql parameter</param>
    /// <returns>SQL DI</returns>
    protected virtual string BuildQueryExpression(Guid applicationId, MetaClassQueryModel queryModel, Dictionary<string, object> conditionParameters)
    {
        // The application and IsDeleted filters are always present, so every optional clause can
        // begin with AND; values are added to conditionParameters under their @names.
        var queryExpression = "[ApplicationId]=@ApplicationId ";
        conditionParameters.TryAdd("@ApplicationId", applicationId);
        queryExpression += " AND [IsDeleted]=0 ";

        if (queryModel.Id.HasValue)
        {
            queryExpression += " AND [Id]=@Id ";
            conditionParameters.TryAdd("@Id", queryModel.Id);
        }

        if (!string.IsNullOrEmpty(queryModel.Type))
        {
            queryExpression += " AND [Type]=@Type ";
            conditionParameters.TryAdd("@Type", queryModel.Type);
        }

        // Codes ["A","B"] adds @Code0 and @Code1 and the clause ([Code] IN (@Code0,@Code1));
        // sqlCondition[1..] drops the leading comma.
        if (queryModel.Codes != null && queryModel.Codes.Any())
        {
            var sqlCondition = string.Empty;
            for (int i = 0; i < queryModel.Codes.Count(); i++)
            {
                sqlCondition += $",@Code{i}";
                conditionParameters.TryAdd($"@Code{i}", queryModel.Codes.ElementAt(i));
            }
            queryExpression += " AND ([Code] IN (" + sqlCondition[1..] + "))";
        }

        // Name, FullTextSearch and ListTextSearch each add their own parenthesised OR group, and
        // these groups are joined to the rest by AND.
        if (!string.IsNullOrEmpty(queryModel.Name))
        {
            var nameExpression = BuildSearchExpression(new List<string> { queryModel.Name }, conditionParameters);
            queryExpression += $" AND ({nameExpression})";
        }

        if (!string.IsNullOrEmpty(queryModel.FullTextSearch))
        {
            var searchInLocale = BuildSearchExpression(new[] { queryModel.FullTextSearch }, conditionParameters);
            queryExpression += $" AND ({searchInLocale})";
        }

        if (queryModel.ListTextSearch != null && queryModel.ListTextSearch.Any())
        {
            var searchInLocale = BuildSearchExpression(queryModel.ListTextSearch, conditionParameters);
            queryExpression += $" AND ({searchInLocale})";
        }

        // Same pattern as Codes, using @ListId0, @ListId1 and so on.
        if (queryModel.ListId != null && queryModel.ListId.Any())
        {
            var sqlCondition = string.Empty;
            for (int i = 0; i < queryModel.ListId.Count(); i++)
            {
                sqlCondition += $",@ListId{i}";
                conditionParameters.TryAdd($"@ListId{i}", queryModel.ListId.ElementAt(i));
            }
            queryExpression += " AND ([Id] IN (" + sqlCondition[1..] + ")) ";
        }

        return queryExpression;
    }

    /// <summary>
    /// Builds one OR-joined condition per keyword over Code, FriendlyName and Description, with
    /// each keyword bound to a new parameter passed to BuildContainsQueryString.
    /// </summary>
    protected virtual string BuildSearchExpression(
        IEnumerable<string> keywords,
        Dictionary<string, object> conditionParameters)
    {
        var searchExpression = string.Empty;
        var searchFields = new[] { "Code", "FriendlyName", "Description" };
        for (int i = 0; i < keywords.Count(); i++)
        {
            // Numbered by the parameters already added, so each keyword of every call gets its own
            // parameter, even when Name, FullTextSearch and ListTextSearch are all set.
            var param = $"@ListTextSearch{conditionParameters.Count}";
            searchExpression +=
                $" OR{searchFields.BuildContainsQueryString(param)}";
            // This add is what moves Count on for the next keyword; for example, after
            // @ApplicationId and @Type, the keywords take @ListTextSearch2 and then
            // @ListTextSearch3.
            conditionParameters.TryAdd(param, keywords.ElementAt(i));
        }

        // Strips the leading " OR" of the first keyword; callers only pass non-empty keyword
        // lists.
        searchExpression = searchExpression[3..];
        return searchExpression;
    }

    protected virtual string BuildSortExpression(MetaClassQueryModel queryModel)
    {
        var sortExpression = queryModel.Sort;
        // No sort, or the descending LastModifiedOnDate sort, maps to the default of IsActive then
        // FriendlyName; any other value goes through FormatSortInput.
        if (string.IsNullOrWhiteSpace(queryModel.Sort) || queryModel.Sort.Equals("-LastModifiedOnDate"))
        {
            sortExpression = "+IsActive,+FriendlyName";
        }
        else
        {
            sortExpression = queryModel.Sort.FormatSortInput();
        }

        return sortExpression;
    }

    public virtual async Task InvalidCache(Guid applicationId)
    {
        // Removes the per-application list and the master key, so ListAllAsync and everything
        // built on it reload from the database.
        var cacheKey = BuildCacheKey(applicationId);
        var cacheMasterKey = BuildCacheMasterKey();
        await _cacheService.Remove(cacheKey);
        await _cacheService.Remove(cacheMasterKey);
    }

    /// <summary>
    /// Build cache key
    /// </summary>
    /// <param name="applicationId">module Id</param>
    /// <returns>Cache key</returns>
    public virtual string BuildCacheKey(Guid applicationId)
    {
        // Key for one application's full MetaClass list, e.g. the prefix followed by the
        // application Guid in its default string form.
        return CachePrefix + applicationId.ToString();
    }
    
    /// <summary>
    /// Build cache key
    /// </summary>
    /// <param name="applicationId">module Id</param>
    /// <param name="code">Rule code</param>
    /// <returns>Cache key</returns>
    public virtual string BuildCacheKey(Guid applicationId, string code)
    {
        // Returns the same per-application key as the first overload; code is ignored, so all
        // reads for one application share the single cached list.
        return CachePrefix + applicationId.ToString();
    }

    
    /// <summary>
    /// Build cache key
    /// </summary>
    /// <param name="applicationId">module Id</param>
    /// <param name="id">Rule id</param>
    /// <returns>Cache key</returns>
    public virtual string BuildCacheKey(Guid applicationId,Guid id)
    {
        // Also ignores id and returns the per-application key.
        return CachePrefix + applicationId.ToString();
    }

    /// <summary>
    /// Truy vấn key cache
    /// </summary>
    /// <returns>Cache key</returns>
    public virtual string BuildCacheMasterKey()
    {
        // The master key is the prefix followed by an asterisk; InvalidCache removes it alongside
        // the per-application key.
        return CachePrefix + "*";
    }

    /// <summary>
    /// Return list columns.
    /// </summary>
    /// <returns>MetaClass list</returns>
    public virtual string BuildSelectAllColumns()
    {
        // Fixed list of bracketed column names in SQL form, one per line, each column after the
        // first preceded by a comma.
        return @"
[Id]
      ,[LastModifiedOnDate]
      ,[CreatedOnDate]
      ,[Code]
      ,[FriendlyName]
      ,[Description]
      ,[MetadataProvider]
      ,[ApplicationId]
      ,[CreatedByUserId]
      ,[IsActive]
      ,[LastModifiedByUserId]
      ,[MetaFieldsJson]
      ,[IsDeleted]
      ,[Type]
      ,[Order]
";
    }
}
