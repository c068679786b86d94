/*
 * Manages hierarchical categories scoped by an application id and a type string. Reads go straight
 * to a repository, while every write is wrapped in interceptor hooks run in ascending Order. Add,
 * update and patch first load a snapshot of the stored categories for the incoming ids, run the
 * before-save hooks with old and new values, and save through the repository. They then run the
 * after-saved hooks on the saved results against that same snapshot. Deletes run before-deleted
 * hooks on the stored categories and after-deleted hooks on the repository's results, and every
 * single-item write delegates to its batch form.
 */
using AutoMapper;
using GALREVAN.BaseService.DB;
using GALREVAN.BaseCategories.Models;
using GALREVAN.BaseCategory.Business.Interceptors;
using GALREVAN.BaseService.Entities;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Common.Extensions;
using GALREVAN.Framework.Constants;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading.Tasks;

namespace GALREVAN.BaseCategory.Business
{
    public class BaseCategoryService : IBaseCategoryService
    {
        private readonly IBaseCategoryRepository _baseCategoryRepository;
        /// <summary>
        /// Hook collections are supplied through the constructor. The save paths enumerate them
        /// without a null check, so they must be non-null there; only DeleteManyAsync checks its
        /// two collections for null.
        /// </summary>
        protected readonly IEnumerable<IBaseCategoryBeforeSaveInterceptor> _baseCategoryBeforeSaveInterceptors;
        protected readonly IEnumerable<IBaseCategoryAfterSavedInterceptor> _baseCategoryAfterSavedInterceptors;
        protected readonly IEnumerable<IBaseCategoryAfterDeletedInterceptor> _baseCategoryAfterDeletedInterceptors;
        protected readonly IEnumerable<IBaseCategoryBeforeDeletedInterceptor> _baseCategoryBeforeDeletedInterceptors;

        public BaseCategoryService(IBaseCategoryRepository baseCategoryRepository, IEnumerable<IBaseCategoryBeforeSaveInterceptor> baseCategoryBeforeSaveInterceptors, IEnumerable<IBaseCategoryAfterSavedInterceptor> baseCategoryAfterSavedInterceptors, IEnumerable<IBaseCategoryAfterDeletedInterceptor> baseCategoryAfterDeletedInterceptors, IEnumerable<IBaseCategoryBeforeDeletedInterceptor> baseCategoryBeforeDeletedInterceptors)
        {
            _baseCategoryRepository = baseCategoryRepository;
            _baseCategoryBeforeSaveInterceptors = baseCategoryBeforeSaveInterceptors;
            _baseCategoryAfterSavedInterceptors = baseCategoryAfterSavedInterceptors;
            _baseCategoryAfterDeletedInterceptors = baseCategoryAfterDeletedInterceptors;
            _baseCategoryBeforeDeletedInterceptors = baseCategoryBeforeDeletedInterceptors;
        }

        /// <summary>
        /// The short overload lists only active categories, because it passes includeInactive as
        /// false.
        /// </summary>
        public virtual async Task<IEnumerable<BaseCategoryEntity>> ListAllAsync(Guid applicationId, string type)
        {
            return await ListAllAsync(applicationId, type, false);
        }

        /// <summary>
        /// Both branches call the query-model overload; the only difference is that IsActive stays
        /// unset when inactive items are wanted, so no active filter is applied.
        /// </summary>
        public virtual Task<IEnumerable<BaseCategoryEntity>> ListAllAsync(Guid applicationId, string type, bool includeInactive)
        {
            var queryModel = new BaseCategoryQueryModel();
            if (includeInactive)
            {
                return ListAllAsync(applicationId, type, queryModel);
            }
            queryModel.IsActive = true; //default active item
            return ListAllAsync(applicationId, type, queryModel);
        }

        public virtual async Task<IEnumerable<BaseCategoryEntity>> ListAllAsync(Guid applicationId, string type, BaseCategoryQueryModel queryModel)
        {
            return await _baseCategoryRepository.ListAllAsync(applicationId, type, queryModel);
        }

