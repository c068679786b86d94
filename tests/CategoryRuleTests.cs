/*
 * Pins down the rules that the service's operations rest on: codes made from names and kept
 * unique, patches that touch only the fields they carry, soft deletion, sorting, paging and
 * metadata filters, Hangfire refusing a duplicate path job, and the separation of applications and
 * types. Each test seeds through CategoryTestBase and waits on Host.WaitForJobsAsync wherever a
 * job sets what it reads.
 */
using Hangfire;
using Hangfire.Common;
using Hangfire.States;
using Microsoft.Extensions.DependencyInjection;
using GALREVAN.BaseCategories.Models;
using GALREVAN.BaseCategory.Business;
using GALREVAN.BaseService.DB;
using GALREVAN.BaseService.Entities;
using GALREVAN.Metadata.Models.Query;
using Xunit;

namespace GALREVAN.BackEnd.Tests;

/// <summary>
/// The rules and branches that the jobs rest on.
/// </summary>
public class CategoryRuleTests : CategoryTestBase
{
    [Fact]
    public async Task AddAsync_MakesABlankCodeFromTheNameAndRefusesItOnceTaken()
    {
        // An empty code is made from the name: diacritics and "Đ" fold to plain letters, and "&"
        // with its spaces folds to one hyphen, giving "dien-thoai-may-tinh".
        var first = await AddAsync("Điện thoại & Máy tính", "");
        // A null code and a different name that fold to the same code are refused with CodeExists.
        var again = await Assert.ThrowsAsync<ArgumentException>(() => AddAsync("Dien Thoai - May Tinh", null));
        // An explicit code that differs only in case also clashes.
        var otherCase = await Assert.ThrowsAsync<ArgumentException>(() => AddAsync("Phones", "DIEN-THOAI-MAY-TINH"));

        Assert.Equal("dien-thoai-may-tinh", first.Code);
        Assert.Equal(("CodeExists", "CodeExists"), (again.Message, otherCase.Message));
        // Neither refused add stored a row.
        Assert.Single(await Call(service => service.ListAllAsync(ApplicationId, Type)));
    }

    [Fact]
    public async Task PatchUpdateAsync_KeepsTheFieldsItDoesNotCarryAndMovesToTheRootOnEmptyParent()
    {
        var tree = await AddTreeAsync();

        // The request carries only DisplayName and ParentId; Guid.Empty as the parent means moving
        // to the root.
        await Call(service => service.PatchUpdateAsync(ApplicationId, Type,
            new BaseCategoryPatchUpdateRequest { Id = tree.SmartPhones.Id, DisplayName = "Smart", ParentId = Guid.Empty }, ActorId));
        await Host.WaitForJobsAsync();

        var smartPhones = await Call(service => service.FindAsync(ApplicationId, Type, tree.SmartPhones.Id));
        // Code, Name and IsActive keep their stored values even though the request left them null.
        Assert.Equal(("smart-phones", "Smart Phones", "Smart", true), (smartPhones.Code, smartPhones.Name, smartPhones.DisplayName, smartPhones.IsActive));
        // The level drops from 3 to 1 once the jobs have run.
        Assert.Equal((null, 1), (smartPhones.ParentId, smartPhones.c_level));
    }

