/*
 * Stores and queries a per-application, per-type category tree kept as a nested set in an Entity
 * Framework context, where each row carries c_left/c_right bounds. Reads of the whole tree go
 * through one cached list per application and type, and ancestor, descendant, id, code and name
 * lookups filter that list in memory. Paged and filtered reads build a fresh database query,
 * starting from raw SQL when metadata filters are present. Writes save through the context, then
 * run or enqueue the CategoriesReorder database command and drop the cached list so the next read
 * reloads rows. Complete path, code and name values are pushed down the tree recursively through
 * patch updates.
 */
using System.Linq.Expressions;
using AutoMapper;
using LinqKit;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using GALREVAN.BaseCategories.Models;
using GALREVAN.BaseService.DB;
using GALREVAN.BaseService.Entities;
using GALREVAN.BaseService.Entities.Enums;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Cache;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.DB.Extensions;
using GALREVAN.Framework.Entities.Extensions;
using GALREVAN.Framework.Hangfire;
using GALREVAN.Metadata.Common.Extensions;
using GALREVAN.Metadata.Models.Query;

namespace GALREVAN.BaseCategory.Business;

public class BaseCategoryRepository : IBaseCategoryRepository
{
    /// <summary>
    /// Combined with "All-", the application id and the type in BuildAllCacheKey to name the single
    /// cached list per application and type.
    /// </summary>
    private const string CachePrefix = "GALREVAN-BaseCategory";
    private readonly BaseServiceDbContext _dbContext;
    private readonly ICacheService _cacheService;

    /// <summary>
    /// Table name as mapped in the EF model, so the raw SQL in BuildQuery follows the mapping
    /// rather than a hard-coded name.
    /// </summary>
    protected string BaseCategoryTableName => _dbContext.Model.FindEntityType(typeof(BaseCategoryEntity)).GetTableName();

    public BaseCategoryRepository(
        BaseServiceDbContext dataContext,
        ICacheService cacheService
    )
    {
        _dbContext = dataContext;
        _cacheService = cacheService;
    }

    //=====
    // API
    public virtual async Task<Pagination<BaseCategoryEntity>> GetAllAsync(
        Guid applicationId,
        string type,
        BaseCategoryQueryModel queryModel
    )
    {
        // A non-blank type argument wins over the type carried in the query model.
        type = !string.IsNullOrWhiteSpace(type) ? type : queryModel.Type;
        // BuildQuery also fills PageSize (20) and CurrentPage (1) when they are null and
        // normalises Sort, so it must run before the .Value reads and the Sort check below.
        var query = BuildQuery(applicationId, type, queryModel);
        var sort = string.Empty;
        // With no sort, or the "-LastModifiedOnDate" sort, rows come back in tree order by c_left
        // and an empty sort string goes to paging; any other sort string is handed to
        // GetPagedAsync instead.
        if (string.IsNullOrWhiteSpace(queryModel.Sort) || queryModel.Sort.Equals("-LastModifiedOnDate"))
            query = query.OrderBy(x => x.c_left);
        else
            sort = queryModel.Sort;

        return await query.GetPagedAsync(queryModel.CurrentPage.Value, queryModel.PageSize.Value, sort);
    }

    public virtual async Task<IEnumerable<BaseCategoryEntity>> ListAllAsync(Guid applicationId, string type)
    {
        var cacheKey = BuildAllCacheKey(applicationId, type);
        // The factory runs only when the key is missing; later calls share the list until
        // InvalidCache removes it, so all in-memory lookups below see data as of the last
        // invalidation.
        return await _cacheService.GetOrCreate(cacheKey, async () =>
            {
                var query = _dbContext.Categories.Where(x => x.ApplicationId == applicationId && !x.IsDeleted);
                // A blank type skips the type filter, so the list then covers every type of the
                // application under a key ending in "-".
                if (!string.IsNullOrWhiteSpace(type))
                    query = query.Where(x => x.Type == type);

                return await query.OrderBy(x => x.c_left)
                    .ToListAsync();
            }
        );
    }

