/*
 * Exercises each operation of the category service as a host would call it, one fact per
 * operation, against the example host and the fresh application id that CategoryTestBase sets up
 * for every test. Most tests seed the four-node tree from AddTreeAsync, act through Call on the
 * service or CallRepository on the repository, then read the outcome back through the same calls.
 * Where a Hangfire job sets the value being read, such as nesting levels, nested-set bounds or
 * complete paths, the test first waits on Host.WaitForJobsAsync. Bounds are compared as Describe
 * strings of the form code:level[left,right].
 */
using Hangfire;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using GALREVAN.BaseCategories.Models;
using GALREVAN.BaseCategory.Business;
using GALREVAN.BaseService.DB;
using GALREVAN.BaseService.Entities;
using GALREVAN.BaseService.Entities.Enums;
using Xunit;

namespace GALREVAN.BackEnd.Tests;

/// <summary>
/// One test a job of the module, through the service as a host calls it.
/// </summary>
public class CategoryJobTests : CategoryTestBase
{
    /// <summary>
    /// Adds one category with no code, then two children in one batch call, and expects all three
    /// to be listed under this application and type.
    /// </summary>
    [Fact]
    public async Task AddAsync_StoresOneOrManyAndReturnsTheStoredRow()
    {
        // With a null code the stored code comes from the name: "Home & Garden" becomes
        // "home-garden", the ampersand and its spaces folding into one hyphen.
        var home = await AddAsync("Home & Garden", null);
        // The batch overload returns the stored rows; both children use home.Id, which the first
        // add has already filled.
        var many = await Call(service => service.AddAsync(ApplicationId, Type, new[]
        {
            new BaseCategoryEntity { Name = "Tools", Code = "tools", ParentId = home.Id, IsActive = true },
            new BaseCategoryEntity { Name = "Plants", Code = "plants", ParentId = home.Id, IsActive = true }
        }, ActorId));

        // ApplicationId and Type come from the call's arguments, since the entity set neither.
        Assert.Equal(("home-garden", ApplicationId, Type), (home.Code, home.ApplicationId, home.Type));
        Assert.NotEqual(Guid.Empty, home.Id);
        Assert.Equal(2, many.Count());
        // Sorted with Order() so the check does not depend on the order ListAllAsync returns.
        Assert.Equal(new[] { "home-garden", "plants", "tools" },
            (await Call(service => service.ListAllAsync(ApplicationId, Type))).Select(x => x.Code).Order());
    }

    /// <summary>
    /// Replaces one category by id, refuses a code another category holds, then saves two changed
    /// entities in one batch call.
    /// </summary>
    [Fact]
    public async Task UpdateAsync_ChangesOneByIdOrMany()
    {
        var tree = await AddTreeAsync();

        // The entity passed in has no Id; the id argument chooses the row, and the returned entity
        // carries the new code and name.
        var novels = await Call(service => service.UpdateAsync(ApplicationId, Type, tree.Books.Id,
            new BaseCategoryEntity { Name = "Novels", Code = "novels", IsActive = true }, ActorId));
        // "phones" already belongs to Phones, so giving Books that code fails with an
        // ArgumentException whose message is "CodeExists".
        var taken = await Assert.ThrowsAsync<ArgumentException>(() => Call(service => service.UpdateAsync(ApplicationId, Type,
            tree.Books.Id, new BaseCategoryEntity { Name = "Novels", Code = "phones", IsActive = true }, ActorId)));
        // The entities from AddTreeAsync are edited in place and handed to the batch overload,
        // which finds each row by the entity's own Id.
        tree.Phones.Name = "Mobiles";
        tree.SmartPhones.Name = "Smart";
        await Call(service => service.UpdateAsync(ApplicationId, Type, new[] { tree.Phones, tree.SmartPhones }, ActorId));

        Assert.Equal(("novels", "Novels"), (novels.Code, novels.Name));
        Assert.Equal("CodeExists", taken.Message);
        // Read back through FindAsync so the check sees stored values, not the objects changed
        // above.
        Assert.Equal("Mobiles", (await Call(service => service.FindAsync(ApplicationId, Type, tree.Phones.Id))).Name);
        Assert.Equal("Smart", (await Call(service => service.FindAsync(ApplicationId, Type, tree.SmartPhones.Id))).Name);
    }

