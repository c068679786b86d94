/*
 * Declares the business-level contract for categories. It has the same lookups, tree walks and
 * deletes as the repository, but splits saving into AddAsync and UpdateAsync. It adds list-by-ids,
 * list-by-aliases, a view model listing and a code availability check. As in the repository, every
 * member is scoped by applicationId and type. One GetAllAsync overload also takes a RequestUser,
 * while writes take only an actorId Guid.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GALREVAN.BaseCategories.Models;
using GALREVAN.BaseService.Entities;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;

namespace GALREVAN.BaseCategory.Business;

public interface IBaseCategoryService
{
    /// <summary>
    /// Message keys; Message_NotFound has the same value as the repository constant of that name.
    /// </summary>
    public const String Message_NotFound = "CategoryNotFound";
    public const String Message_CodeExists = "CodeExists";

    Task<BaseCategoryEntity> FindAsync(Guid applicationId, String type, Guid id);
    Task<BaseCategoryEntity> FindByAliasAsync(Guid applicationId, String type, String code);
    Task<BaseCategoryEntity> FindByNameAsync(Guid applicationId, String type, String name);

    Task<Pagination<BaseCategoryEntity>> GetAllAsync(Guid applicationId, String type, BaseCategoryQueryModel queryModel);
    /// <summary>
    /// Same query as the three-argument form, plus the requesting user.
    /// </summary>
    Task<Pagination<BaseCategoryEntity>> GetAllAsync(Guid applicationId, String type, BaseCategoryQueryModel queryModel, RequestUser actor);
    /// <summary>
    /// Returns BaseCategoryViewModel items instead of entities and takes no query model.
    /// </summary>
    Task<IEnumerable<BaseCategoryViewModel>> GetAllAsTreeAsync(Guid applicationId, String type);

    Task<IEnumerable<BaseCategoryEntity>> ListAllAsync(Guid applicationId, String type);
    /// <summary>
    /// includeInactive is the only listing option offered without a query model.
    /// </summary>
    Task<IEnumerable<BaseCategoryEntity>> ListAllAsync(Guid applicationId, String type, Boolean includeInactive);
    Task<IEnumerable<BaseCategoryEntity>> ListAllAsync(Guid applicationId, String type, BaseCategoryQueryModel queryModel);
    /// <summary>
    /// Batch lookups by a set of ids or aliases within one application and type.
    /// </summary>
    Task<IEnumerable<BaseCategoryEntity>> ListByIdsAsync(Guid applicationId, String type, IEnumerable<Guid> ids);
    Task<IEnumerable<BaseCategoryEntity>> ListByAliasesAsync(Guid applicationId, String type, IEnumerable<String> aliases);

    Task<IEnumerable<BaseCategoryEntity>> GetAncestors(Guid applicationId, String type, Guid categoryId);
    Task<IEnumerable<BaseCategoryEntity>> GetAncestors(Guid applicationId, String type, Guid categoryId, Boolean containCurrent);

    Task<IEnumerable<BaseCategoryEntity>> GetDescendants(Guid applicationId, String type, Guid categoryId);
    Task<IEnumerable<BaseCategoryEntity>> GetDescendants(Guid applicationId, String type, Guid categoryId, Boolean containCurrent);

    [Obsolete("Use GetDescendants instead GetDescendents because of is spelling mistake.")]
    Task<IEnumerable<BaseCategoryEntity>> GetDescendents(Guid applicationId, String type, Guid categoryId);
    [Obsolete("Use GetDescendants instead GetDescendents because of is spelling mistake.")]
    Task<IEnumerable<BaseCategoryEntity>> GetDescendents(Guid applicationId, String type, Guid categoryId, Boolean containCurrent);

    Task<BaseCategoryEntity> AddAsync(Guid applicationId, String type, BaseCategoryEntity category, Guid actorId);
    Task<IEnumerable<BaseCategoryEntity>> AddAsync(Guid applicationId, String type, IEnumerable<BaseCategoryEntity> categories, Guid actorId);
    /// <summary>
    /// At the service level, only AddAsync exposes loopUpdateChildrenPath and refreshCache; the
    /// repository exposes them on SaveAsync and PatchUpdateAsync.
    /// </summary>
    Task<IEnumerable<BaseCategoryEntity>> AddAsync(Guid applicationId, String type, IEnumerable<BaseCategoryEntity> categories, Boolean loopUpdateChildrenPath, Boolean refreshCache, Guid actorId);

    /// <summary>
    /// The single update takes the target id separately from the entity, while the batch form takes
    /// only entities.
    /// </summary>
    Task<BaseCategoryEntity> UpdateAsync(Guid applicationId, String type, Guid categoryId, BaseCategoryEntity category, Guid actorId);
    Task<IEnumerable<BaseCategoryEntity>> UpdateAsync(Guid applicationId, String type, IEnumerable<BaseCategoryEntity> categories, Guid actorId);

    Task<BaseCategoryEntity> PatchUpdateAsync(Guid applicationId, String type, BaseCategoryPatchUpdateRequest patchRequestModel, Guid actorId);
    /// <summary>
    /// Unlike the repository, the service has no batch patch overload with the path and cache
    /// flags.
    /// </summary>
    Task<IEnumerable<BaseCategoryEntity>> PatchUpdateAsync(Guid applicationId, String type, IEnumerable<BaseCategoryPatchUpdateRequest> patchRequestModels, Guid actorId);

    Task<BaseCategoryEntity> DeleteAsync(Guid applicationId, String type, Guid id, Guid actorId);
    Task<IEnumerable<BaseCategoryEntity>> DeleteManyAsync(Guid applicationId, String type, Guid[] deleteIds, Guid actorId);

    /// <summary>
    /// categoryId is nullable, so a code can be checked without naming an existing category.
    /// </summary>
    Task<Boolean> IsCodeAvailable(Guid applicationId, String type, Guid? categoryId, String code);
}