    /// <summary>
    /// Reads what the query model asks for from the database, untracked: a snapshot that does not
    /// touch the cached list of the overload above.
    /// </summary>
    public virtual async Task<IEnumerable<BaseCategoryEntity>> ListAllAsync(
        Guid applicationId,
        string type,
        BaseCategoryQueryModel queryModel
    )
    {
        // Ordered by c_left so results follow a depth-first walk of the tree.
        return await BuildQuery(applicationId, type, queryModel).AsNoTracking().OrderBy(x => x.c_left)
            .ToListAsync();
    }

    public virtual async Task<IEnumerable<BaseCategoryEntity>> GetAncestors(
        Guid applicationId,
        string type,
        Guid categoryId
    )
    {
        // Includes the category itself in the result.
        return await GetAncestors(applicationId, type, categoryId, true);
    }

    public virtual async Task<IEnumerable<BaseCategoryEntity>> GetAncestors(
        Guid applicationId,
        string type,
        Guid categoryId,
        bool containCurrent
    )
    {
        // Loads the cached list first; FindAsync below reads the same cached list, so both come
        // from one snapshot.
        var all = await ListAllAsync(applicationId, type); // Optimize Cache
        var category = await FindAsync(applicationId, type, categoryId);
        // An unknown id gives null, not an empty sequence, so callers must check for null.
        if (category == null) return null;
        // Nested-set rule: an ancestor's bounds enclose the node's. With root (1,10), child (2,7)
        // and grandchild (3,4), the grandchild's ancestors are root and child, plus itself when
        // containCurrent is true.
        if (containCurrent)
            return all.Where(x =>
                    x.Type == type && x.c_left <= category.c_left &&
                    x.c_right >= category.c_right
                ).OrderBy(x => x.c_left);
        // Strict comparisons drop the node itself, since only the node has bounds equal to its
        // own.
        return all.Where(x =>
                x.Type == type && x.c_left < category.c_left &&
                x.c_right > category.c_right
            ).OrderBy(x => x.c_left);
    }

    public virtual async Task<IEnumerable<BaseCategoryEntity>> GetDescendents(
        Guid applicationId,
        string type,
        Guid categoryId
    )
    {
        // Forwards to GetDescendants, which includes the category itself.
        return await GetDescendants(applicationId, type, categoryId);
    }

    public virtual Task<IEnumerable<BaseCategoryEntity>> GetDescendents(
        Guid applicationId,
        string type,
        Guid categoryId,
        bool containCurrent
    )
    {
        return GetDescendants(applicationId, type, categoryId, containCurrent);
    }

    public virtual async Task<IEnumerable<BaseCategoryEntity>> GetDescendants(
        Guid applicationId,
        string type,
        Guid categoryId
    )
    {
        return await GetDescendants(applicationId, type, categoryId, true);
    }

    public virtual async Task<IEnumerable<BaseCategoryEntity>> GetDescendants(
        Guid applicationId,
        string type,
        Guid categoryId,
        bool containCurrent
    )
    {
        // Same cached snapshot pattern as GetAncestors; the result holds every level below the
        // node, not only direct children.
        var all = await ListAllAsync(applicationId, type);
        var category = await FindAsync(applicationId, type, categoryId);
        if (category == null) return null;
        // Descendants lie inside the node's bounds. With root (1,10), child (2,7) and grandchild
        // (3,4), the root's descendants are child and grandchild, plus the root itself when
        // containCurrent is true.
        if (containCurrent)
            return all.Where(x =>
                    x.Type == type && x.c_left >= category.c_left &&
                    x.c_right <= category.c_right
                ).OrderBy(x => x.c_left);
        return all.Where(x =>
                x.Type == type && x.c_left > category.c_left &&
                x.c_right < category.c_right
            ).OrderBy(x => x.c_left);
    }

    public virtual async Task<BaseCategoryEntity> FindAsync(
        Guid applicationId,
        string type,
        Guid id
    )
    {
        // In-memory lookup in the cached list; deleted rows are already excluded there.
        var basecategories = await ListAllAsync(applicationId, type);
        return basecategories.FirstOrDefault(x => x.Id == id);
    }

