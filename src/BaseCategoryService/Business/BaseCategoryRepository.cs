/*
 * Stores categories per application and type as a tree whose nesting is encoded by the c_left and
 * c_right interval bounds, reading through one cached list per application and type and writing
 * through the EF Core context. GetAllAsync is the paged, filtered query that goes to the database
 * directly. FindAsync, FindByAliasAsync, GetAncestors and GetDescendents all filter the list
 * returned by ListAllAsync in memory. The write methods save through the shared context, then,
 * depending on their flags, run or enqueue the CategoriesReorder stored procedure and remove the
 * cached list so the next read reloads it. UpdateParentPathJob and UpdateChildrenCompletePath walk
 * down the tree rewriting the Complete* path fields, with reordering and cache refresh switched
 * off until the walk ends.
 */
using System.Linq.Expressions;
using Hangfire;
using LinqKit;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using GALREVAN.BaseCategories.Models;
using GALREVAN.BaseService.DB;
using GALREVAN.BaseService.Entities;
using GALREVAN.Framework.Common.Responses;
using GALREVAN.Framework.DB;
using GALREVAN.Framework.DB.Extensions;
using GALREVAN.Framework.Entities.Extensions;
using GALREVAN.Framework.Hangfire;
using GALREVAN.Framework.Services;

namespace GALREVAN.BaseCategoryService.Business
{
    public class BaseCategoryRepository : IBaseCategoryRepository
    {
        /// <summary>
        /// Prefix of every key built by BuildAllCacheKey; ListAllAsync and InvalidCache both go
        /// through that builder, so they stay in step only while it is the one place keys are made.
        /// </summary>
        private const string CachePrefix = "base-category-";
        /// <summary>
        /// Shared context; every write method stages its changes here and flushes them with one
        /// SaveChangesAsync call, and ReorderCategories runs its stored procedure through it.
        /// </summary>
        private readonly BaseServiceDbContext _dbContext;
        /// <summary>
        /// Holds the full per-application-and-type lists that ListAllAsync builds and InvalidCache
        /// removes.
        /// </summary>
        private readonly ICacheService _cacheService;

        public BaseCategoryRepository(BaseServiceDbContext dataContext,
            ICacheService cacheService)
        {
            _dbContext = dataContext;
            _cacheService = cacheService;
        }

