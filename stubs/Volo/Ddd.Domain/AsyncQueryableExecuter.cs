// Stand-in for Volo.Abp.Ddd.Domain's Volo.Abp.Linq (not served): IAsyncQueryableExecuter, over EF Core's async operators (plain LINQ for in-memory queryables).
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Linq;

public interface IAsyncQueryableExecuter
{
    Task<bool> AnyAsync<T>(IQueryable<T> q, Expression<Func<T, bool>> p, CancellationToken ct = default);
    Task<int> CountAsync<T>(IQueryable<T> q, CancellationToken ct = default);
    Task<int> CountAsync<T>(IQueryable<T> q, Expression<Func<T, bool>> p, CancellationToken ct = default);
    Task<long> LongCountAsync<T>(IQueryable<T> q, CancellationToken ct = default);
    Task<T> FirstAsync<T>(IQueryable<T> q, Expression<Func<T, bool>> p, CancellationToken ct = default);
    Task<T?> FirstOrDefaultAsync<T>(IQueryable<T> q, CancellationToken ct = default);
    Task<T?> FirstOrDefaultAsync<T>(IQueryable<T> q, Expression<Func<T, bool>> p, CancellationToken ct = default);
    Task<List<T>> ToListAsync<T>(IQueryable<T> q, CancellationToken ct = default);
}

public class AsyncQueryableExecuter : IAsyncQueryableExecuter, ISingletonDependency
{
    /// <summary>
    /// EF Core's async operators are used only when the provider is EF's IAsyncQueryProvider,
    /// otherwise synchronous LINQ runs. ABP instead picks among the registered
    /// IAsyncQueryableProvider services.
    /// </summary>
    private static bool IsEf<T>(IQueryable<T> q) => q.Provider is IAsyncQueryProvider;

    public Task<bool> AnyAsync<T>(IQueryable<T> q, Expression<Func<T, bool>> p, CancellationToken ct = default) => IsEf(q) ? q.AnyAsync(p, ct) : Task.FromResult(q.Any(p));
    public Task<int> CountAsync<T>(IQueryable<T> q, CancellationToken ct = default) => IsEf(q) ? q.CountAsync(ct) : Task.FromResult(q.Count());
    public Task<int> CountAsync<T>(IQueryable<T> q, Expression<Func<T, bool>> p, CancellationToken ct = default) => IsEf(q) ? q.CountAsync(p, ct) : Task.FromResult(q.Count(p));
    public Task<long> LongCountAsync<T>(IQueryable<T> q, CancellationToken ct = default) => IsEf(q) ? q.LongCountAsync(ct) : Task.FromResult(q.LongCount());
    public Task<T> FirstAsync<T>(IQueryable<T> q, Expression<Func<T, bool>> p, CancellationToken ct = default) => IsEf(q) ? q.FirstAsync(p, ct) : Task.FromResult(q.First(p));
    public Task<T?> FirstOrDefaultAsync<T>(IQueryable<T> q, CancellationToken ct = default) => IsEf(q) ? q.FirstOrDefaultAsync(ct) : Task.FromResult(q.FirstOrDefault());
    public Task<T?> FirstOrDefaultAsync<T>(IQueryable<T> q, Expression<Func<T, bool>> p, CancellationToken ct = default) => IsEf(q) ? q.FirstOrDefaultAsync(p, ct) : Task.FromResult(q.FirstOrDefault(p));
    public Task<List<T>> ToListAsync<T>(IQueryable<T> q, CancellationToken ct = default) => IsEf(q) ? q.ToListAsync(ct) : Task.FromResult(q.ToList());
}