        /// <summary>
        /// With no caller given, the request is attributed to an internal system user flagged as
        /// super user before the full overload runs.
        /// </summary>
        public virtual async Task<Pagination<BaseCategoryEntity>> GetAllAsync(Guid applicationId, string type, BaseCategoryQueryModel queryModel)
        {
            var actor = new RequestUser
            {
                ApplicationId = applicationId,
                UserId = Constants.UserConstants.InternalSystemUserId,
                IsSuperUser = true
            };

            return await GetAllAsync(applicationId, type, queryModel, actor);
        }

        /// <summary>
        /// Missing paging values are written back into the caller's query model, so the same object
        /// leaves this method with PageSize 20 and CurrentPage 1 when they were null; values that
        /// were set are kept.
        /// </summary>
        public virtual async Task<Pagination<BaseCategoryEntity>> GetAllAsync(Guid applicationId, string type, BaseCategoryQueryModel queryModel, RequestUser actor)
        {
            queryModel.PageSize = queryModel.PageSize.HasValue ? queryModel.PageSize.Value : 20;
            queryModel.CurrentPage = queryModel.CurrentPage.HasValue ? queryModel.CurrentPage.Value : 1;

            return await _baseCategoryRepository.GetAllAsync(applicationId, type, queryModel);
        }

        /// <summary>
        /// The tree holds only active categories, since ListAllAsync is called without
        /// includeInactive. Each level-1 category becomes a root, and its subtree is built
        /// recursively from the same in-memory list.
        /// </summary>
        public virtual async Task<IEnumerable<BaseCategoryViewModel>> GetAllAsTreeAsync(Guid applicationId, string type)
        {
            // 1 query and assign data
            var categories = await ListAllAsync(applicationId, type);

            var baseCategoryModels = new List<BaseCategoryViewModel>();
            // One mapper instance is created here and passed down through the whole recursion.
            var mapper = AutoMapperUtils.GetIgnoreNullMapper<BaseCategoryEntity, BaseCategoryViewModel>();
            foreach (var category in categories.Where(x => x.c_level == 1))
            {
                var item = ConvertToBaseCategoryViewModel(mapper, category, categories);
                baseCategoryModels.Add(item);
            }
            return baseCategoryModels;
        }

        /// <summary>
        /// By default the category itself is included in its own ancestor list.
        /// </summary>
        public virtual Task<IEnumerable<BaseCategoryEntity>> GetAncestors(Guid applicationId, string type, Guid categoryId)
        {
            return GetAncestors(applicationId, type, categoryId, true);
        }

        public virtual async Task<IEnumerable<BaseCategoryEntity>> GetAncestors(Guid applicationId, string type, Guid categoryId, bool containCurrent)
        {
            return await _baseCategoryRepository.GetAncestors(applicationId, type, categoryId, containCurrent);
        }

        /// <summary>
        /// By default the category itself is included in its own descendant list.
        /// </summary>
        public virtual Task<IEnumerable<BaseCategoryEntity>> GetDescendants(Guid applicationId, string type, Guid categoryId)
        {
            return GetDescendants(applicationId, type, categoryId, true);
        }

        public virtual async Task<IEnumerable<BaseCategoryEntity>> GetDescendants(Guid applicationId, string type, Guid categoryId, bool containCurrent)
        {
            return await _baseCategoryRepository.GetDescendants(applicationId, type, categoryId, containCurrent);
        }

        /// <summary>
        /// Obsolete but still be using because do not want to rename interface method
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="type"></param>
        /// <param name="categoryId"></param>
        /// <returns></returns>
        public virtual async Task<IEnumerable<BaseCategoryEntity>> GetDescendents(Guid applicationId, string type, Guid categoryId)
        {
            return await GetDescendants(applicationId, type, categoryId);
        }

