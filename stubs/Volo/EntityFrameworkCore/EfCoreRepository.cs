// Stand-in for Volo.Abp.EntityFrameworkCore (not served): EfCoreRepository (the repository interfaces over a DbContext) and the default repositories.
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;
using Volo.Abp.EntityFrameworkCore;
using Volo.Abp.Guids;
using Volo.Abp.Linq;

namespace Volo.Abp.Domain.Repositories.EntityFrameworkCore;

public class EfCoreRepository<TDbContext, TEntity> : IRepository<TEntity>, ISupportsExplicitLoading<TEntity>
    where TDbContext : IEfCoreDbContext where TEntity : class, IEntity
{
    private readonly IDbContextProvider<TDbContext> _dbContextProvider;

    public IAbpLazyServiceProvider LazyServiceProvider { get; set; } = default!;
    public IAsyncQueryableExecuter AsyncExecuter => LazyServiceProvider.LazyGetRequiredService<IAsyncQueryableExecuter>();
    protected IGuidGenerator GuidGenerator => LazyServiceProvider.LazyGetRequiredService<IGuidGenerator>();

    public EfCoreRepository(IDbContextProvider<TDbContext> dbContextProvider)
    {
        _dbContextProvider = dbContextProvider;
        // LazyServiceProvider is set only when the DbContext provider exposes its service
        // provider. Otherwise it stays unset, and GuidGenerator and AsyncExecuter cannot resolve.
        // ABP fills this property by property injection.
        if (dbContextProvider is IServiceProviderAccessor accessor)
        {
            LazyServiceProvider = accessor.ServiceProvider.GetRequiredService<IAbpLazyServiceProvider>();
        }
    }

    protected virtual Task<TDbContext> GetDbContextAsync() => _dbContextProvider.GetDbContextAsync();

    protected async Task<DbSet<TEntity>> GetDbSetAsync() => (await GetDbContextAsync()).Set<TEntity>();

    public virtual async Task<IQueryable<TEntity>> GetQueryableAsync() => (await GetDbSetAsync()).AsQueryable();

    /// <summary>
    /// This returns the plain query. ABP's WithDetailsAsync applies the DefaultWithDetailsFunc
    /// configured for the entity in AbpEntityOptions, when one is set.
    /// </summary>
    public virtual Task<IQueryable<TEntity>> WithDetailsAsync() => GetQueryableAsync();

    public virtual async Task<IQueryable<TEntity>> WithDetailsAsync(params Expression<Func<TEntity, object>>[] propertySelectors)
    {
        var query = await GetQueryableAsync();
        foreach (var selector in propertySelectors ?? [])
        {
            query = query.Include(selector);
        }
        return query;
    }

    protected virtual async Task SaveChangesAsync(bool autoSave, CancellationToken cancellationToken)
    {
        if (autoSave) await (await GetDbContextAsync()).SaveChangesAsync(cancellationToken);
    }

    public virtual async Task<List<TEntity>> GetListAsync(bool includeDetails = false, CancellationToken cancellationToken = default)
        => await (includeDetails ? await WithDetailsAsync() : await GetQueryableAsync()).ToListAsync(cancellationToken);

    public virtual async Task<List<TEntity>> GetListAsync(Expression<Func<TEntity, bool>> predicate, bool includeDetails = false, CancellationToken cancellationToken = default)
        => await (includeDetails ? await WithDetailsAsync() : await GetQueryableAsync()).Where(predicate).ToListAsync(cancellationToken);

    public virtual async Task<long> GetCountAsync(CancellationToken cancellationToken = default)
        => await (await GetQueryableAsync()).LongCountAsync(cancellationToken);

    public virtual async Task<TEntity?> FindAsync(Expression<Func<TEntity, bool>> predicate, bool includeDetails = true, CancellationToken cancellationToken = default)
        => await (includeDetails ? await WithDetailsAsync() : await GetQueryableAsync()).Where(predicate).SingleOrDefaultAsync(cancellationToken);

    public virtual async Task<TEntity> GetAsync(Expression<Func<TEntity, bool>> predicate, bool includeDetails = true, CancellationToken cancellationToken = default)
        => await FindAsync(predicate, includeDetails, cancellationToken) ?? throw new EntityNotFoundException(typeof(TEntity));

    public virtual async Task<TEntity> InsertAsync(TEntity entity, bool autoSave = false, CancellationToken cancellationToken = default)
    {
        if (entity is IEntity<Guid> guidEntity) EntityHelper.TrySetId(guidEntity, () => GuidGenerator.Create(), true);
        var saved = (await (await GetDbSetAsync()).AddAsync(entity, cancellationToken)).Entity;
        await SaveChangesAsync(autoSave, cancellationToken);
        return saved;
    }

    public virtual async Task InsertManyAsync(IEnumerable<TEntity> entities, bool autoSave = false, CancellationToken cancellationToken = default)
    {
        var list = entities.ToList();
        foreach (var guidEntity in list.OfType<IEntity<Guid>>()) EntityHelper.TrySetId(guidEntity, () => GuidGenerator.Create(), true);
        await (await GetDbSetAsync()).AddRangeAsync(list, cancellationToken);
        await SaveChangesAsync(autoSave, cancellationToken);
    }

    public virtual async Task<TEntity> UpdateAsync(TEntity entity, bool autoSave = false, CancellationToken cancellationToken = default)
    {
        var dbSet = await GetDbSetAsync();
        if (dbSet.Local.All(e => e != entity))
        {
            dbSet.Attach(entity);
            dbSet.Update(entity);
        }
        await SaveChangesAsync(autoSave, cancellationToken);
        return entity;
    }

    public virtual async Task UpdateManyAsync(IEnumerable<TEntity> entities, bool autoSave = false, CancellationToken cancellationToken = default)
    {
        foreach (var entity in entities) await UpdateAsync(entity, false, cancellationToken);
        await SaveChangesAsync(autoSave, cancellationToken);
    }

    public virtual async Task DeleteAsync(TEntity entity, bool autoSave = false, CancellationToken cancellationToken = default)
    {
        (await GetDbSetAsync()).Remove(entity);
        await SaveChangesAsync(autoSave, cancellationToken);
    }

    public virtual async Task DeleteAsync(Expression<Func<TEntity, bool>> predicate, bool autoSave = false, CancellationToken cancellationToken = default)
    {
        var dbSet = await GetDbSetAsync();
        dbSet.RemoveRange(await dbSet.Where(predicate).ToListAsync(cancellationToken));
        await SaveChangesAsync(autoSave, cancellationToken);
    }

    public virtual async Task EnsureCollectionLoadedAsync<TProperty>(TEntity entity, Expression<Func<TEntity, IEnumerable<TProperty>>> propertyExpression, CancellationToken cancellationToken)
        where TProperty : class
    {
        var collection = (await GetDbContextAsync()).Entry(entity).Collection(propertyExpression);
        if (!collection.IsLoaded) await collection.LoadAsync(cancellationToken);
    }

    public virtual async Task EnsurePropertyLoadedAsync<TProperty>(TEntity entity, Expression<Func<TEntity, TProperty?>> propertyExpression, CancellationToken cancellationToken)
        where TProperty : class
    {
        var reference = (await GetDbContextAsync()).Entry(entity).Reference(propertyExpression);
        if (!reference.IsLoaded) await reference.LoadAsync(cancellationToken);
    }
}