    /// <summary>
    /// One patch call carries a name-only change to Books and a request with an unknown Id, which
    /// the test expects to become a new category under Books.
    /// </summary>
    [Fact]
    public async Task PatchUpdateAsync_ChangesGivenFieldsAndCreatesAnUnknownCategory()
    {
        var tree = await AddTreeAsync();

        await Call(service => service.PatchUpdateAsync(ApplicationId, Type, new[]
        {
            new BaseCategoryPatchUpdateRequest { Id = tree.Books.Id, Name = "Novels" },
            new BaseCategoryPatchUpdateRequest { Id = Guid.NewGuid(), Code = "comics", Name = "Comics", ParentId = tree.Books.Id, IsActive = true },
            new BaseCategoryPatchUpdateRequest { Name = "Magazines" },
            new BaseCategoryPatchUpdateRequest { Code = "atlases" }
        }, ActorId));
        // The new category's level is only checked after the jobs have run, hence the wait.
        await Host.WaitForJobsAsync();

        Assert.Equal("Novels", (await Call(service => service.FindAsync(ApplicationId, Type, tree.Books.Id))).Name);
        var comics = await Call(service => service.FindByAliasAsync(ApplicationId, Type, "comics"));
        // Comics sits under Books, a root at level 1, so its level is 2.
        Assert.Equal((tree.Books.Id, 2), (comics.ParentId, comics.c_level));
        // A created category is stamped with the actor passed to the patch call and with a
        // creation date.
        Assert.Equal(ActorId, comics.CreatedByUserId);
        Assert.NotEqual(default, comics.CreatedOnDate);
        // "tablets" was never added, so both the alias and the name lookups return null.
        Assert.Null(await Call(service => service.FindByAliasAsync(ApplicationId, Type, "tablets")));
        Assert.Null(await Call(service => service.FindByNameAsync(ApplicationId, Type, "Tablets")));
    }

    /// <summary>
    /// Deletes one root and then a subtree in a batch, and expects the remaining row to be
    /// renumbered without waiting for jobs.
    /// </summary>
    [Fact]
    public async Task DeleteAsync_AndDeleteManyAsync_RenumberTheTreeAtOnce()
    {
        var tree = await AddTreeAsync();

        await Call(service => service.DeleteAsync(ApplicationId, Type, tree.Books.Id, ActorId));
        // Smart Phones and Phones go in one call; each returned row is flagged IsDeleted.
        var deleted = await Call(service => service.DeleteManyAsync(ApplicationId, Type, new[] { tree.SmartPhones.Id, tree.Phones.Id }, ActorId));
        // An unknown id and the already-deleted Books yield nothing, so the result is empty rather
        // than an error.
        var unknownOrGone = await Call(service => service.DeleteManyAsync(ApplicationId, Type, new[] { Guid.NewGuid(), tree.Books.Id }, ActorId));

        Assert.All(deleted, x => Assert.True(x.IsDeleted));
        Assert.Empty(unknownOrGone);
        // Deleting Books a second time returns null.
        Assert.Null(await Call(service => service.DeleteAsync(ApplicationId, Type, tree.Books.Id, ActorId)));
        // No wait comes before this read: Electronics, seeded as 1[1,6], is the only row left and
        // already reads 1[1,2].
        Assert.Equal("electronics:1[1,2]", Describe(await CallRepository(repository => repository.ListAllAsync(ApplicationId, Type))));
    }

    /// <summary>
    /// Looks up single categories by id, by alias and by part of the name.
    /// </summary>
    [Fact]
    public async Task FindAsync_FindByAliasAsync_FindByNameAsync_FindOneCategory()
    {
        var tree = await AddTreeAsync();

        Assert.Equal("phones", (await Call(service => service.FindAsync(ApplicationId, Type, tree.Phones.Id))).Code);
        // The alias match ignores case: "SMART-PHONES" finds the row coded "smart-phones".
        Assert.Equal(tree.SmartPhones.Id, (await Call(service => service.FindByAliasAsync(ApplicationId, Type, "SMART-PHONES"))).Id);
        // "TRONIC" is only part of "Electronics" and differs in case, yet it finds that row.
        Assert.Equal(tree.Electronics.Id, (await Call(service => service.FindByNameAsync(ApplicationId, Type, "TRONIC"))).Id);
        Assert.Null(await Call(service => service.FindByAliasAsync(ApplicationId, Type, "tablets")));
    }