        /// <summary>
        /// Obsolete but still be using because do not want to rename interface method
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="type"></param>
        /// <param name="categoryId"></param>
        /// <returns></returns>
        public virtual async Task<IEnumerable<BaseCategoryEntity>> GetDescendents(Guid applicationId, string type, Guid categoryId, bool containCurrent)
        {
            return await GetDescendants(applicationId, type, categoryId, containCurrent);
        }

        public virtual async Task<BaseCategoryEntity> FindAsync(Guid applicationId, string type, Guid id)
        {
            return await _baseCategoryRepository.FindAsync(applicationId, type, id);
        }

        public virtual async Task<BaseCategoryEntity> FindByAliasAsync(Guid applicationId, string type, string alias)
        {
            return await _baseCategoryRepository.FindByAliasAsync(applicationId, type, alias);
        }

        public virtual async Task<BaseCategoryEntity> FindByNameAsync(Guid applicationId, string type, string name)
        {
            return await _baseCategoryRepository.FindByNameAsync(applicationId, type, name);
        }

        /// <summary>
        /// The ids are matched in memory against the active list, so an id whose category is
        /// inactive or missing is silently left out rather than reported.
        /// </summary>
        public virtual async Task<IEnumerable<BaseCategoryEntity>> ListByIdsAsync(Guid applicationId, string type, IEnumerable<Guid> ids)
        {
            return (await ListAllAsync(applicationId, type))
                .Where(x => ids.Contains(x.Id) && x.Type == type);
        }

        /// <summary>
        /// The aliases are compared with each category's Code, and only active categories can
        /// match.
        /// </summary>
        public virtual async Task<IEnumerable<BaseCategoryEntity>> ListByAliasesAsync(Guid applicationId, string type, IEnumerable<string> aliases)
        {
            return (await ListAllAsync(applicationId, type))
                .Where(x => aliases.Contains(x.Code) && x.Type == type);
        }

        /// <summary>
        /// When no code is given, one is derived from the name before the uniqueness check, so a
        /// generated code that already exists also raises the code-exists error.
        /// </summary>
        public virtual async Task<BaseCategoryEntity> AddAsync(Guid applicationId, string type, BaseCategoryEntity category, Guid actorId)
        {
            if (string.IsNullOrEmpty(category.Code))
            {
                category.Code = category.Name.ToUniqueName();
            }

            // Passing the category's own Id lets a category that already owns this code pass the
            // check; a new category with an empty Id fails it whenever the code is taken.
            var available = await IsCodeAvailable(applicationId, type, category.Id, category.Code);
            if (!available)
                throw new ArgumentException(IBaseCategoryService.Message_CodeExists);
            var result = await AddAsync(applicationId, type, new BaseCategoryEntity[] { category }, actorId);
            var savedCategory = result?.FirstOrDefault();
            if (savedCategory == null)
                return null;
            // The saved item is read again by id, so the caller gets the stored state rather than
            // the object the repository returned; an empty save result yields null.
            return await FindAsync(applicationId, type, savedCategory.Id);
        }

