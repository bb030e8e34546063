using GALREVAN.Framework.Business;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.Metadata.Business.Models;

namespace GALREVAN.Metadata.Business;

/// <summary>
/// Reads and writes the meta classes of an application.
/// </summary>
public interface IMetaClassRepository
{
    /// <summary>Lists the application's classes, through the cache.</summary>
    Task<IEnumerable<MetaClass>> ListAllAsync(Guid applicationId);

    /// <summary>Lists the application's classes from the database.</summary>
    Task<IEnumerable<MetaClass>> ListAllWithoutCacheAsync(Guid applicationId);

    /// <summary>Lists the application's classes with the given ids.</summary>
    Task<IEnumerable<MetaClass>> ListByIdsAsync(Guid applicationId, IEnumerable<Guid> ids);

    /// <summary>Gets one page of the classes that the query model selects.</summary>
    Task<Pagination<MetaClass>> GetAllAsync(Guid applicationId, MetaClassQueryModel queryModel);

    /// <summary>Finds a class by id.</summary>
    Task<MetaClass?> FindAsync(Guid applicationId, Guid id);

    /// <summary>Finds a class by code.</summary>
    Task<MetaClass?> FindByCodeAsync(Guid applicationId, string code);

    /// <summary>Marks a class deleted by id.</summary>
    Task<MetaClass> DeleteAsync(Guid applicationId, Guid id);

    /// <summary>Marks the classes with the given ids deleted.</summary>
    Task<List<MetaClass>> DeleteManyAsync(Guid applicationId, Guid[] deleteIds);

    /// <summary>Marks a class deleted by code.</summary>
    Task<MetaClass> DeleteByCodeAsync(Guid applicationId, string code);

    /// <summary>Saves a class.</summary>
    Task<MetaClass> SaveAsync(Guid applicationId, MetaClass metaClass);

    /// <summary>Saves a list of classes.</summary>
    Task<IEnumerable<MetaClass>> SaveAsync(Guid applicationId, IEnumerable<MetaClass> metaClasses);

    /// <summary>Clears the application's cached class list.</summary>
    Task InvalidCache(Guid applicationId);
}