    public virtual async Task<BaseCategoryEntity> FindWithoutCacheAsync(
        Guid applicationId,
        string type,
        Guid id
    )
    {
        // Goes to the database each call, so it sees writes that have not yet reached the cache.
        return await _dbContext.Categories
            .FirstOrDefaultAsync(x => x.ApplicationId == applicationId && x.Id == id && x.Type == type &&
                                      !x.IsDeleted);
    }

    public virtual async Task<BaseCategoryEntity> FindByAliasAsync(
        Guid applicationId,
        string type,
        string code
    )
    {
        var basecategories = await ListAllAsync(applicationId, type);
        // Exact code match ignoring case; the first match in c_left order wins.
        return basecategories.FirstOrDefault(x =>
            x.Code?.Equals(code, StringComparison.OrdinalIgnoreCase) == true && !x.IsDeleted);
    }

    public virtual async Task<BaseCategoryEntity> FindByNameAsync(
        Guid applicationId,
        string type,
        string name
    )
    {
        var basecategories = await ListAllAsync(applicationId, type);
        // Substring match on the name ignoring case, so "cat" also matches "Category"; the first
        // hit in c_left order is returned.
        return basecategories.FirstOrDefault(x =>
            x.Name?.Contains(name, StringComparison.OrdinalIgnoreCase) == true && !x.IsDeleted);
    }

    public virtual async Task<BaseCategoryEntity> FindByCodeWithoutCacheAsync(
        Guid applicationId,
        string type,
        string code
    )
    {
        // Fresh database read matching code ignoring case through ToLower on both sides.
        return await _dbContext.Categories.FirstOrDefaultAsync(x =>
            x.ApplicationId == applicationId && x.Code.ToLower() == code.ToLower() && x.Type == type &&
            x.IsDeleted == false);
    }

    public virtual async Task<BaseCategoryEntity> SaveAsync(
        Guid applicationId,
        string type,
        BaseCategoryEntity category,
        Guid actorId
    )
    {
        // Returns the saved entity, or null if the batch returned nothing.
        var res = await SaveAsync(applicationId, type, new[] { category }, actorId);
        return res.FirstOrDefault();
    }

    public virtual async Task<IEnumerable<BaseCategoryEntity>> SaveAsync(
        Guid applicationId,
        string type,
        IEnumerable<BaseCategoryEntity> categories,
        Guid actorId
    )
    {
        // Defaults: enqueue a reorder when the tree may have changed, and clear the cache.
        return await SaveAsync(applicationId, type, categories, true, true, actorId);
    }