        /// <summary>
        /// The boolean flags are handed unchanged to the repository's save. The work sits in a
        /// local async function, so the method itself returns the task directly.
        /// </summary>
        public virtual Task<IEnumerable<BaseCategoryEntity>> AddAsync(Guid applicationId, string type, IEnumerable<BaseCategoryEntity> categories, bool loopUpdateChildrenPath, bool refreshCache, Guid actorId)
        {
            return AddAsyncInernal();

            async Task<IEnumerable<BaseCategoryEntity>> AddAsyncInernal()
            {
                // Snapshot of the stored state before saving, looked up by the incoming ids. New
                // categories with an empty Id find no match here, so their old value is null.
                var oldBaseCategories = (await ListAllAsync(applicationId, type, new BaseCategoryQueryModel()
                {
                    ListId = categories.Select(x => x.Id)
                })).Clone();
                var requestUser = new RequestUser { ApplicationId = applicationId, UserId = actorId, IsSuperUser = false };

                // The interceptor loop is outside the item loop. Each hook therefore sees every
                // item before the next hook runs, and changes a hook makes to an item are visible
                // to later hooks and to the save.
                foreach (var interceptor in _baseCategoryBeforeSaveInterceptors.OrderBy(x => x.Order))
                {
                    // Items with an empty Id are not shown to before-save hooks at all; they reach
                    // hooks only after saving, through the repository's results.
                    foreach (var item in categories.Where(x => x.Id != Guid.Empty))
                    {
                        // Clone is called on the snapshot entry for every hook call instead of
                        // handing out the shared list entry.
                        var old = oldBaseCategories.FirstOrDefault(x => x.Id == item.Id)?.Clone();
                        await interceptor.Intercept(applicationId, old, item, requestUser);
                    }
                }

                // The after-saved hooks below receive the repository's returned items, not the
                // caller's input, and match them to the snapshot by Id.
                var res = await _baseCategoryRepository.SaveAsync(applicationId, type, categories, loopUpdateChildrenPath, refreshCache, actorId);

                foreach (var interceptor in _baseCategoryAfterSavedInterceptors.OrderBy(x => x.Order))
                {
                    foreach (var item in res.Where(x => x.Id != Guid.Empty))
                    {
                        var old = oldBaseCategories.FirstOrDefault(x => x.Id == item.Id)?.Clone();
                        await interceptor.Intercept(applicationId, old, item, requestUser);
                    }
                }

                return res;
            }
        }

        /// <summary>
        /// The shorter form always asks the repository to update children paths and refresh its
        /// cache.
        /// </summary>
        public virtual Task<IEnumerable<BaseCategoryEntity>> AddAsync(Guid applicationId, string type, IEnumerable<BaseCategoryEntity> categories, Guid actorId)
        {
            return AddAsync(applicationId, type, categories, true, true, actorId);
        }

        public virtual async Task<BaseCategoryEntity> UpdateAsync(Guid applicationId, string type, Guid categoryId, BaseCategoryEntity category, Guid actorId)
        {
            // The route id overrides any Id in the body before the code check, so keeping the
            // category's current code stays allowed. Unlike AddAsync, no code is generated when
            // Code is empty.
            category.Id = categoryId;
            var available = await IsCodeAvailable(applicationId, type, category.Id, category.Code);
            if (!available)
                throw new ArgumentException(IBaseCategoryService.Message_CodeExists);
            return (await UpdateAsync(applicationId, type, new BaseCategoryEntity[] { category }, actorId))
                .FirstOrDefault();
        }

        /// <summary>
        /// Same hook pipeline as the batch add, but the repository save is called without the
        /// children-path and cache flags.
        /// </summary>
        public virtual async Task<IEnumerable<BaseCategoryEntity>> UpdateAsync(Guid applicationId, string type, IEnumerable<BaseCategoryEntity> categories, Guid actorId)
        {
            var oldBaseCategories = (await ListAllAsync(applicationId, type, new BaseCategoryQueryModel()
            {
                ListId = categories.Select(x => x.Id)
            })).Clone();
            var requestUser = new RequestUser { ApplicationId = applicationId, UserId = actorId, IsSuperUser = false };

            foreach (var interceptor in _baseCategoryBeforeSaveInterceptors.OrderBy(x => x.Order))
            {
                foreach (var item in categories.Where(x => x.Id != Guid.Empty))
                {
                    var old = oldBaseCategories.FirstOrDefault(x => x.Id == item.Id)?.Clone();
                    await interceptor.Intercept(applicationId, old, item, requestUser);
                }
            }

            var res = await _baseCategoryRepository.SaveAsync(applicationId, type, categories, actorId);

            foreach (var interceptor in _baseCategoryAfterSavedInterceptors.OrderBy(x => x.Order))
            {
                foreach (var item in res.Where(x => x.Id != Guid.Empty))
                {
                    var old = oldBaseCategories.FirstOrDefault(x => x.Id == item.Id)?.Clone();
                    await interceptor.Intercept(applicationId, old, item, requestUser);
                }
            }

            return res;
        }

