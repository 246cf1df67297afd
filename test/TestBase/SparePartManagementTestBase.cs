using Jalrinix.SparePartManagement.EntityFrameworkCore;
using Microsoft.AspNetCore.Builder;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Uow;
using Xunit;

namespace Jalrinix.SparePartManagement;

/// <summary>
/// Starts the program as the host does, on a database of its own, and drops that database at the end.
/// </summary>
public class SparePartManagementTestFixture : IAsyncLifetime
{
    public WebApplication App { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        var database = "SparePartManagement_test_" + Guid.NewGuid().ToString("N");
        App = await Program.BuildAsync([], new Dictionary<string, string?>
        {
            ["ConnectionStrings:Default"] = $"Host=localhost;Port=5432;Database={database};Username=postgres;Password=postgres"
        });
    }

    public async Task DisposeAsync()
    {
        using (var scope = App.Services.CreateScope())
        {
            await scope.ServiceProvider.GetRequiredService<SparePartManagementDbContext>().Database.EnsureDeletedAsync();
        }

        await App.DisposeAsync();
    }
}

public abstract class SparePartManagementTestBase(SparePartManagementTestFixture fixture) : IClassFixture<SparePartManagementTestFixture>
{
    protected WebApplication App => fixture.App;

    /// <summary>
    /// Runs <paramref name="action"/> in a new scope and unit of work, saved when it ends without an error.
    /// </summary>
    protected async Task<TResult> WithUnitOfWorkAsync<TResult>(Func<IServiceProvider, Task<TResult>> action)
    {
        using var scope = App.Services.CreateScope();
        using var uow = scope.ServiceProvider.GetRequiredService<IUnitOfWorkManager>().Begin(isTransactional: true);
        var result = await action(scope.ServiceProvider);
        await uow.CompleteAsync();
        return result;
    }

    protected Task WithUnitOfWorkAsync(Func<IServiceProvider, Task> action)
    {
        return WithUnitOfWorkAsync(async provider =>
        {
            await action(provider);
            return true;
        });
    }

    /// <summary>
    /// Calls an app service as the host does: resolved in its own scope, in its own unit of work.
    /// </summary>
    protected Task<TResult> CallAsync<TService, TResult>(Func<TService, Task<TResult>> call) where TService : notnull
    {
        return WithUnitOfWorkAsync(provider => call(provider.GetRequiredService<TService>()));
    }

    protected Task CallAsync<TService>(Func<TService, Task> call) where TService : notnull
    {
        return WithUnitOfWorkAsync(provider => call(provider.GetRequiredService<TService>()));
    }
}