        public virtual async Task<Pagination<BaseCategoryEntity>> GetAllAsync(
            Guid applicationId,
            string type,
            BaseCategoryQueryModel queryModel)
        {
            // A non-blank type argument wins over queryModel.Type; for example, type "" with
            // queryModel.Type "news" filters on "news".
            type = !string.IsNullOrWhiteSpace(type) ? type : queryModel.Type;

            // The defaults are written back onto the caller's query model: no page size becomes
            // 20, and no page becomes 1.
            queryModel.PageSize = queryModel.PageSize ?? 20;
            queryModel.CurrentPage = queryModel.CurrentPage ?? 1;

            // Soft-deleted rows are never listed, and each filter below is ANDed onto this base
            // query.
            var query = _dbContext.Categories.Where(q => q.ApplicationId == applicationId && !q.IsDeleted);

            if (queryModel.StatusObj != null) query = query.Where(x => x.Status == (byte) queryModel.StatusObj.Value);

            // StatusId and ManagementId have no column of their own and are matched as substrings
            // of the serialized MetadataContent text, so the id matches wherever it appears in
            // that text.
            if (queryModel.StatusId != null)
                query = query.Where(x => x.MetadataContent.Contains(queryModel.StatusId.ToString()));

            if (queryModel.ManagementId != null)
                query = query.Where(x => x.MetadataContent.Contains(queryModel.ManagementId.ToString()));
            

            // The terms are ORed with each other and the combined predicate is ANDed onto the
            // query; for ["a","b"], a row matches when its Name, Code or DisplayName contains "a"
            // or contains "b".
            if (queryModel.ListTextSearch != null && queryModel.ListTextSearch.Any())
            {
                var predicate = PredicateBuilder.New<BaseCategoryEntity>();
                foreach (var text in queryModel.ListTextSearch)
                    predicate = predicate.Or(q => q.Name.Contains(text) || q.Code.Contains(text) ||
                                                  q.Code.Contains(text) || q.DisplayName.Contains(text));
                query = query.Where(predicate);
            }

            // This single search string is ANDed, so when ListTextSearch is also given, a row must
            // satisfy both.
            if (!string.IsNullOrWhiteSpace(queryModel.FullTextSearch))
            {
                var text = queryModel.FullTextSearch;
                query = query.Where(q => q.Name.Contains(text) || q.Code.Contains(text) || q.Code.Contains(text) ||
                                         q.DisplayName.Contains(text));
            }

            if (!string.IsNullOrWhiteSpace(queryModel.Detail))
            {
                var text = queryModel.Detail;
                query = query.Where(q => q.Detail.Contains(text));
            }

            // Guid.Empty counts as no parent filter, so this query offers no way to ask for root
            // rows only.
            if (queryModel.ParentId != null && queryModel.ParentId != Guid.Empty)
                query = query.Where(x => x.ParentId == queryModel.ParentId);

            if (!string.IsNullOrWhiteSpace(type)) query = query.Where(x => x.Type == type);

            if (queryModel.IsActive.HasValue) query = query.Where(x => x.IsActive == queryModel.IsActive);

            // The ACL text is matched by substring against the object id and the object code; when
            // both are given, both must appear.
            if (!string.IsNullOrEmpty(queryModel.ACLObjectId))
                query = query.Where(x => x.ACL.Contains(queryModel.ACLObjectId));
            if (!string.IsNullOrEmpty(queryModel.ACLObjectCode))
                query = query.Where(x => x.ACL.Contains(queryModel.ACLObjectCode));


            // A blank sort or "-LastModifiedOnDate" orders by c_left, the same order the cached
            // lists use, and passes an empty sort string to GetPagedAsync; any other value is
            // handed through unchanged.
            var sortBy = string.Empty;
            if (string.IsNullOrWhiteSpace(queryModel.Sort) || queryModel.Sort.Equals("-LastModifiedOnDate"))
                query = query.OrderBy(x => x.c_left);
            else
                sortBy = queryModel.Sort;

            // The .Value reads cannot be null because the defaults were filled in above.
            return await query.GetPagedAsync(queryModel.CurrentPage.Value, queryModel.PageSize.Value, sortBy);
        }

        /// <summary>
        ///     get list all base categories by type with cache
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        public virtual async Task<IEnumerable<BaseCategoryEntity>> ListAllAsync(Guid applicationId, string type)
        {
            // Each key covers one application and one type; a blank type caches every type under
            // its own key ending in a dash, which InvalidCache for a named type leaves in place.
            var key = BuildAllCacheKey(applicationId, type);
            // The cache service gets this factory, which loads the application's non-deleted rows,
            // limited to the type when one is given, sorted by c_left.
            return await _cacheService.GetOrCreate(key,
                async () =>
                {
                    var query = _dbContext.Categories.Where(x =>
                        x.ApplicationId == applicationId &&
                        x.IsDeleted == false);
                    if (!string.IsNullOrWhiteSpace(type)) query = query.Where(x => x.Type == type);
                    return await query.OrderBy(x => x.c_left).ToListAsync();
                });
        }

        public virtual async Task<IEnumerable<BaseCategoryEntity>> GetAncestors(
            Guid applicationId,
            string type,
            Guid categoryId)
        {
            // The short overload includes the category itself in the result.
            return await GetAncestors(applicationId, type, categoryId, true);
        }