        public virtual async Task<BaseCategoryEntity> PatchUpdateAsync(Guid applicationId, string type, BaseCategoryPatchUpdateRequest patchRequestModel, Guid actorId)
        {
            return (await PatchUpdateAsync(applicationId, type, new[] { patchRequestModel }, actorId))
                .FirstOrDefault();
        }

        public virtual async Task<IEnumerable<BaseCategoryEntity>> PatchUpdateAsync(Guid applicationId, string type, IEnumerable<BaseCategoryPatchUpdateRequest> patchRequestModels, Guid actorId)
        {
            // Only patches with a real Id are used to load the snapshot; patches without one get a
            // null old value.
            var ids = patchRequestModels.Where(x => x.Id != null && x.Id != Guid.Empty)
                .Select(x => x.Id.Value);
            var oldBaseCategories = (await ListAllAsync(applicationId, type, new BaseCategoryQueryModel()
            {
                ListId = ids
            })).Clone();
            var requestUser = new RequestUser { ApplicationId = applicationId, UserId = actorId, IsSuperUser = false };

            foreach (var interceptor in _baseCategoryBeforeSaveInterceptors.OrderBy(x => x.Order))
            {
                // A patch whose Id is null passes this filter, because null differs from
                // Guid.Empty. Its hooks then receive an entity with Id Guid.Empty and a null old
                // value.
                foreach (var item in patchRequestModels.Where(x => x.Id != Guid.Empty))
                {
                    var old = oldBaseCategories.FirstOrDefault(x => x.Id == item.Id)?.Clone();
                    // Hooks take an entity rather than a patch, so one is built from the patch
                    // fields. StatusObj and IsActive fall back to the stored values (the entity's
                    // defaults for a new category) when the patch leaves them null. Every other
                    // field is passed exactly as given in the patch, including nulls.
                    var updatedBaseCategory = new BaseCategoryEntity
                        {
                            Id = item.Id ?? Guid.Empty,
                        ParentId = item.ParentId,
                        Name = item.Name,
                        DisplayName = item.DisplayName,
                        Code = item.Code,
                        Detail = item.Detail,
                        Description = item.Description,
                        CompletePath = item.CompletePath,
                        CompleteCode = item.CompleteCode,
                        CompleteName = item.CompleteName,
                        Order = item.Order,
                        StatusObj = item.StatusObj ?? old?.StatusObj ?? default,
                        ImageUrl = item.ImageUrl,
                        ACLObject = item.ACLObject,
                        MetadataContentObjs = item.MetadataContentObjs,

                        // Add extra if needed
                        MetaContentType = item.MetaContentType,
                        LabelsObjs = item.LabelsObjs,
                        IsActive = item.IsActive ?? old?.IsActive ?? default,
                        };

                    // Hooks see the built entity, but the repository is given the original patch
                    // models, so changes a before-save hook makes to the entity are not passed
                    // into the patch save.
                    await interceptor.Intercept(applicationId, old, updatedBaseCategory, requestUser);
                }
            }

            // The after-saved hooks then work on the repository's results, in the same way as the
            // add and update paths.
            var res = await _baseCategoryRepository.PatchUpdateAsync(applicationId, type, patchRequestModels, actorId);

            foreach (var interceptor in _baseCategoryAfterSavedInterceptors.OrderBy(x => x.Order))
            {
                foreach (var item in res.Where(x => x.Id != Guid.Empty))
                {
                    var old = oldBaseCategories.FirstOrDefault(x => x.Id == item.Id)?.Clone();
                    await interceptor.Intercept(applicationId, old, item, requestUser);
                }
            }

            return res;
        }