    /// <summary>
    /// Deactivates Books and checks that every list overload leaves inactive rows out unless asked
    /// to include them.
    /// </summary>
    [Fact]
    public async Task ListAllAsync_ListByIdsAsync_ListByAliasesAsync_ListActiveCategoriesByDefault()
    {
        var tree = await AddTreeAsync();
        await Call(service => service.PatchUpdateAsync(ApplicationId, Type,
            new BaseCategoryPatchUpdateRequest { Id = tree.Books.Id, IsActive = false }, ActorId));

        // The default listing drops the inactive Books and keeps tree order.
        Assert.Equal(new[] { "electronics", "phones", "smart-phones" },
            (await Call(service => service.ListAllAsync(ApplicationId, Type))).Select(x => x.Code));
        // Passing true includes inactive rows, giving all four.
        Assert.Equal(4, (await Call(service => service.ListAllAsync(ApplicationId, Type, true))).Count());
        // A query model with IsActive false returns only the inactive row.
        Assert.Equal(new[] { "books" }, (await Call(service => service.ListAllAsync(ApplicationId, Type,
            new BaseCategoryQueryModel { IsActive = false }))).Select(x => x.Code));
        // Books is asked for by id but is inactive, so only phones comes back.
        Assert.Equal(new[] { "phones" }, (await Call(service => service.ListByIdsAsync(ApplicationId, Type,
            new[] { tree.Phones.Id, tree.Books.Id }))).Select(x => x.Code));
        // Results follow tree order, not the order of the aliases asked for, and the inactive
        // books is left out.
        Assert.Equal(new[] { "electronics", "smart-phones" }, (await Call(service => service.ListByAliasesAsync(ApplicationId, Type,
            new[] { "smart-phones", "electronics", "books" }))).Select(x => x.Code));
    }

    /// <summary>
    /// Checks each filter of GetAllAsync against the seeded tree plus one row of another type.
    /// </summary>
    [Fact]
    public async Task GetAllAsync_Filters()
    {
        var tree = await AddTreeAsync();
        // "repairs" has type "service" in the same application; only the ExcludeTypes query with a
        // null type should see it.
        await Call(service => service.AddAsync(ApplicationId, "service",
            new BaseCategoryEntity { Name = "Repairs", Code = "repairs", IsActive = true }, ActorId));
        await Call(service => service.PatchUpdateAsync(ApplicationId, Type, new[]
        {
            new BaseCategoryPatchUpdateRequest
            {
                // Phones gets a detail, a published status and two ACL entries, and Books gets one
                // ACL entry, so each ACL filter below matches a single row.
                Id = tree.Phones.Id, Detail = "5G ready", StatusObj = BaseCategoryStatus.Published,
                ACLObject = new List<string> { "user-1", "sales" }
            },
            new BaseCategoryPatchUpdateRequest { Id = tree.Books.Id, ACLObject = new List<string> { "user-2" } }
        }, ActorId));

        // Returns just the codes of the result page.
        async Task<IEnumerable<string>> Codes(string type, BaseCategoryQueryModel queryModel) =>
            (await Call(service => service.GetAllAsync(ApplicationId, type, queryModel))).Content.Select(x => x.Code);

        // "Phone" matches the names Phones and Smart Phones.
        Assert.Equal(new[] { "phones", "smart-phones" }, await Codes(Type, new BaseCategoryQueryModel { FullTextSearch = "Phone" }));
        // Matching any one of the terms is enough; results come in tree order, electronics before
        // books, whatever the order of the terms.
        Assert.Equal(new[] { "electronics", "books" }, await Codes(Type, new BaseCategoryQueryModel { ListTextSearch = new List<string> { "Book", "Electro" } }));
        Assert.Equal(new[] { "phones" }, await Codes(Type, new BaseCategoryQueryModel { Detail = "5G" }));
        // ParentId returns direct children only: smart-phones sits under phones, not directly
        // under electronics.
        Assert.Equal(new[] { "phones" }, await Codes(Type, new BaseCategoryQueryModel { ParentId = tree.Electronics.Id }));
        Assert.Equal(new[] { "phones" }, await Codes(Type, new BaseCategoryQueryModel { StatusObj = BaseCategoryStatus.Published }));
        // All four rows of this type are active; repairs is outside Type.
        Assert.Equal(new[] { "electronics", "phones", "smart-phones", "books" }, await Codes(Type, new BaseCategoryQueryModel { IsActive = true }));
        // Tree order again, even though the ids are given Books first.
        Assert.Equal(new[] { "smart-phones", "books" }, await Codes(Type, new BaseCategoryQueryModel { ListId = new[] { tree.Books.Id, tree.SmartPhones.Id } }));
        Assert.Equal(new[] { "books" }, await Codes(Type, new BaseCategoryQueryModel { ACLObjectId = "user-2" }));
        Assert.Equal(new[] { "phones" }, await Codes(Type, new BaseCategoryQueryModel { ACLObjectCodes = new List<string> { "sales" } }));
        // With a null type and Type excluded, only the "service" row remains.
        Assert.Equal(new[] { "repairs" }, await Codes(null, new BaseCategoryQueryModel { ExcludeTypes = new List<string> { Type } }));
    }