public class EfCoreRepository<TDbContext, TEntity, TKey>(IDbContextProvider<TDbContext> dbContextProvider)
    : EfCoreRepository<TDbContext, TEntity>(dbContextProvider), IRepository<TEntity, TKey>
    where TDbContext : IEfCoreDbContext where TEntity : class, IEntity<TKey>
{
    public virtual async Task<TEntity> GetAsync(TKey id, bool includeDetails = true, CancellationToken cancellationToken = default)
        => await FindAsync(id, includeDetails, cancellationToken) ?? throw new EntityNotFoundException(typeof(TEntity), id);

    public virtual async Task<TEntity?> FindAsync(TKey id, bool includeDetails = true, CancellationToken cancellationToken = default)
        => includeDetails
            ? await (await WithDetailsAsync()).FirstOrDefaultAsync(EntityHelper.CreateEqualityExpressionForId<TEntity, TKey>(id), cancellationToken)
            : await (await GetDbSetAsync()).FindAsync([id], cancellationToken);

    public virtual async Task DeleteAsync(TKey id, bool autoSave = false, CancellationToken cancellationToken = default)
    {
        var entity = await FindAsync(id, cancellationToken: cancellationToken);
        if (entity != null) await DeleteAsync(entity, autoSave, cancellationToken);
    }
}

/// <summary>Finds the registered DbContext whose model holds the entity.</summary>
public class DefaultDbContextProvider<TEntity>(IServiceProvider serviceProvider) : IDbContextProvider<IEfCoreDbContext>, IServiceProviderAccessor
{
    private static Type? _dbContextType;

    public IServiceProvider ServiceProvider => serviceProvider;

    /// <summary>
    /// ABP binds each default repository to the DbContext type it was registered with. Here the
    /// DbContext is looked up per entity type in registration order, and the first one whose model
    /// holds the entity is cached in the static field for the process. If no model holds the
    /// entity, the first registered DbContext is returned and nothing is cached.
    /// </summary>
    public async Task<IEfCoreDbContext> GetDbContextAsync()
    {
        if (_dbContextType != null) return await GetAsync(_dbContextType);
        IEfCoreDbContext? first = null;
        foreach (var type in serviceProvider.GetRequiredService<AbpDefaultRepositoryDbContexts>().DbContextTypes)
        {
            var dbContext = await GetAsync(type);
            first ??= dbContext;
            if (dbContext.Model.FindEntityType(typeof(TEntity)) == null) continue;
            _dbContextType = type;
            return dbContext;
        }
        return first ?? throw new AbpException($"No DbContext with default repositories holds {typeof(TEntity).FullName}.");
    }

    private async Task<IEfCoreDbContext> GetAsync(Type dbContextType)
    {
        var providerType = typeof(IDbContextProvider<>).MakeGenericType(dbContextType);
        var task = (Task)providerType.GetMethod(nameof(GetDbContextAsync))!.Invoke(serviceProvider.GetRequiredService(providerType), null)!;
        await task;
        return (IEfCoreDbContext)task.GetType().GetProperty("Result")!.GetValue(task)!;
    }
}

public class EfCoreDefaultRepository<TEntity>(IServiceProvider serviceProvider)
    : EfCoreRepository<IEfCoreDbContext, TEntity>(new DefaultDbContextProvider<TEntity>(serviceProvider)) where TEntity : class, IEntity;

public class EfCoreDefaultRepository<TEntity, TKey>(IServiceProvider serviceProvider)
    : EfCoreRepository<IEfCoreDbContext, TEntity, TKey>(new DefaultDbContextProvider<TEntity>(serviceProvider)) where TEntity : class, IEntity<TKey>;
