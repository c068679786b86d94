/*
 * Shared fixture: xUnit calls InitializeAsync before each test to start a CategoryHost, with any
 * services a subclass adds, and calls DisposeAsync after the test. Helpers pass calls to the
 * service or the repository and seed a small numbered tree.
 */
using Microsoft.Extensions.DependencyInjection;
using GALREVAN.BaseCategory.Business;
using GALREVAN.BaseService.Entities;
using GALREVAN.Example;
using Xunit;

// Every host sets Hangfire's global storage, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GALREVAN.BackEnd.Tests;

/// <summary>
/// Each test gets the example's host (a new database) and its own application id.
/// </summary>
public abstract class CategoryTestBase : IAsyncLifetime
{
    protected const string Type = "product";
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets fresh ids.
    /// </summary>
    protected readonly Guid ApplicationId = Guid.NewGuid();
    protected readonly Guid ActorId = Guid.NewGuid();
    protected CategoryHost Host;

    public async Task InitializeAsync()
    {
        // The virtual ConfigureServices is handed over so a subclass can register extra services
        // before the host starts.
        Host = await CategoryHost.StartAsync(ConfigureServices);
    }

    public async Task DisposeAsync()
    {
        await Host.DisposeAsync();
    }

    protected virtual void ConfigureServices(IServiceCollection services)
    {
    }

    protected Task<T> Call<T>(Func<IBaseCategoryService, Task<T>> call)
    {
        return Host.CallAsync(call);
    }

    protected Task<T> CallRepository<T>(Func<IBaseCategoryRepository, Task<T>> call)
    {
        return Host.CallAsync(call);
    }

    /// <summary>
    /// A null or empty code is left for the service to make from the name, and the parent's Id
    /// becomes ParentId.
    /// </summary>
    protected Task<BaseCategoryEntity> AddAsync(string name, string code, BaseCategoryEntity parent = null, int? order = null)
    {
        return Call(service => service.AddAsync(ApplicationId, Type,
            new BaseCategoryEntity { Name = name, Code = code, ParentId = parent?.Id, Order = order, IsActive = true }, ActorId));
    }

    /// <summary>
    /// Electronics (Phones (Smart Phones)) and Books, numbered.
    /// </summary>
    protected async Task<Tree> AddTreeAsync()
    {
        var electronics = await AddAsync("Electronics", "electronics", order: 1);
        var books = await AddAsync("Books", "books", order: 2);
        var phones = await AddAsync("Phones", "phones", electronics);
        var smartPhones = await AddAsync("Smart Phones", "smart-phones", phones);
        // Waits until the nested-set numbers are set: orders 1 and 2 place Electronics before
        // Books, giving electronics 1[1,6], phones 2[2,5], smart-phones 3[3,4] and books 1[7,8].
        await Host.WaitForJobsAsync();
        return new Tree(electronics, phones, smartPhones, books);
    }

    protected static string Describe(IEnumerable<BaseCategoryEntity> categories)
    {
        // Renders each row as code:level[left,right], joined by spaces.
        return string.Join(" ", categories.Select(x => $"{x.Code}:{x.c_level}[{x.c_left},{x.c_right}]"));
    }

    protected record Tree(BaseCategoryEntity Electronics, BaseCategoryEntity Phones, BaseCategoryEntity SmartPhones, BaseCategoryEntity Books);
}
