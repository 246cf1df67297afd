// Stand-in for Volo.Abp.Ddd.Domain (not served): the repository interfaces and their async / explicit-loading extensions.
using System.Linq.Expressions;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Linq;

namespace Volo.Abp.Domain.Repositories;

public interface IRepository { }

public interface IReadOnlyBasicRepository<TEntity> : IRepository where TEntity : class, IEntity
{
    /// <summary>
    /// ABP's interface also declares GetPagedListAsync, which is not declared here.
    /// </summary>
    Task<List<TEntity>> GetListAsync(bool includeDetails = false, CancellationToken cancellationToken = default);
    Task<long> GetCountAsync(CancellationToken cancellationToken = default);
}

public interface IReadOnlyBasicRepository<TEntity, TKey> : IReadOnlyBasicRepository<TEntity> where TEntity : class, IEntity<TKey>
{
    Task<TEntity> GetAsync(TKey id, bool includeDetails = true, CancellationToken cancellationToken = default);
    Task<TEntity?> FindAsync(TKey id, bool includeDetails = true, CancellationToken cancellationToken = default);
}

public interface IReadOnlyRepository<TEntity> : IReadOnlyBasicRepository<TEntity> where TEntity : class, IEntity
{
    IAsyncQueryableExecuter AsyncExecuter { get; }
    Task<IQueryable<TEntity>> WithDetailsAsync();
    Task<IQueryable<TEntity>> WithDetailsAsync(params Expression<Func<TEntity, object>>[] propertySelectors);
    Task<IQueryable<TEntity>> GetQueryableAsync();
    Task<List<TEntity>> GetListAsync(Expression<Func<TEntity, bool>> predicate, bool includeDetails = false, CancellationToken cancellationToken = default);
}

public interface IReadOnlyRepository<TEntity, TKey> : IReadOnlyRepository<TEntity>, IReadOnlyBasicRepository<TEntity, TKey> where TEntity : class, IEntity<TKey> { }

public interface IBasicRepository<TEntity> : IReadOnlyBasicRepository<TEntity> where TEntity : class, IEntity
{
    Task<TEntity> InsertAsync(TEntity entity, bool autoSave = false, CancellationToken cancellationToken = default);
    Task InsertManyAsync(IEnumerable<TEntity> entities, bool autoSave = false, CancellationToken cancellationToken = default);
    Task<TEntity> UpdateAsync(TEntity entity, bool autoSave = false, CancellationToken cancellationToken = default);
    Task UpdateManyAsync(IEnumerable<TEntity> entities, bool autoSave = false, CancellationToken cancellationToken = default);
    /// <summary>
    /// ABP's interface also declares DeleteManyAsync, which this stub lacks.
    /// </summary>
    Task DeleteAsync(TEntity entity, bool autoSave = false, CancellationToken cancellationToken = default);
}

public interface IBasicRepository<TEntity, TKey> : IBasicRepository<TEntity>, IReadOnlyBasicRepository<TEntity, TKey> where TEntity : class, IEntity<TKey>
{
    Task DeleteAsync(TKey id, bool autoSave = false, CancellationToken cancellationToken = default);
}

public interface IRepository<TEntity> : IReadOnlyRepository<TEntity>, IBasicRepository<TEntity> where TEntity : class, IEntity
{
    Task<TEntity?> FindAsync(Expression<Func<TEntity, bool>> predicate, bool includeDetails = true, CancellationToken cancellationToken = default);
    Task<TEntity> GetAsync(Expression<Func<TEntity, bool>> predicate, bool includeDetails = true, CancellationToken cancellationToken = default);
    /// <summary>
    /// ABP's interface also declares DeleteDirectAsync, which is not declared here.
    /// </summary>
    Task DeleteAsync(Expression<Func<TEntity, bool>> predicate, bool autoSave = false, CancellationToken cancellationToken = default);
}

public interface IRepository<TEntity, TKey> : IRepository<TEntity>, IReadOnlyRepository<TEntity, TKey>, IBasicRepository<TEntity, TKey> where TEntity : class, IEntity<TKey> { }

public interface ISupportsExplicitLoading<TEntity> where TEntity : class, IEntity
{
    Task EnsureCollectionLoadedAsync<TProperty>(TEntity entity, Expression<Func<TEntity, IEnumerable<TProperty>>> propertyExpression, CancellationToken cancellationToken) where TProperty : class;
    Task EnsurePropertyLoadedAsync<TProperty>(TEntity entity, Expression<Func<TEntity, TProperty?>> propertyExpression, CancellationToken cancellationToken) where TProperty : class;
}

public static class RepositoryExtensions
{
    public static async Task EnsureCollectionLoadedAsync<TEntity, TKey, TProperty>(this IBasicRepository<TEntity, TKey> repository, TEntity entity,
        Expression<Func<TEntity, IEnumerable<TProperty>>> propertyExpression, CancellationToken cancellationToken = default)
        where TEntity : class, IEntity<TKey> where TProperty : class
    {
        if (repository is ISupportsExplicitLoading<TEntity> loader)
        {
            await loader.EnsureCollectionLoadedAsync(entity, propertyExpression, cancellationToken);
        }
    }

    public static async Task EnsurePropertyLoadedAsync<TEntity, TKey, TProperty>(this IBasicRepository<TEntity, TKey> repository, TEntity entity,
        Expression<Func<TEntity, TProperty?>> propertyExpression, CancellationToken cancellationToken = default)
        where TEntity : class, IEntity<TKey> where TProperty : class
    {
        if (repository is ISupportsExplicitLoading<TEntity> loader)
        {
            await loader.EnsurePropertyLoadedAsync(entity, propertyExpression, cancellationToken);
        }
    }
}

public static class RepositoryAsyncExtensions
{
    private static async Task<TResult> Run<T, TResult>(IReadOnlyRepository<T> repository, Func<IAsyncQueryableExecuter, IQueryable<T>, Task<TResult>> run) where T : class, IEntity
        => await run(repository.AsyncExecuter, await repository.GetQueryableAsync());

    public static Task<bool> AnyAsync<T>(this IReadOnlyRepository<T> r, Expression<Func<T, bool>> p, CancellationToken ct = default) where T : class, IEntity => Run(r, (e, q) => e.AnyAsync(q, p, ct));
    public static Task<int> CountAsync<T>(this IReadOnlyRepository<T> r, Expression<Func<T, bool>> p, CancellationToken ct = default) where T : class, IEntity => Run(r, (e, q) => e.CountAsync(q, p, ct));
    public static Task<long> LongCountAsync<T>(this IReadOnlyRepository<T> r, CancellationToken ct = default) where T : class, IEntity => Run(r, (e, q) => e.LongCountAsync(q, ct));
    public static Task<T> FirstAsync<T>(this IReadOnlyRepository<T> r, Expression<Func<T, bool>> p, CancellationToken ct = default) where T : class, IEntity => Run(r, (e, q) => e.FirstAsync(q, p, ct));
    public static Task<T?> FirstOrDefaultAsync<T>(this IReadOnlyRepository<T> r, Expression<Func<T, bool>> p, CancellationToken ct = default) where T : class, IEntity => Run(r, (e, q) => e.FirstOrDefaultAsync(q, p, ct));
}
