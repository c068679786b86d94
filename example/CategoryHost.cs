using Hangfire;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using GALREVAN.BaseCategory.Business;
using GALREVAN.BaseService.DB;
using GALREVAN.Framework.Cache;
using SqlServerStandIn;

namespace GALREVAN.Example;

/// <summary>
/// The host's part: the category module with its DbContext (on the SQL Server stand-in, a new file
/// in the temp folder), one memory cache for the process and Hangfire with a server. Each call
/// runs in a DI scope of its own, as a web request would.
/// </summary>
public sealed class CategoryHost : IAsyncDisposable
{
    private readonly IHost _host;
    private readonly string _databasePath;

    private CategoryHost(IHost host, string databasePath)
    {
        _host = host;
        _databasePath = databasePath;
    }

    public IServiceProvider Services => _host.Services;

    /// <summary>
    /// Builds and starts the host; configureServices may add to it, such as the caller's hooks.
    /// </summary>
    public static async Task<CategoryHost> StartAsync(Action<IServiceCollection> configureServices = null)
    {
        var databasePath = Path.Combine(Path.GetTempPath(), $"categories-{Guid.NewGuid():N}.db");
        var builder = Host.CreateApplicationBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.Services.AddDbContext<BaseServiceDbContext>(options => options.UseSqlServerStandIn(databasePath));
        builder.Services.AddMemoryCache();
        builder.Services.AddSingleton<ICacheService, MemoryCacheService>();
        builder.Services.RegisterBaseCategoryComponents(builder.Configuration);
        builder.Services.AddHangfire(configuration => configuration.UseInMemoryStorage());
        builder.Services.AddHangfireServer();
        configureServices?.Invoke(builder.Services);

        var categoryHost = new CategoryHost(builder.Build(), databasePath);
        using (var scope = categoryHost.Services.CreateScope())
        {
            var dbContext = scope.ServiceProvider.GetRequiredService<BaseServiceDbContext>();
            await dbContext.Database.EnsureCreatedAsync();
            var script = await File.ReadAllTextAsync(Path.Combine(AppContext.BaseDirectory, "BaseService", "DB", "CategoriesReorder.sql"));
            await dbContext.Database.ExecuteSqlRawAsync(script);
        }

        await categoryHost._host.StartAsync();
        return categoryHost;
    }

    public async Task<TResult> CallAsync<TService, TResult>(Func<TService, Task<TResult>> call)
    {
        using var scope = Services.CreateScope();
        return await call(scope.ServiceProvider.GetRequiredService<TService>());
    }

    /// <summary>
    /// Waits, 30 seconds at the most, until Hangfire has no job queued or running.
    /// </summary>
    public async Task WaitForJobsAsync()
    {
        var monitoring = Services.GetRequiredService<JobStorage>().GetMonitoringApi();
        var deadline = DateTime.UtcNow.AddSeconds(30);
        // Two idle looks in a row, as a job leaves the queue a moment before it is processing.
        var idle = 0;
        while (idle < 2)
        {
            if (DateTime.UtcNow > deadline)
                throw new TimeoutException("Hangfire still has jobs queued or running.");
            await Task.Delay(50);
            var statistics = monitoring.GetStatistics();
            idle = statistics.Enqueued == 0 && statistics.Processing == 0 ? idle + 1 : 0;
        }
    }

    public async ValueTask DisposeAsync()
    {
        await _host.StopAsync();
        _host.Dispose();
        SqliteConnection.ClearAllPools();
        File.Delete(_databasePath);
    }
}