        public virtual async Task<BaseCategoryEntity> DeleteAsync(Guid applicationId, string type, Guid id, Guid actorId)
        {
            // Returns the first deleted item reported by the repository, or null when it reports
            // none.
            return (await DeleteManyAsync(applicationId, type, new[] { id }, actorId))
                .FirstOrDefault();
        }

        public virtual async Task<IEnumerable<BaseCategoryEntity>> DeleteManyAsync(Guid applicationId, string type, Guid[] deleteIds, Guid actorId)
        {
            var requestUser = new RequestUser { ApplicationId = applicationId, UserId = actorId, IsSuperUser = false };

            // The stored categories are only loaded when at least one before-deleted hook exists,
            // which avoids a full list read otherwise.
            if (_baseCategoryBeforeDeletedInterceptors != null && _baseCategoryBeforeDeletedInterceptors.Any())
            {
                // This goes through ListByIdsAsync, so before-deleted hooks see only active
                // categories among the ids; ids of inactive categories still reach the repository
                // delete.
                var baseCategories = await ListByIdsAsync(applicationId, type, deleteIds);
                foreach (var interceptor in _baseCategoryBeforeDeletedInterceptors.OrderBy(x => x.Order))
                {
                    foreach (var item in baseCategories)
                    {
                        await interceptor.Intercept(applicationId, item, requestUser);
                    }
                }
            }

            var res = await _baseCategoryRepository.DeleteManyAsync(applicationId, type, deleteIds, actorId);

            if (_baseCategoryAfterDeletedInterceptors != null && _baseCategoryAfterDeletedInterceptors.Any())
            {
                foreach (var interceptor in _baseCategoryAfterDeletedInterceptors.OrderBy(x => x.Order))
                {
                    // After-deleted hooks run for every item the repository reports as deleted,
                    // with no Id filter, unlike the save paths.
                    foreach (var item in res)
                    {
                        await interceptor.Intercept(applicationId, item, requestUser);
                    }
                }
            }

            return res;
        }

        /// <summary>
        /// Example: if code "abc" belongs to category X, checking with X's id gives true, with
        /// another id gives false, and with a null or empty id gives false; if no category owns
        /// "abc", the result is true for any id.
        /// </summary>
        public virtual async Task<bool> IsCodeAvailable(Guid applicationId, string type, Guid? categoryId, string alias)
        {
            var category = await FindByAliasAsync(applicationId, type, alias);

            if (category == null) return true;
            if (categoryId == default(Guid) || categoryId == null)
                return false;
            return category.Id == categoryId;
        }

        protected virtual BaseCategoryViewModel ConvertToBaseCategoryViewModel(IMapper mapper, BaseCategoryEntity category, IEnumerable<BaseCategoryEntity> list)
        {
            // The category itself is mapped first; its parent is found by ParentId within the same
            // list, so a parent missing from that list is looked up with a null source.
            var result = mapper.Map<BaseCategoryViewModel>(category);
            if (result.ParentId != null)
            {
                result.Parent = mapper.Map<BaseCategoryViewModel>(list.FirstOrDefault(x => x.Id == result.ParentId));
            }
            // Children is always set, so leaves end up with an empty list rather than null.
            result.Children = new List<BaseCategoryViewModel>();

            // Direct children are the nodes one level deeper that lie inside this node's left and
            // right bounds. Example: a root with left 1, right 10, level 1 takes a node with left
            // 2, right 5, level 2. A node with left 3, right 4, level 3 is not its direct child
            // and is added one call deeper instead.
            var childNodes = list.Where(x => x.c_level == category.c_level + 1 &&
             x.c_left > category.c_left && x.c_right < category.c_right);
            // The Count check and the foreach each evaluate the deferred filter, so the list is
            // scanned twice per node.
            if (childNodes.Count() > 0)
            {
                foreach (var childNode in childNodes)
                {
                    var childViewModel = ConvertToBaseCategoryViewModel(mapper, childNode, list);
                    result.Children.Add(childViewModel);
                }
            }
            return result;
        }
    }
}