    /// <summary>
    /// Builds the tree view and checks nesting, root order and the parent back-reference.
    /// </summary>
    [Fact]
    public async Task GetAllAsTreeAsync_NestsChildrenUnderTheRoots()
    {
        await AddTreeAsync();

        var roots = (await Call(service => service.GetAllAsTreeAsync(ApplicationId, Type))).ToList();

        // Renders a node followed by its children in parentheses, recursively, e.g.
        // phones(smart-phones).
        static string Show(BaseCategoryViewModel node) =>
            node.Code + (node.Children.Count > 0 ? "(" + string.Join(",", node.Children.Select(Show)) + ")" : "");
        Assert.Equal("electronics(phones(smart-phones)) books", string.Join(" ", roots.Select(Show)));
        // roots[0].Children[0] is phones, and its Parent points back at electronics.
        Assert.Equal("electronics", roots[0].Children[0].Parent.Code);
    }

    /// <summary>
    /// Ancestors and descendants include the category itself by default; passing false leaves it
    /// out.
    /// </summary>
    [Fact]
    public async Task GetAncestors_GetDescendants_WithAndWithoutTheCategory()
    {
        var tree = await AddTreeAsync();

        // smart-phones [3,4] lies inside phones [2,5] and electronics [1,6], which come back with
        // it, root first.
        Assert.Equal("electronics:1[1,6] phones:2[2,5] smart-phones:3[3,4]",
            Describe(await Call(service => service.GetAncestors(ApplicationId, Type, tree.SmartPhones.Id))));
        Assert.Equal("electronics:1[1,6] phones:2[2,5]",
            Describe(await Call(service => service.GetAncestors(ApplicationId, Type, tree.SmartPhones.Id, false))));
        // Every row whose bounds fall inside electronics [1,6] is a descendant; books [7,8] falls
        // outside.
        Assert.Equal("electronics:1[1,6] phones:2[2,5] smart-phones:3[3,4]",
            Describe(await Call(service => service.GetDescendants(ApplicationId, Type, tree.Electronics.Id))));
        Assert.Equal("phones:2[2,5] smart-phones:3[3,4]",
            Describe(await Call(service => service.GetDescendants(ApplicationId, Type, tree.Electronics.Id, false))));
#pragma warning disable CS0618
        Assert.Equal("phones:2[2,5] smart-phones:3[3,4]",
            Describe(await Call(service => service.GetDescendents(ApplicationId, Type, tree.Phones.Id))));
#pragma warning restore CS0618
    }

    /// <summary>
    /// A code counts as free when no category holds it, or when the category asking already holds
    /// it.
    /// </summary>
    [Fact]
    public async Task IsCodeAvailable_FreeOrKeptByItsOwnCategory()
    {
        var tree = await AddTreeAsync();

        // A null id asks about any holder, and "tablets" has none.
        Assert.True(await Call(service => service.IsCodeAvailable(ApplicationId, Type, null, "tablets")));
        Assert.False(await Call(service => service.IsCodeAvailable(ApplicationId, Type, null, "phones")));
        // Phones asking about its own code gets true, even with the code written in upper case.
        Assert.True(await Call(service => service.IsCodeAvailable(ApplicationId, Type, tree.Phones.Id, "PHONES")));
        // Books asking about "phones" gets false, because Phones holds it.
        Assert.False(await Call(service => service.IsCodeAvailable(ApplicationId, Type, tree.Books.Id, "phones")));
    }