        public virtual async Task<IEnumerable<BaseCategoryEntity>> GetAncestors(
            Guid applicationId,
            string type,
            Guid categoryId,
            bool containCurrent)
        {
            // Both lookups read the same cached list, so an unknown, deleted or other-type
            // category gives null rather than an empty sequence.
            var all = await ListAllAsync(applicationId, type);
            var category = await FindAsync(applicationId, type, categoryId);
            if (category == null) return null;
            // An ancestor's interval encloses the category's; with the category at 4..9, a row at
            // 1..12 qualifies, and the row at 4..9 itself passes only this non-strict test;
            // sorting by c_left puts the outermost first.
            if (containCurrent)
                return all.Where(x =>
                        x.Type == type &&
                        x.c_left <= category.c_left && x.c_right >= category.c_right)
                    .OrderBy(x => x.c_left);
            
            // Strict comparisons leave out the category's own row.
            return all.Where(x =>
                    x.Type == type &&
                    x.c_left < category.c_left && x.c_right > category.c_right)
                .OrderBy(x => x.c_left);
        }

        public virtual async Task<IEnumerable<BaseCategoryEntity>> GetDescendents(
            Guid applicationId,
            string type,
            Guid categoryId)
        {
            // The short overload includes the category itself in the result.
            return await GetDescendents(applicationId, type, categoryId, true);
        }

        public virtual async Task<IEnumerable<BaseCategoryEntity>> GetDescendents(
            Guid applicationId,
            string type,
            Guid categoryId,
            bool containCurrent)
        {
            // Both lookups read the same cached list, so an unknown, deleted or other-type
            // category gives null.
            var all = await ListAllAsync(applicationId, type);
            var category = await FindAsync(applicationId, type, categoryId);
            if (category == null) return null;
            // Descendants lie inside the category's interval at any depth; for a category at 4..9,
            // rows at 5..6 and 7..8 both qualify, not only direct children.
            if (containCurrent)
                return all.Where(x =>
                        x.Type == type &&
                        x.c_left >= category.c_left && x.c_right <= category.c_right)
                    .OrderBy(x => x.c_left);
            
            // Strict comparisons leave out the category's own row.
            return all.Where(x =>
                    x.Type == type &&
                    x.c_left > category.c_left && x.c_right < category.c_right)
                .OrderBy(x => x.c_left);
        }


        public virtual async Task<BaseCategoryEntity> FindAsync(
            Guid applicationId,
            string type, Guid id)
        {
            var all = await ListAllAsync(applicationId, type);
            // Searches only the cached, non-deleted rows of this application and type.
            return all.FirstOrDefault(x => x.Id == id);
        }

        public virtual async Task<BaseCategoryEntity> FindByAliasAsync(
            Guid applicationId,
            string type,
            string code)
        {
            var all = await ListAllAsync(applicationId, type);
            // Codes are compared case-insensitively and rows with no code are skipped; if several
            // share a code, the first in c_left order is returned.
            return all.FirstOrDefault(x =>
                x.Code?.Equals(code, StringComparison.OrdinalIgnoreCase) == true && !x.IsDeleted);
        }

        public virtual async Task<BaseCategoryEntity> SaveAsync(
            Guid applicationId,
            string type,
            BaseCategoryEntity category,
            Guid actorId)
        {
            // Wraps the single category in an array and returns the one entity the batch overload
            // saved.
            var result = await SaveAsync(applicationId, type, new[] {category}, actorId);
            return result.FirstOrDefault();
        }

        public virtual async Task<IEnumerable<BaseCategoryEntity>> SaveAsync(
            Guid applicationId,
            string type,
            IEnumerable<BaseCategoryEntity> categories,
            Guid actorId)
        {
            // Defaults to queuing the reorder job and removing the cached list.
            return await SaveAsync(applicationId, type, categories, true, true, actorId);
        }

