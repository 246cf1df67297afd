// Stand-in for Volo.Abp.Uow (not served): unit of work without interceptors. The ambient unit of work follows the async flow;
// Begin() inside another one joins it unless requiresNew; it saves (and commits, when transactional) the databases it holds.
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Uow;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Interface)]
public class UnitOfWorkAttribute : Attribute
{
    /// <summary>
    /// ABP's attribute also carries IsolationLevel, Timeout and IsDisabled; this stub keeps only
    /// IsTransactional.
    /// </summary>
    public bool? IsTransactional { get; set; }

    public UnitOfWorkAttribute() { }
    public UnitOfWorkAttribute(bool isTransactional) { IsTransactional = isTransactional; }
}

/// <summary>A database (e.g. a DbContext) held by a unit of work.</summary>
public interface IUnitOfWorkDatabase
{
    Task SaveChangesAsync(CancellationToken cancellationToken);
    Task CommitAsync(CancellationToken cancellationToken);
    void Release();
}

public interface IUnitOfWork : IDisposable, IServiceProviderAccessor
{
    bool IsTransactional { get; }
    /// <summary>True when the databases of this unit of work must be new ones (requiresNew inside another unit of work).</summary>
    bool RequiresOwnDatabases { get; }
    IUnitOfWorkDatabase? FindDatabase(string key);
    void AddDatabase(string key, IUnitOfWorkDatabase database);
    Task SaveChangesAsync(CancellationToken cancellationToken = default);
    Task CompleteAsync(CancellationToken cancellationToken = default);
    /// <summary>Runs <paramref name="publish"/> in CompleteAsync, after the changes are saved and before the commit; its changes are saved too.</summary>
    void AddEventToPublish(Func<Task> publish);
}

public interface IUnitOfWorkManager
{
    IUnitOfWork? Current { get; }
    /// <summary>
    /// ABP's Begin also takes an isolation level and a timeout; this stub has neither.
    /// </summary>
    IUnitOfWork Begin(bool requiresNew = false, bool isTransactional = false);
}

public class UnitOfWorkManager(IServiceProvider serviceProvider) : IUnitOfWorkManager, ITransientDependency
{
    internal static readonly AsyncLocal<UnitOfWork?> Ambient = new();

    public IUnitOfWork? Current
    {
        get
        {
            // Only disposed units are skipped here, whereas ABP's manager also skips completed and
            // reserved ones, so here a completed but undisposed unit stays current.
            var uow = Ambient.Value;
            while (uow is { IsDisposed: true }) uow = uow.OuterUnitOfWork;
            return uow;
        }
    }

    public IUnitOfWork Begin(bool requiresNew = false, bool isTransactional = false)
    {
        var outer = (UnitOfWork?)Current;
        if (outer != null && !requiresNew)
        {
            return new ChildUnitOfWork(outer);
        }

        var uow = new UnitOfWork(serviceProvider, outer, isTransactional);
        Ambient.Value = uow;
        return uow;
    }
}

public class UnitOfWork(IServiceProvider serviceProvider, UnitOfWork? outer, bool isTransactional) : IUnitOfWork
{
    private readonly Dictionary<string, IUnitOfWorkDatabase> _databases = new();
    private readonly List<Func<Task>> _eventsToPublish = new();

    internal UnitOfWork? OuterUnitOfWork => outer;
    public IServiceProvider ServiceProvider => serviceProvider;
    public bool IsTransactional => isTransactional;
    public bool IsCompleted { get; private set; }
    public bool IsDisposed { get; private set; }
    public bool RequiresOwnDatabases => outer != null;

    public IUnitOfWorkDatabase? FindDatabase(string key) => _databases.GetValueOrDefault(key);
    public void AddDatabase(string key, IUnitOfWorkDatabase database) => _databases[key] = database;
    public void AddEventToPublish(Func<Task> publish) => _eventsToPublish.Add(publish);

    public async Task SaveChangesAsync(CancellationToken cancellationToken = default)
    {
        foreach (var database in _databases.Values.ToList())
        {
            await database.SaveChangesAsync(cancellationToken);
        }
    }

    public async Task CompleteAsync(CancellationToken cancellationToken = default)
    {
        // A second call returns quietly in this stub, whereas ABP throws an AbpException for a
        // unit of work completed before.
        if (IsCompleted) return;
        await SaveChangesAsync(cancellationToken);
        while (_eventsToPublish.Count > 0)
        {
            var events = _eventsToPublish.ToList();
            _eventsToPublish.Clear();
            foreach (var publish in events) await publish();
            await SaveChangesAsync(cancellationToken);
        }
        foreach (var database in _databases.Values)
        {
            await database.CommitAsync(cancellationToken);
        }
        IsCompleted = true;
    }

    public void Dispose()
    {
        if (IsDisposed) return;
        IsDisposed = true;
        // Unlike ABP, disposing a unit that was never completed raises no Failed or Disposed event
        // here.
        ReleaseDatabases();
        if (UnitOfWorkManager.Ambient.Value == this) UnitOfWorkManager.Ambient.Value = outer;
    }

    private void ReleaseDatabases()
    {
        foreach (var database in _databases.Values) database.Release();
        _databases.Clear();
    }
}

/// <summary>Joins the outer unit of work: completing it does nothing, the outer one saves.</summary>
internal class ChildUnitOfWork(UnitOfWork parent) : IUnitOfWork
{
    public IServiceProvider ServiceProvider => parent.ServiceProvider;
    public bool IsTransactional => parent.IsTransactional;
    public bool RequiresOwnDatabases => parent.RequiresOwnDatabases;
    public IUnitOfWorkDatabase? FindDatabase(string key) => parent.FindDatabase(key);
    public void AddDatabase(string key, IUnitOfWorkDatabase database) => parent.AddDatabase(key, database);
    public void AddEventToPublish(Func<Task> publish) => parent.AddEventToPublish(publish);
    public Task SaveChangesAsync(CancellationToken cancellationToken = default) => parent.SaveChangesAsync(cancellationToken);
    public Task CompleteAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
    public void Dispose() { }
}