    /// <summary>
    /// Checks that ReorderCategories ran as a Hangfire job during seeding and that moving Books
    /// renumbers the tree from ParentId.
    /// </summary>
    [Fact]
    public async Task ReorderCategories_RunsOnHangfireAndNumbersTheTreeFromParentId()
    {
        var tree = await AddTreeAsync();
        // Read right after AddTreeAsync has waited, so the list of the first 100 succeeded jobs
        // holds the seeding jobs.
        var jobs = Host.Services.GetRequiredService<JobStorage>().GetMonitoringApi().SucceededJobs(0, 100);
        // Snapshot of the numbering before the move; Books, with order 2, is the second root at
        // 1[7,8].
        var numbered = Describe(await CallRepository(repository => repository.ListAllAsync(ApplicationId, Type)));

        // Moving Books under Smart Phones triggers a renumber, which the wait below lets finish.
        await Call(service => service.PatchUpdateAsync(ApplicationId, Type,
            new BaseCategoryPatchUpdateRequest { Id = tree.Books.Id, ParentId = tree.SmartPhones.Id }, ActorId));
        await Host.WaitForJobsAsync();

        Assert.Contains(jobs, x => x.Value.Job.Method.Name == "ReorderCategories");
        Assert.Equal("electronics:1[1,6] phones:2[2,5] smart-phones:3[3,4] books:1[7,8]", numbered);
        // Books becomes a leaf at level 4 with [4,5] inside smart-phones, so smart-phones, phones
        // and electronics each widen by 2 on the right: [3,6], [2,7], [1,8].
        Assert.Equal("electronics:1[1,8] phones:2[2,7] smart-phones:3[3,6] books:4[4,5]",
            Describe(await CallRepository(repository => repository.ListAllAsync(ApplicationId, Type))));
    }

    /// <summary>
    /// Enqueues the path job for Electronics directly and checks the three complete paths of
    /// Electronics and of everything below it.
    /// </summary>
    [Fact]
    public async Task UpdateParentPathJob_FillsTheCompletePathsOfACategoryAndAllBelowIt()
    {
        var tree = await AddTreeAsync();
        var electronics = await Call(service => service.FindAsync(ApplicationId, Type, tree.Electronics.Id));

        // BackgroundJob uses Hangfire's global storage, which the host sets, so the wait below
        // covers this job.
        BackgroundJob.Enqueue<IBaseCategoryRepository>(repository => repository.UpdateParentPathJob(ApplicationId, Type, electronics, ActorId));
        await Host.WaitForJobsAsync();

        var below = (await Call(service => service.ListAllAsync(ApplicationId, Type))).ToList();
        // CompleteCode joins codes with "/" and CompletePath joins ids the same way; Books is not
        // below Electronics, so both stay null for it.
        Assert.Equal(new[] { "electronics", "electronics/phones", "electronics/phones/smart-phones", null },
            below.Select(x => x.CompleteCode));
        Assert.Equal(new[] { $"{tree.Electronics.Id}", $"{tree.Electronics.Id}/{tree.Phones.Id}", $"{tree.Electronics.Id}/{tree.Phones.Id}/{tree.SmartPhones.Id}", null },
            below.Select(x => x.CompletePath));
        // below[2] is Smart Phones, and CompleteName joins the names.
        Assert.Equal("Electronics/Phones/Smart Phones", below[2].CompleteName);
    }

    /// <summary>
    /// Checks that reads are served from a cache until a write through the service drops it.
    /// </summary>
    [Fact]
    public async Task ListAllAsync_IsCachedUntilAWriteDropsIt()
    {
        var tree = await AddTreeAsync();
        // This read fills the cache.
        await CallRepository(repository => repository.ListAllAsync(ApplicationId, Type));
        using (var scope = Host.Services.CreateScope())
        {
            // ExecuteUpdateAsync sends an UPDATE straight to the database, so nothing in the
            // service learns of the rename.
            await scope.ServiceProvider.GetRequiredService<BaseServiceDbContext>().Categories
                .Where(x => x.Id == tree.Books.Id)
                .ExecuteUpdateAsync(setters => setters.SetProperty(x => x.Name, "Renamed behind the cache"));
        }

        // Still "Books", because it is served from the cache and not from the changed row.
        var cached = await Call(service => service.FindAsync(ApplicationId, Type, tree.Books.Id));
        // A write through the service, here an unrelated add, drops the cached data, so the next
        // read sees the rename.
        await AddAsync("Tablets", "tablets");
        var afterWrite = await Call(service => service.FindAsync(ApplicationId, Type, tree.Books.Id));

        Assert.Equal("Books", cached.Name);
        Assert.Equal("Renamed behind the cache", afterWrite.Name);
    }
}