        public virtual async Task<IEnumerable<BaseCategoryEntity>> SaveAsync(
            Guid applicationId,
            string type,
            IEnumerable<BaseCategoryEntity> categories,
            bool loopUpdateChildrenPath,
            bool refreshCache,
            Guid actorId)
        {
            // reorder records whether any row was inserted or had its parent, code or name
            // changed; only then is the reorder job queued.
            var reorder = false;
            var updates = new List<BaseCategoryEntity>();
            foreach (var category in categories)
            {
                BaseCategoryEntity entity = null;
                // An empty Id gets a fresh Guid on the caller's object and skips the Id lookup, so
                // that row can still match an existing one by Code; a non-empty Id that is not
                // found also falls back to Code.
                if (category.Id == Guid.Empty)
                    category.Id = Guid.NewGuid();
                else
                    entity = await FindAsync(applicationId, type, category.Id);
                if (entity == null) entity = await FindByAliasAsync(applicationId, type, category.Code);
                if (entity != null)
                {
                    // A null ParentId keeps the current parent, so this path cannot move a
                    // category to the root; any non-null ParentId flags reorder, even one equal to
                    // the stored parent.
                    if (category.ParentId != null)
                    {
                        reorder = true;
                        entity.ParentId = category.ParentId;
                    }

                    // Code and Name change only when the new value is non-blank and different from
                    // the stored one.
                    if (!string.IsNullOrWhiteSpace(category.Code) && entity.Code != category.Code)
                    {
                        reorder = true;
                        entity.Code = category.Code;
                    }

                    if (!string.IsNullOrWhiteSpace(category.Name) && entity.Name != category.Name)
                    {
                        reorder = true;
                        entity.Name = category.Name;
                    }

                    // From here on, fields are copied as given, so a null in the incoming object
                    // clears the stored value.
                    entity.Description = category.Description;
                    entity.ImageUrl = category.ImageUrl;
                    entity.DisplayName = category.DisplayName;
                    entity.Detail = category.Detail;
                    entity.Status = category.Status;
                    entity.ImageUrl = category.ImageUrl;
                    entity.ACLObject = category.ACLObject;
                    entity.Order = category.Order;
                    entity.IsActive = category.IsActive;
                    entity.LabelsObjs = category.LabelsObjs;
                    entity.IsDeleted = category.IsDeleted;
                    entity.MetadataContentObjs = category.MetadataContentObjs;
                    // The modification stamp uses local server time, and the actor is recorded on
                    // every update.
                    entity.LastModifiedByUserId = actorId;
                    entity.LastModifiedOnDate = DateTime.Now;
                    _dbContext.Categories.Update(entity);
                    updates.Add(entity);
                }
                else
                {
                    // An unmatched category is added as the caller's own object and keeps its Id,
                    // which may be one the caller supplied.
                    reorder = true;
                    category.ApplicationId = applicationId;
                    category.Type = type;
                    category.CreatedByUserId = actorId;
                    category.CreatedOnDate = DateTime.Now;
                    category.LastModifiedByUserId = actorId;
                    category.LastModifiedOnDate = DateTime.Now;
                    _dbContext.Categories.Add(category);
                    updates.Add(category);
                }
            }
            
            // finally save all changes
            var changed = await _dbContext.SaveChangesAsync();
            // A save that reports no affected rows ends in an exception; for example, an empty
            // categories list reaches SaveChangesAsync with nothing staged and throws here.
            if (changed <= 0)
                throw new Exception("Category updated failed.");

            // Hangfire stores the applicationId and type arguments and calls ReorderCategories
            // later on an instance it resolves when the job runs.
            if (reorder && loopUpdateChildrenPath)
                BackgroundJob.Enqueue(() => ReorderCategories(applicationId, type));
            
            // The cache entry is removed at once, before the queued reorder runs;
            // ReorderCategories removes it again once the procedure finishes.
            if (refreshCache)
                InvalidCache(applicationId, type);
                
            // Holds the updated existing entities and the inserted caller objects, in input order.
            return updates;
        }

