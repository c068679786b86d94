/*
 * Declares the data-access contract for categories: lookups by id, alias or name, plain and paged
 * listings, ancestor and descendant walks, single and batch saves and patches, deletes, and path
 * maintenance. Every member takes an applicationId and a type string, so each call is scoped to
 * one category set within one application. Writes also take an actorId. The batch save and patch
 * overloads each have a longer form with two Boolean flags, loopUpdateChildrenPath and
 * refreshCache, that the shorter forms do not expose.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GALREVAN.BaseCategories.Models;
using GALREVAN.BaseService.Entities;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Hangfire;

namespace GALREVAN.BaseCategory.Business;

public interface IBaseCategoryRepository
{
    /// <summary>
    /// A message key rather than a sentence; the service interface declares the same value under
    /// the same name.
    /// </summary>
    public const String Message_NotFound = "CategoryNotFound";

    Task<BaseCategoryEntity> FindAsync(Guid applicationId, String type, Guid id);
    Task<BaseCategoryEntity> FindByAliasAsync(Guid applicationId, String type, String code);
    Task<BaseCategoryEntity> FindByNameAsync(Guid applicationId, String type, String name);

    Task<IEnumerable<BaseCategoryEntity>> ListAllAsync(Guid applicationId, String type);
    /// <summary>
    /// Filters by a query model but returns a plain sequence, unlike GetAllAsync, which returns a
    /// Pagination.
    /// </summary>
    Task<IEnumerable<BaseCategoryEntity>> ListAllAsync(Guid applicationId, String type, BaseCategoryQueryModel queryModel);

    Task<Pagination<BaseCategoryEntity>> GetAllAsync(Guid applicationId, String type, BaseCategoryQueryModel queryModel);

    Task<IEnumerable<BaseCategoryEntity>> GetAncestors(Guid applicationId, String type, Guid categoryId);
    /// <summary>
    /// containCurrent chooses whether the category named by categoryId is included along with its
    /// ancestors; the three-argument form does not expose that choice.
    /// </summary>
    Task<IEnumerable<BaseCategoryEntity>> GetAncestors(Guid applicationId, String type, Guid categoryId, Boolean containCurrent);

    /// <summary>
    /// Obsolete, so the compiler warns any caller; both overloads take the same parameters as the
    /// GetDescendants pair.
    /// </summary>
    [Obsolete("Use GetDescendants instead of GetDescendents because of is spelling mistake.")]
    Task<IEnumerable<BaseCategoryEntity>> GetDescendents(Guid applicationId, String type, Guid categoryId);
    [Obsolete("Use GetDescendants instead GetDescendents because of is spelling mistake.")]
    Task<IEnumerable<BaseCategoryEntity>> GetDescendents(Guid applicationId, String type, Guid categoryId, Boolean containCurrent);

    Task<IEnumerable<BaseCategoryEntity>> GetDescendants(Guid applicationId, String type, Guid categoryId);
    Task<IEnumerable<BaseCategoryEntity>> GetDescendants(Guid applicationId, String type, Guid categoryId, Boolean containCurrent);

    Task<BaseCategoryEntity> SaveAsync(Guid applicationId, String type, BaseCategoryEntity category, Guid actorId);
    Task<IEnumerable<BaseCategoryEntity>> SaveAsync(Guid applicationId, String type, IEnumerable<BaseCategoryEntity> categories, Guid actorId);
    /// <summary>
    /// The only batch save that takes loopUpdateChildrenPath and refreshCache explicitly.
    /// </summary>
    Task<IEnumerable<BaseCategoryEntity>> SaveAsync(Guid applicationId, String type, IEnumerable<BaseCategoryEntity> categories, Boolean loopUpdateChildrenPath, Boolean refreshCache, Guid actorId);

    Task<BaseCategoryEntity> PatchUpdateAsync(Guid applicationId, String type, BaseCategoryPatchUpdateRequest patchRequestModel, Guid actorId);
    Task<IEnumerable<BaseCategoryEntity>> PatchUpdateAsync(Guid applicationId, String type, IEnumerable<BaseCategoryPatchUpdateRequest> patchRequestModels, Guid actorId);
    Task<IEnumerable<BaseCategoryEntity>> PatchUpdateAsync(Guid applicationId, String type, IEnumerable<BaseCategoryPatchUpdateRequest> patchRequestModels, Boolean loopUpdateChildrenPath, Boolean refreshCache, Guid actorId);

    Task<BaseCategoryEntity> DeleteAsync(Guid applicationId, String type, Guid id, Guid actorId);
    /// <summary>
    /// Takes an array of ids and returns the affected entities as a sequence.
    /// </summary>
    Task<IEnumerable<BaseCategoryEntity>> DeleteManyAsync(Guid applicationId, String type, Guid[] deleteIds, Guid actorId);

    /// <summary>
    /// Receives the current entity itself rather than its id, as UpdateChildrenCompletePath does,
    /// so the caller supplies the state to work from.
    /// </summary>
    [DisableMultipleQueuedItemsFilter]
    Task UpdateParentPathJob(Guid applicationId, String type, BaseCategoryEntity current, Guid actorId);

    Task UpdateChildrenCompletePath(Guid applicationId, String type, BaseCategoryEntity current, Guid actorId);
}