    /// <summary>
    /// Soft delete: every service lookup and count ignores the row while the database keeps it.
    /// </summary>
    [Fact]
    public async Task DeleteAsync_HidesTheCategoryFromEveryLookupAndKeepsItsRow()
    {
        var tree = await AddTreeAsync();

        await Call(service => service.DeleteAsync(ApplicationId, Type, tree.Books.Id, ActorId));

        Assert.Null(await Call(service => service.FindAsync(ApplicationId, Type, tree.Books.Id)));
        Assert.Null(await Call(service => service.FindByAliasAsync(ApplicationId, Type, "books")));
        Assert.Null(await Call(service => service.FindByNameAsync(ApplicationId, Type, "Book")));
        // For a deleted id, GetDescendants returns null rather than an empty list.
        Assert.Null(await Call(service => service.GetDescendants(ApplicationId, Type, tree.Books.Id)));
        // TotalRecords and the list that includes inactive rows both count the three remaining
        // rows.
        Assert.Equal(3, (await Call(service => service.GetAllAsync(ApplicationId, Type, new BaseCategoryQueryModel()))).TotalRecords);
        Assert.Equal(3, (await Call(service => service.ListAllAsync(ApplicationId, Type, true))).Count());
        using var scope = Host.Services.CreateScope();
        // Read through the DbContext directly, the row is still there with IsDeleted set.
        Assert.True(scope.ServiceProvider.GetRequiredService<BaseServiceDbContext>().Categories.Single(x => x.Id == tree.Books.Id).IsDeleted);
    }

    [Fact]
    public async Task GetAllAsync_SortsByTreeOrSortPagesAndFiltersMetadata()
    {
        var tree = await AddTreeAsync();
        // Metadata is stored as key-value pairs: Phones and Smart Phones are black, Books is
        // white, and only Smart Phones has a size.
        await Call(service => service.PatchUpdateAsync(ApplicationId, Type, new[]
        {
            new BaseCategoryPatchUpdateRequest { Id = tree.Phones.Id, MetadataContentObjs = new Dictionary<string, string> { { "color", "black" } } },
            new BaseCategoryPatchUpdateRequest
            {
                Id = tree.SmartPhones.Id, MetadataContentObjs = new Dictionary<string, string> { { "color", "black" }, { "size", "small" } }
            },
            new BaseCategoryPatchUpdateRequest { Id = tree.Books.Id, MetadataContentObjs = new Dictionary<string, string> { { "color", "white" } } }
        }, ActorId));
        var defaults = new BaseCategoryQueryModel();

        var treeOrder = await Call(service => service.GetAllAsync(ApplicationId, Type, defaults));
        // "-Name" sorts by name descending (Smart Phones, Phones, Electronics, Books), and page 2
        // of size 2 holds the last two.
        var sorted = await Call(service => service.GetAllAsync(ApplicationId, Type,
            new BaseCategoryQueryModel { Sort = "-Name", CurrentPage = 2, PageSize = 2 }));
        var black = await Call(service => service.GetAllAsync(ApplicationId, Type, new BaseCategoryQueryModel
        {
            MetaDataQueries = new List<MetadataQueryItem> { new MetadataQueryItem { Field = "color", Value = "black" } }
        }));
        var blackAndSmall = await Call(service => service.GetAllAsync(ApplicationId, Type, new BaseCategoryQueryModel
        {
            MetaDataQueries = new List<MetadataQueryItem>
            {
                new MetadataQueryItem { Field = "color", Value = "black" }, new MetadataQueryItem { Field = "size", Value = "small" }
            }
        }));

        // An empty query model defaults to page 1 of size 20, and without Sort the rows come in
        // tree order.
        Assert.Equal((1, 20, 4), (defaults.CurrentPage, defaults.PageSize, treeOrder.TotalRecords));
        Assert.Equal(new[] { "electronics", "phones", "smart-phones", "books" }, treeOrder.Content.Select(x => x.Code));
        Assert.Equal(new[] { "electronics", "books" }, sorted.Content.Select(x => x.Code));
        // TotalRecords counts all matches, not just the page.
        Assert.Equal(4, sorted.TotalRecords);
        Assert.Equal(new[] { "phones", "smart-phones" }, black.Content.Select(x => x.Code));
        // Several metadata queries must all match, so only smart-phones qualifies.
        Assert.Equal(new[] { "smart-phones" }, blackAndSmall.Content.Select(x => x.Code));
    }