        public virtual async Task<BaseCategoryEntity> PatchUpdateAsync(
            Guid applicationId,
            string type,
            BaseCategoryPatchUpdateRequest patchRequestModel, Guid actorId)
        {
            // Wraps the single request in an array and returns the one entity it produced.
            var result = await PatchUpdateAsync(applicationId, type, new[] {patchRequestModel}, actorId);
            return result.FirstOrDefault();
        }

        public virtual async Task<IEnumerable<BaseCategoryEntity>> PatchUpdateAsync(
            Guid applicationId,
            string type,
            IEnumerable<BaseCategoryPatchUpdateRequest> patchRequestModels, Guid actorId)
        {
            // Defaults to queuing the reorder job and removing the cached list.
            return await PatchUpdateAsync(applicationId, type, patchRequestModels, true, true, actorId);
        }

        public virtual async Task<IEnumerable<BaseCategoryEntity>> PatchUpdateAsync(
            Guid applicationId,
            string type,
            IEnumerable<BaseCategoryPatchUpdateRequest> patchRequestModels, 
            bool loopUpdateChildrenPath,
            bool refreshCache,
            Guid actorId)
        {
            var reorder = false;
            var updated = new List<BaseCategoryEntity>();
            foreach (var model in patchRequestModels)
            {
                // A request is matched by Id in the cached list, then by Code; when neither finds
                // a row, a new entity is created.
                var entity = model.Id.HasValue ? await FindAsync(applicationId, type, model.Id.Value) : null;
                var createNew = false;
                if (entity == null && model.Code != null) entity = await FindByAliasAsync(applicationId, type, model.Code);
                if (entity == null)
                {
                    entity = new BaseCategoryEntity();
                    createNew = true;
                    entity.ApplicationId = applicationId;
                    entity.Type = type;
                    entity.CreatedByUserId = actorId;
                    entity.CreatedOnDate = DateTime.Now;
                    // A new row keeps the request's Id unless it is missing or empty, so a patch
                    // can create a row with a known Id.
                    entity.Id = model.Id == null || model.Id == Guid.Empty ? Guid.NewGuid() : model.Id.Value;
                }

                // Only values the request supplies are applied; null or blank fields leave the
                // stored value as it is, so a patch cannot clear a text field.
                if (model.IsActive.HasValue)
                    entity.IsActive = model.IsActive.Value;
                if (!string.IsNullOrWhiteSpace(model.Code))
                {
                    // Any supplied Code or Name flags reorder, even when it equals the stored
                    // value.
                    reorder = true;
                    entity.Code = model.Code;
                }

                if (!string.IsNullOrWhiteSpace(model.Name))
                {
                    reorder = true;
                    entity.Name = model.Name;
                }

                if (model.ParentId != null)
                {
                    reorder = true;
                    // Guid.Empty as ParentId moves the category to the root by storing null, and
                    // any other value sets that parent.
                    entity.ParentId = model.ParentId.Value == Guid.Empty ? null : model.ParentId.Value;
                }

                if (!string.IsNullOrWhiteSpace(model.DisplayName))
                    entity.DisplayName = model.DisplayName;
                if (!string.IsNullOrWhiteSpace(model.Detail))
                    entity.Detail = model.Detail;
                if (!string.IsNullOrWhiteSpace(model.Description))
                    entity.Description = model.Description;
                if (!string.IsNullOrWhiteSpace(model.ImageUrl))
                    entity.ImageUrl = model.ImageUrl;
                if (!string.IsNullOrWhiteSpace(model.MetaContentType))
                    entity.MetaContentType = model.MetaContentType;
                // The Complete* fields are taken as given here; the path-update methods below
                // write their computed values through this route.
                if (!string.IsNullOrWhiteSpace(model.CompletePath))
                    entity.CompletePath = model.CompletePath;
                if (!string.IsNullOrWhiteSpace(model.CompleteCode))
                    entity.CompleteCode = model.CompleteCode;
                if (!string.IsNullOrWhiteSpace(model.CompleteName))
                    entity.CompleteName = model.CompleteName;
                if (model.Order != null)
                    entity.Order = model.Order;
                
                if (model.StatusObj != null)
                    entity.StatusObj = model.StatusObj.Value;
                
                if (model.ACLObject != null)
                    entity.ACLObject = model.ACLObject;
                
                if (model.MetadataContentObjs != null)
                    entity.MetadataContentObjs = model.MetadataContentObjs;
                
                if (model.LabelsObjs != null)
                    entity.LabelsObjs = model.LabelsObjs;
                
                entity.LastModifiedOnDate = DateTime.Now;
                entity.LastModifiedByUserId = actorId;
                // createNew decides between staging an insert and staging an update.
                if (createNew)
                    _dbContext.Categories.Add(entity);
                else
                    _dbContext.Categories.Update(entity);
                updated.Add(entity);
            }

            // Every staged change in the batch is written in one call.
            await _dbContext.SaveChangesAsync();
            // The flags behave as in SaveAsync; the path jobs pass false for both.
            if (reorder && loopUpdateChildrenPath)
                BackgroundJob.Enqueue(() => ReorderCategories(applicationId, type));
            
            if (refreshCache)
                InvalidCache(applicationId, type);

            return updated;
        }