    public virtual async Task<IEnumerable<BaseCategoryEntity>> SaveAsync(
        Guid applicationId,
        string type,
        IEnumerable<BaseCategoryEntity> categories,
        bool loopUpdateChildrenPath,
        bool refreshCache,
        Guid actorId
    )
    {
        // Set when any item in the batch is created or may have moved or been renamed; one flag
        // covers the whole batch.
        var reorder = false;
        var updates = new List<BaseCategoryEntity>();
        foreach (var category in categories)
        {
            BaseCategoryEntity @base = null;
            // A new item without an id gets one built from the text of application id, type and
            // code.
            if (category.Id == Guid.Empty)
                category.Id = $"{applicationId}{type}{category.Code}".GenerateGuidFromString();
            else
                @base = await _dbContext.Categories.FirstOrDefaultAsync(x =>
                    x.Id == category.Id && x.ApplicationId == applicationId && x.Type == type);

            // When no row matched by id, or no id was given, an existing row with the same code is
            // updated instead of a new one being added.
            if (@base == null) @base = await FindByCodeWithoutCacheAsync(applicationId, type, category.Code);

            if (@base != null)
            {
                // Update
                if (category.ParentId != null)
                    reorder = true;
                // Blank code or name in the input leaves the stored value as it is; every other
                // field below is overwritten, including with null.
                if (!string.IsNullOrWhiteSpace(category.Code) && @base.Code != category.Code)
                {
                    reorder = true;
                    @base.Code = category.Code;
                }

                if (!string.IsNullOrWhiteSpace(category.Name) && @base.Name != category.Name)
                {
                    reorder = true;
                    @base.Name = category.Name;
                }

                @base.Description = category.Description;
                @base.ImageUrl = category.ImageUrl;
                @base.DisplayName = category.DisplayName;
                @base.Detail = category.Detail;
                @base.Status = category.Status;
                @base.ImageUrl = category.ImageUrl;
                @base.ACLObject = category.ACLObject;
                @base.ParentId = category.ParentId;
                @base.Order = category.Order;
                @base.IsActive = category.IsActive;
                @base.LabelsObjs = category.LabelsObjs;
                @base.IsDeleted = category.IsDeleted;
                @base.MetadataContentObjs = category.MetadataContentObjs;
                @base.LastModifiedByUserId = actorId;
                @base.LastModifiedOnDate = DateTime.Now;
                // The tracked row is updated, not the passed-in object, so the returned list holds
                // the tracked rows.
                _dbContext.Categories.Update(@base);

                updates.Add(@base);
            }
            else
            {
                // Create
                reorder = true;
                // Creation stamps application, type and both audit pairs; the id was set earlier.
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

        // A batch that writes no rows, including an empty input, throws here before any reorder or
        // cache removal.
        if (await _dbContext.SaveChangesAsync() <= 0)
            throw new Exception("Category updated failed.");
        // The reorder is only enqueued, so it runs after this method returns;
        // loopUpdateChildrenPath false skips it.
        if (reorder && loopUpdateChildrenPath)
            await ReorderCategoriesJob(applicationId, type);
        // Cleared right away; ReorderCategories clears it again once the background command has
        // run.
        if (refreshCache)
            InvalidCache(applicationId, type);
        return updates;
    }

    public virtual async Task<BaseCategoryEntity> PatchUpdateAsync(
        Guid applicationId,
        string type,
        BaseCategoryPatchUpdateRequest patchRequestModel,
        Guid actorId
    )
    {
        // Returns the single patched entity, or null if none was produced.
        var res = await PatchUpdateAsync(applicationId, type, new[] { patchRequestModel }, actorId);
        return res.FirstOrDefault();
    }

    public virtual async Task<IEnumerable<BaseCategoryEntity>> PatchUpdateAsync(
        Guid applicationId,
        string type,
        IEnumerable<BaseCategoryPatchUpdateRequest> patchRequestModels,
        Guid actorId
    )
    {
        // Defaults: enqueue a reorder when needed and clear the cache.
        return await PatchUpdateAsync(applicationId, type, patchRequestModels, true, true, actorId);
    }

    public virtual async Task<IEnumerable<BaseCategoryEntity>> PatchUpdateAsync(
        Guid applicationId,
        string type,
        IEnumerable<BaseCategoryPatchUpdateRequest> patchRequestModels,
        bool loopUpdateChildrenPath,
        bool refreshCache,
        Guid actorId
    )
    {
        // As in SaveAsync, one flag for the whole batch decides whether a reorder is enqueued.
        var reorder = false;
        var updated = new List<BaseCategoryEntity>();
        foreach (var model in patchRequestModels)
        {
            // Lookups go through the cached list: first by id, then by code ignoring case, else a
            // new entity is built.
            var baseCategory = model.Id != null ? await FindAsync(applicationId, type, model.Id.Value) : null;
            var createNew = false;
            if (baseCategory == null && model.Code != null)
                baseCategory = await FindByAliasAsync(applicationId, type, model.Code);
            if (baseCategory == null)
            {
                baseCategory = new BaseCategoryEntity();
                createNew = true;
                baseCategory.ApplicationId = applicationId;
                baseCategory.Type = type;
                baseCategory.CreatedByUserId = actorId;
                baseCategory.CreatedOnDate = DateTime.Now;
                // A new entity keeps the requested id unless it is null or empty, in which case a
                // random Guid is used.
                baseCategory.Id = model.Id == null || model.Id == Guid.Empty ? Guid.NewGuid() : model.Id.Value;
            }

            // Patch semantics: null or blank fields leave the current value untouched, so a field
            // cannot be cleared to blank this way.
            if (model.IsActive != null) baseCategory.IsActive = model.IsActive.Value;
            if (!string.IsNullOrWhiteSpace(model.Code))
            {
                reorder = true;
                baseCategory.Code = model.Code;
            }

            if (!string.IsNullOrWhiteSpace(model.Name))
            {
                reorder = true;
                baseCategory.Name = model.Name;
            }

            if (model.ParentId != null)
            {
                reorder = true;
                // Guid.Empty is the way to detach a node to the root: it stores a null parent.
                baseCategory.ParentId = (model.ParentId.Value != Guid.Empty ? model.ParentId.Value : null);
            }

            if (!string.IsNullOrWhiteSpace(model.DisplayName)) baseCategory.DisplayName = model.DisplayName;
            if (!string.IsNullOrWhiteSpace(model.Detail)) baseCategory.Detail = model.Detail;
            if (!string.IsNullOrWhiteSpace(model.Description)) baseCategory.Description = model.Description;
            if (!string.IsNullOrWhiteSpace(model.ImageUrl)) baseCategory.ImageUrl = model.ImageUrl;
            if (!string.IsNullOrWhiteSpace(model.MetaContentType)) baseCategory.MetaContentType = model.MetaContentType;
            if (!string.IsNullOrWhiteSpace(model.CompletePath)) baseCategory.CompletePath = model.CompletePath;
            if (!string.IsNullOrWhiteSpace(model.CompleteCode)) baseCategory.CompleteCode = model.CompleteCode;
            if (!string.IsNullOrWhiteSpace(model.CompleteName)) baseCategory.CompleteName = model.CompleteName;
            if (model.Order != null) baseCategory.Order = model.Order;
            if (model.StatusObj != null) baseCategory.StatusObj = model.StatusObj.Value;
            if (model.ACLObject != null)
                baseCategory.ACLObject = model.ACLObject;
            if (model.MetadataContentObjs != null)
                baseCategory.MetadataContentObjs = model.MetadataContentObjs;
            if (model.LabelsObjs != null)
                baseCategory.LabelsObjs = model.LabelsObjs;
            // Audit fields are always stamped, even when no other field was supplied.
            baseCategory.LastModifiedOnDate = DateTime.Now;
            baseCategory.LastModifiedByUserId = actorId;
            if (createNew)
                _dbContext.Categories.Add(baseCategory);
            else
                _dbContext.Categories.Update(baseCategory);
            updated.Add(baseCategory);
        }

        // The returned row count is not checked here, so an empty input just returns an empty
        // list.
        await _dbContext.SaveChangesAsync();
        if (reorder && loopUpdateChildrenPath)
            Hangfire.BackgroundJob.Enqueue(() => ReorderCategories(applicationId, type));
        if (refreshCache)
            InvalidCache(applicationId, type);

        return updated;
    }

    public virtual async Task<BaseCategoryEntity> DeleteAsync(
        Guid applicationId,
        string type,
        Guid id,
        Guid actorId
    )
    {
        // DeleteManyAsync already reorders and clears the cache; those two calls are made again
        // here before the first removed row is returned, or null.
        var baseCategories = await DeleteManyAsync(applicationId, type, new[] { id }, actorId);
        await ReorderCategories(applicationId, type);
        InvalidCache(applicationId, type);
        return baseCategories.FirstOrDefault();
    }

    public virtual async Task<IEnumerable<BaseCategoryEntity>> DeleteManyAsync(
        Guid applicationId,
        string type,
        Guid[] deleteIds,
        Guid actorId
    )
    {
        var deleted = new List<BaseCategoryEntity>();
        // Soft delete: rows stay in the table with IsDeleted set, so every read that filters on
        // IsDeleted drops them.
        foreach (var deleteId in deleteIds)
        {
            var category = await FindWithoutCacheAsync(applicationId, type, deleteId);
            // Ids not found, already deleted, or of another type are skipped without error.
            if (category == null) continue;
            category.IsDeleted = true;
            _dbContext.Categories.Update(category);
            deleted.Add(category);
        }

        await _dbContext.SaveChangesAsync();
        // Unlike saves, the reorder runs inline here, so it has finished when the method returns.
        await ReorderCategories(applicationId, type);
        InvalidCache(applicationId, type);

        return deleted;
    }

    [DisableMultipleQueuedItemsFilter]
    public virtual async Task UpdateParentPathJob(Guid applicationId, string type, BaseCategoryEntity current, Guid actorId)
    {
        // A null node does nothing.
        if (current == null) return;
        // The node's own complete path is computed and stored only when it is missing; an existing
        // path is kept as is.
        if (string.IsNullOrWhiteSpace(current.CompletePath))
        {
            // A null list makes SetCompletePath look the parent up through the cached FindAsync.
            await SetCompletePath(applicationId, current, null);
            // Persisted without reorder or cache removal; the cache is cleared once at the end.
            await PatchUpdateAsync(applicationId, type, new[]
            {
                new BaseCategoryPatchUpdateRequest
                {
                    Id = current.Id, CompletePath = current.CompletePath, CompleteCode = current.CompleteCode,
                    CompleteName = current.CompleteName
                }
            }, false, false, actorId);
        }

        // Then pushes paths down the whole subtree below this node.
        await UpdateChildrenCompletePath(applicationId, type, current, actorId);
        InvalidCache(applicationId, type);
    }

    public virtual async Task UpdateChildrenCompletePath(Guid applicationId, string type, BaseCategoryEntity current, Guid actorId)
    {
        if (current == null) return;
        // Returns descendants at every depth, not only direct children, excluding the node itself;
        // null or empty ends the recursion.
        var children = await GetDescendants(applicationId, type, current.Id, false);
        if (children == null || !children.Any())
            return;
        // Path, code and name fields for the descendants are derived from the current node by
        // FillCompletePathInfo before being written.
        children.FillCompletePathInfo(current);

        var update = children.Select(x => new BaseCategoryPatchUpdateRequest
        { Id = x.Id, CompletePath = x.CompletePath, CompleteCode = x.CompleteCode, CompleteName = x.CompleteName });
        // Written with no reorder and no cache removal, so no job is enqueued per level.
        await PatchUpdateAsync(applicationId, type, update, false, false, actorId);
        // Recurses on each descendant. In a chain A > B > C, the call for A writes B and C, and
        // the call for B writes C again from B; leaves stop the recursion.
        foreach (var child in children)
            await UpdateChildrenCompletePath(applicationId, type, child, actorId);
    }

    private async Task SetCompletePath(Guid applicationId, BaseCategoryEntity baseCategory,
        IEnumerable<BaseCategoryEntity> basecategories)
    {
        // When a list is given, the parent is first looked up in it.
        if (basecategories != null && basecategories.Any())
            if (baseCategory.ParentId != null)
            {
                var parent = basecategories.FirstOrDefault(x => x.Id == baseCategory.ParentId.Value);
                if (parent != null) baseCategory.FillCompletePathInfo(parent);
            }

        // The cached lookup runs regardless and, when it finds the parent, its result replaces
        // anything set from the list; if neither finds the parent, the path fields stay as they
        // were.
        if (baseCategory.ParentId != null)
        {
            var parent = await FindAsync(applicationId, baseCategory.Type, baseCategory.ParentId.Value);
            if (parent != null) baseCategory.FillCompletePathInfo(parent);
        }
        else
        {
            // A root node gets its path fields from FillCompletePathInfo with no parent.
            baseCategory.FillCompletePathInfo(null);
        }
    }

    public virtual void InvalidCache(Guid applicationId, string type)
    {
        // Only the key for this exact application and type is removed; a list cached under a blank
        // type for the same application stays until its own key is removed.
        var allCacheKey = BuildAllCacheKey(applicationId, type);
        _cacheService.Remove(allCacheKey);
    }

    //========
    // Method

    protected IQueryable<BaseCategoryEntity> BuildQuery(
            Guid applicationId,
            string type,
            BaseCategoryQueryModel queryModel
        )
    {
        // Writes defaults back into the caller's query model, which GetAllAsync then reads.
        queryModel.PageSize = queryModel.PageSize ?? 20;
        queryModel.CurrentPage = queryModel.CurrentPage ?? 1;
        queryModel.Sort = QueryUtils.FormatSortInput(queryModel.Sort);

        #region Build Metadata Filter

        IQueryable<BaseCategoryEntity> query;
        // With metadata filters, the query starts from raw SQL so the metadata conditions can be
        // written as SQL; LINQ filters below are composed on top of it.
        if (queryModel.MetaDataQueries != null && queryModel.MetaDataQueries.Count > 0)
        {
            var parameters = new Dictionary<string, object>();
            // Fills the parameters dictionary and returns the SQL condition text, or an empty
            // string when there is none.
            var metadataRawSQLQuery = queryModel.BuildMetadataQuery<BaseCategoryEntity>(parameters);

            // The explicit column list has to cover every column the entity maps, because EF Core
            // needs all mapped columns in a raw SQL result.
            var baseFilterRawSql = $"SELECT {BuildSelectAllColumns()} FROM dbo.[{BaseCategoryTableName}] " +
                                   $"WHERE [{nameof(BaseCategoryEntity.ApplicationId)}] = @ApplicationId AND [{nameof(BaseCategoryEntity.IsDeleted)}] = 0 ";
            // TryAdd leaves an "@ApplicationId" entry already added by the metadata builder
            // untouched.
            parameters.TryAdd("@ApplicationId", applicationId.ToString());

            // The metadata condition is only appended to rows that have metadata content.
            if (!string.IsNullOrEmpty(metadataRawSQLQuery))
                baseFilterRawSql += $" AND [{nameof(BaseCategoryEntity.MetadataContent)}] IS NOT NULL AND " +
                                    metadataRawSQLQuery;

            query = _dbContext.Categories.FromSqlRaw(baseFilterRawSql, parameters.ConvertToSqlParameters());
        }
        else
        {
            // Without metadata filters the same base rule, application and not deleted, is
            // expressed in LINQ.
            query = _dbContext.Categories.Where(q => q.ApplicationId == applicationId && !q.IsDeleted);
        }

        #endregion

        #region Basic Filter

        if (queryModel.ExcludeTypes != null && queryModel.ExcludeTypes.Any())
            query = query.Where(x => !queryModel.ExcludeTypes.Contains(x.Type));

        if (queryModel.Id != null)
            query = query.Where(x => x.Id == queryModel.Id);

        if (queryModel.ListId != null && queryModel.ListId.Any())
            query = query.Where(x => queryModel.ListId.Contains(x.Id));

        if (queryModel.StatusObj != null)
            query = query.Where(x => x.Status == (byte)queryModel.StatusObj);

        if (queryModel.StatusId != null)
            query = query.Where(x => x.MetadataContent.Contains(queryModel.StatusId.ToString()));

        if (queryModel.ManagementId != null)
            query = query.Where(x => x.MetadataContent.Contains(queryModel.ManagementId.ToString()));

        if (queryModel.ListTextSearch != null && queryModel.ListTextSearch.Any())
        {
            // Each search term is OR'ed in, so a row matching any term passes.
            var sqlCommandConditions = PredicateBuilder.New<BaseCategoryEntity>();
            foreach (var searchtxt in queryModel.ListTextSearch)
                sqlCommandConditions = sqlCommandConditions.Or(q =>
                    q.Name.Contains(searchtxt) ||
                    q.Code.Contains(searchtxt) ||
                    q.Code.Contains(searchtxt) ||
                    q.DisplayName.Contains(searchtxt)
                );
            query = query.Where(sqlCommandConditions);
        }

        if (!string.IsNullOrWhiteSpace(queryModel.FullTextSearch))
        {
            var fullTextSearch = queryModel.FullTextSearch;
            query = query.Where(q => 
                    q.Name.Contains(fullTextSearch) ||
                    q.Code.Contains(fullTextSearch) ||
                    q.Code.Contains(fullTextSearch) ||
                    q.DisplayName.Contains(fullTextSearch)
            );
        }

        if (!string.IsNullOrWhiteSpace(queryModel.Detail))
        {
            var fullTextSearch = queryModel.Detail;
            query = query.Where(q => q.Detail.Contains(fullTextSearch));
        }

        // An empty ParentId is treated as no parent filter, not as a filter for roots.
        if (queryModel.ParentId != null && queryModel.ParentId != Guid.Empty)
            query = query.Where(x => x.ParentId == queryModel.ParentId);

        if (!string.IsNullOrWhiteSpace(type))
            query = query.Where(x => x.Type == type);
        
        if (queryModel.IsActive != null)
            query = query.Where(x => x.IsActive == queryModel.IsActive);

        #endregion
        #region ACLObject

        if (!string.IsNullOrEmpty(queryModel.ACLObjectId))
        {
            // Single id and code values are merged into their lists without duplicates, so both
            // forms can be used together.
            queryModel.ACLObjectIds ??= new List<string> { queryModel.ACLObjectId };
            if (!queryModel.ACLObjectIds.Contains(queryModel.ACLObjectId))
                queryModel.ACLObjectIds.Add(queryModel.ACLObjectId);
        }

        if (!string.IsNullOrEmpty(queryModel.ACLObjectCode))
        {
            queryModel.ACLObjectCodes ??= new List<string> { queryModel.ACLObjectCode };
            if (!queryModel.ACLObjectCodes.Contains(queryModel.ACLObjectCode))
                queryModel.ACLObjectCodes.Add(queryModel.ACLObjectCode);
        }

        // Id and code lists are separate Where clauses: with both given, a row's ACL text must
        // contain at least one id and at least one code.
        if (queryModel.ACLObjectIds != null && queryModel.ACLObjectIds.Any())
        {
            var sqlCommandConditions = PredicateBuilder.New<BaseCategoryEntity>();
            foreach (var aclObjectId in queryModel.ACLObjectIds)
                sqlCommandConditions = sqlCommandConditions.Or(q => q.ACL.Contains(aclObjectId));
            query = query.Where(sqlCommandConditions);
        }

        if (queryModel.ACLObjectCodes != null && queryModel.ACLObjectCodes.Any())
        {
            var sqlCommandConditions = PredicateBuilder.New<BaseCategoryEntity>();
            foreach (var aclObjectCode in queryModel.ACLObjectCodes)
                sqlCommandConditions = sqlCommandConditions.Or(q => q.ACL.Contains(aclObjectCode));
            query = query.Where(sqlCommandConditions);
        }

        #endregion

        return query;
    }

    protected virtual Task ReorderCategoriesJob(Guid applicationId, string type)
    {
        // Only enqueues the reorder; the returned task is already complete, so awaiting it does
        // not wait for the reorder.
        Hangfire.BackgroundJob.Enqueue(() => ReorderCategories(applicationId, type));
        return Task.CompletedTask;
    }

    public virtual async Task ReorderCategories(Guid applicationId, string type)
    {
        var prams = new List<SqlParameter>
        {
            new("@ApplicationId", applicationId),
            new("@Type", type)
        };
        // Runs the CategoriesReorder command for this application and type, then clears the cache
        // so the next read reloads rows with whatever the command wrote.
        await _dbContext.ExecuteCommand("CategoriesReorder", prams);
        InvalidCache(applicationId, type);
    }

    private string BuildSelectAllColumns()
    {
        // Column names as they exist in the table; some differ from entity property names, such as
        // Alias and SortOrder, and the list must change with the table mapping.
        return @"
       [Id]
      ,[Type]
      ,[Alias]
      ,[Name]
      ,[ParentId]
      ,[ParentPath]
      ,[CompleteCode]
      ,[CompleteName]
      ,[DisplayName]
      ,[Detail]
      ,[Description]
      ,[SortOrder]
      ,[Status]
      ,[IsDeleted]
      ,[ImageUrl]
      ,[c_left]
      ,[c_right]
      ,[c_level]
      ,[ACL]
      ,[MetadataContent]
      ,[MetaContentType]
      ,[LabelsJson]
      ,[IsActive]
      ,[CreatedByUserId]
      ,[LastModifiedByUserId]
      ,[LastModifiedOnDate]
      ,[CreatedOnDate]
      ,[ApplicationId]
";
    }


    /// <summary>
    /// For example, type "unit" gives "GALREVAN-BaseCategoryAll-&lt;applicationId&gt;-unit". A null
    /// type leaves a trailing "-".
    /// </summary>
    private string BuildAllCacheKey(Guid applicationId, string type)
    {
        return CachePrefix + "All-" + applicationId + "-" + type;
    }
}