    /// <summary>
    /// Checks that a path job identical to one still enqueued is not created, while a finished job
    /// or a job for another category does not block creation.
    /// </summary>
    [Fact]
    public async Task UpdateParentPathJob_IsNotQueuedAgainWhileAnIdenticalOneWaits()
    {
        var tree = await AddTreeAsync();
        var client = Host.Services.GetRequiredService<IBackgroundJobClient>();
        Job PathJob(BaseCategoryEntity category) =>
            Job.FromExpression<IBaseCategoryRepository>(repository => repository.UpdateParentPathJob(ApplicationId, Type, category, ActorId));

        // This job runs and finishes before the waiting jobs are made.
        var ran = client.Enqueue<IBaseCategoryRepository>(repository => repository.UpdateParentPathJob(ApplicationId, Type, tree.Books, ActorId));
        await Host.WaitForJobsAsync();
        // A queue that the server does not read keeps these jobs waiting.
        var waiting = client.Create(PathJob(tree.Books), new EnqueuedState("waiting"));
        // Same method and arguments as the waiting job, so Create returns null and no job is made.
        var identical = client.Create(PathJob(tree.Books), new EnqueuedState("waiting"));
        // A different category argument, so this job is created.
        var otherCategory = client.Create(PathJob(tree.Electronics), new EnqueuedState("waiting"));

        Assert.NotNull(ran);
        Assert.NotNull(waiting);
        Assert.Null(identical);
        Assert.NotNull(otherCategory);
    }

    /// <summary>
    /// Checks that categories of another application or type stay invisible and keep their own
    /// numbering.
    /// </summary>
    [Fact]
    public async Task AnotherApplicationOrType_IsNeverSeenNorRenumbered()
    {
        var tree = await AddTreeAsync();
        var otherApplicationId = Guid.NewGuid();
        var blackPhones = new Dictionary<string, string> { { "color", "black" } };
        // The code "phones" is accepted here even though Phones holds it, because the other
        // application is a separate scope.
        var otherApplication = await Call(service => service.AddAsync(otherApplicationId, Type,
            new BaseCategoryEntity { Name = "Phones", Code = "phones", MetadataContentObjs = blackPhones, IsActive = true }, ActorId));
        // The same holds for type "service" within this application.
        await Call(service => service.AddAsync(ApplicationId, "service",
            new BaseCategoryEntity { Name = "Phones", Code = "phones", MetadataContentObjs = blackPhones, IsActive = true }, ActorId));
        await Call(service => service.PatchUpdateAsync(ApplicationId, Type,
            new BaseCategoryPatchUpdateRequest { Id = tree.Phones.Id, MetadataContentObjs = blackPhones, Name = "Mobiles" }, ActorId));
        await Host.WaitForJobsAsync();

        var black = await Call(service => service.GetAllAsync(ApplicationId, Type, new BaseCategoryQueryModel
        {
            MetaDataQueries = new List<MetadataQueryItem> { new MetadataQueryItem { Field = "color", Value = "black" } }
        }));

        // Both other rows are black too, yet only this application's and type's Phones comes back.
        Assert.Equal(new[] { tree.Phones.Id }, black.Content.Select(x => x.Id));
        Assert.Equal(tree.Phones.Id, (await Call(service => service.FindByAliasAsync(ApplicationId, Type, "phones"))).Id);
        // An id from another application is not found here.
        Assert.Null(await Call(service => service.FindAsync(ApplicationId, Type, otherApplication.Id)));
        Assert.Equal("electronics:1[1,6] phones:2[2,5] smart-phones:3[3,4] books:1[7,8]",
            Describe(await CallRepository(repository => repository.ListAllAsync(ApplicationId, Type))));
        // Each other scope is numbered on its own, with its single row at 1[1,2].
        Assert.Equal("phones:1[1,2]", Describe(await CallRepository(repository => repository.ListAllAsync(otherApplicationId, Type))));
        Assert.Equal("phones:1[1,2]", Describe(await CallRepository(repository => repository.ListAllAsync(ApplicationId, "service"))));
    }
}