        public virtual async Task<BaseCategoryEntity> DeleteAsync(Guid applicationId, string type, Guid id,
            Guid actorId)
        {
            // Only cached, non-deleted rows are found, so an unknown or already deleted id returns
            // null without writing.
            var category = await FindAsync(applicationId, type, id);
            if (category == null) return null;
            // Soft delete: the row stays in the table and is left out by the IsDeleted filters in
            // the reads above.
            category.IsDeleted = true;
            _dbContext.Categories.Update(category);
            await _dbContext.SaveChangesAsync();
            // Here the reorder procedure runs inline and is awaited before the cache is removed
            // and the category is returned.
            await ReorderCategories(applicationId, type);
            InvalidCache(applicationId, type);
            return category;
        }

        public virtual async Task<IEnumerable<BaseCategoryEntity>> DeleteManyAsync(
            Guid applicationId,
            string type,
            Guid[] deleteIds,
            Guid actorId)
        {
            var deleted = new List<BaseCategoryEntity>();
            try
            {
                // Ids that are not found are skipped, so the result holds only the categories
                // actually marked deleted.
                foreach (var id in deleteIds)
                {
                    var category = await FindAsync(applicationId, type, id);
                    if (category == null) continue;
                    category.IsDeleted = true;
                    _dbContext.Categories.Update(category);
                    deleted.Add(category);
                }

                // One save and one reorder cover the whole batch, and both still run when no id
                // was found or the array is empty.
                await _dbContext.SaveChangesAsync();
                await ReorderCategories(applicationId, type);
                InvalidCache(applicationId, type);
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return deleted;
        }

        /// <summary>
        /// Computes current's Complete* fields from its parent when CompletePath is blank, then
        /// rewrites those fields for every descendant; a null current does nothing.
        /// </summary>
        [DisableMultipleQueuedItemsFilter]
        public virtual async Task UpdateParentPathJob(
            Guid applicationId,
            string type,
            BaseCategoryEntity current,
            Guid actorId)
        {
            if (current == null) return;
            if (string.IsNullOrWhiteSpace(current.CompletePath))
            {
                // The computed fields are persisted through a patch carrying only them, with
                // reorder and cache refresh both off, so no further reorder job is queued.
                await SetCompletePath(applicationId, current, null);
                await PatchUpdateAsync(applicationId, type, new[]
                {
                    new BaseCategoryPatchUpdateRequest
                    {
                        Id = current.Id,
                        CompletePath = current.CompletePath,
                        CompleteCode = current.CompleteCode,
                        CompleteName = current.CompleteName
                    }
                }, false, false, actorId);
            }

            // The cached list is removed once, after the whole walk.
            await UpdateChildrenCompletePath(applicationId, type, current, actorId);
            InvalidCache(applicationId, type);
        }


        public virtual async Task UpdateChildrenCompletePath(
            Guid applicationId,
            string type,
            BaseCategoryEntity current,
            Guid actorId)
        {
            if (current == null) return;
            // The overload used here leaves the current category out of the result.
            var children = await GetDescendents(applicationId, type, current.Id, false);
            // The false overload returns every row strictly inside current's interval at all
            // depths, and null when current is not in the cached list; either case ends this level
            // of the walk.
            if (children == null || !children.Any()) return;
            
            // all children update new completePath
            children.FillCompletePathInfo(current);
            // The Complete* values set on the listed entities become patch requests keyed by Id,
            // so PatchUpdateAsync finds each row and overwrites only these three fields and the
            // modification stamp.
            var patchRequestModel = children.Select(x => new BaseCategoryPatchUpdateRequest
            {
                Id = x.Id,
                CompletePath = x.CompletePath,
                CompleteCode = x.CompleteCode,
                CompleteName = x.CompleteName
            });
            // Both flags are off to keep reorder jobs and cache removals out of the walk; each
            // returned descendant then starts its own walk, so deeper rows are reached again
            // through each of their listed ancestors.
            await PatchUpdateAsync(applicationId, type, patchRequestModel, false, false, actorId);
            
            // loop children again
            foreach (var x in children)
                await UpdateChildrenCompletePath(applicationId, type, x, actorId);
        }

        private async Task SetCompletePath(
            Guid applicationId,
            BaseCategoryEntity baseCategory,
            IEnumerable<BaseCategoryEntity> basecategories)
        {
            // When a list is passed, the parent is first looked up in it.
            if (basecategories != null && basecategories.Any())
            {
                if (baseCategory.ParentId != null)
                {
                    var parent = basecategories.FirstOrDefault(x => x.Id == baseCategory.ParentId.Value);
                    if (parent != null) baseCategory.FillCompletePathInfo(parent);
                }
            }

            // With a parent id, the parent is then also looked up in the cached list of the
            // category's own Type, and a found parent is passed to FillCompletePathInfo after any
            // match from the list; a parent found in neither leaves the fields untouched, and a
            // root passes null.
            if (baseCategory.ParentId != null)
            {
                var parent = await FindAsync(applicationId, baseCategory.Type, baseCategory.ParentId.Value);
                if (parent != null) baseCategory.FillCompletePathInfo(parent);
            }
            else
            {
                baseCategory.FillCompletePathInfo(null);
            }
        }

        public virtual void InvalidCache(Guid applicationId, string type)
        {
            // Removes only the entry for this application and type, using the same key that
            // ListAllAsync caches under.
            var cacheKey = BuildAllCacheKey(applicationId, type);
            _cacheService.Remove(cacheKey);
        }

        [Obsolete]
        public virtual async Task ReorderCategories(Guid applicationId, string type)
        {
            // The CategoriesReorder stored procedure takes the application id and the type as its
            // two parameters.
            var paramsList = new List<SqlParameter>();
            paramsList.Add(new SqlParameter("@ApplicationId", applicationId));
            paramsList.Add(new SqlParameter("@Type", type));
            await _dbContext.ExecuteCommand("CategoriesReorder", paramsList);
            // The cached list is removed after the procedure, so the next ListAllAsync reloads
            // rows from the database.
            InvalidCache(applicationId, type);
        }

        private string BuildAllCacheKey(Guid applicationId, string type)
        {
            // For type "news" this gives "base-category-All-" followed by the application id and
            // "-news"; a blank type leaves the key ending in a dash.
            return $"{CachePrefix}All-{applicationId.ToString()}-{type}";
        }
    }
}
