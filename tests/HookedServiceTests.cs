/*
 * Registers RecordingHook instances as all four interceptor kinds and checks, through their shared
 * log, that the service runs them around saves and deletes in ascending Order. Both tests read the
 * log after making service calls through the host.
 */
using Microsoft.Extensions.DependencyInjection;
using GALREVAN.BaseCategories.Models;
using GALREVAN.BaseCategory.Business;
using GALREVAN.BaseCategory.Business.Interceptors;
using GALREVAN.BaseService.Entities;
using Xunit;

namespace GALREVAN.BackEnd.Tests;

public class HookedServiceTests : CategoryTestBase
{
    /// <summary>
    /// Field initializers run in the constructor, before xUnit calls InitializeAsync, so the list
    /// already exists when ConfigureServices hands it to the hooks.
    /// </summary>
    private readonly List<string> _log = new List<string>();

    protected override void ConfigureServices(IServiceCollection services)
    {
        // Registered out of order: the service sorts them by Order.
        services.AddSingleton<IBaseCategoryBeforeSaveInterceptor>(new RecordingHook("before-save 2", 2, _log));
        services.AddSingleton<IBaseCategoryBeforeSaveInterceptor>(new RecordingHook("before-save 1", 1, _log));
        services.AddSingleton<IBaseCategoryAfterSavedInterceptor>(new RecordingHook("after-saved 2", 2, _log));
        services.AddSingleton<IBaseCategoryAfterSavedInterceptor>(new RecordingHook("after-saved 1", 1, _log));
        services.AddSingleton<IBaseCategoryBeforeDeletedInterceptor>(new RecordingHook("before-delete", 1, _log));
        services.AddSingleton<IBaseCategoryAfterDeletedInterceptor>(new RecordingHook("after-delete", 1, _log));
    }

    [Fact]
    public async Task RegisterBaseCategoryComponents_ResolvesTheServiceAndRepositoryWithTheirHooks()
    {
        // Resolved straight from a scope rather than through Call, so the registrations themselves
        // are checked.
        using var scope = Host.Services.CreateScope();
        var service = scope.ServiceProvider.GetRequiredService<IBaseCategoryService>();
        var repository = scope.ServiceProvider.GetRequiredService<IBaseCategoryRepository>();

        await service.AddAsync(ApplicationId, Type, new[]
        {
            new BaseCategoryEntity { Name = "Tools", Code = "tools", IsActive = true },
            new BaseCategoryEntity { Name = "Plants", Code = "plants", IsActive = true }
        }, ActorId);

        Assert.IsType<BaseCategoryService>(service);
        // A second resolve in the same scope yields the same repository instance.
        Assert.Same(repository, scope.ServiceProvider.GetRequiredService<IBaseCategoryRepository>());
        Assert.Equal(new[] { "plants", "tools" }, (await repository.ListAllAsync(ApplicationId, Type)).Select(x => x.Code).Order());
        // Two rows added, each passing through both after-saved hooks, give four entries.
        Assert.Equal(4, _log.Count(x => x.StartsWith("after-saved")));
    }

    [Fact]
    public async Task Hooks_RunInAscendingOrderAndBeforeSaveSkipsAnEmptyId()
    {
        // The new entity has an empty Id, so only the after-saved pair runs, with no old category.
        var books = await AddAsync("Books", "books");
        await Call(service => service.UpdateAsync(ApplicationId, Type, books.Id,
            new BaseCategoryEntity { Name = "Novels", Code = "books", IsActive = true }, ActorId));
        // The unknown id is not empty, so before-save does run for this new category, again with
        // no old one.
        await Call(service => service.PatchUpdateAsync(ApplicationId, Type,
            new BaseCategoryPatchUpdateRequest { Id = Guid.NewGuid(), Code = "comics", Name = "Comics" }, ActorId));
        await Call(service => service.DeleteAsync(ApplicationId, Type, books.Id, ActorId));

        // Each pair logs 1 before 2 even though 2 was registered first; the update logs the stored
        // name Books as old, while the code stays books.
        Assert.Equal(new[]
        {
            "after-saved 1 books old:", "after-saved 2 books old:",
            "before-save 1 books old:Books", "before-save 2 books old:Books",
            "after-saved 1 books old:Books", "after-saved 2 books old:Books",
            "before-save 1 comics old:", "before-save 2 comics old:",
            "after-saved 1 comics old:", "after-saved 2 comics old:",
            "before-delete books", "after-delete books"
        }, _log);
    }
}
