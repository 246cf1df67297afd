// Stand-in for Volo.Abp.MultiTenancy(.Abstractions) (not served): IMultiTenant and the current tenant read from the "CurrentTenant" configuration section {Id, Name}, changeable by Change().
using Microsoft.Extensions.Configuration;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.MultiTenancy;

public interface IMultiTenant { Guid? TenantId { get; } }

public interface ICurrentTenant
{
    bool IsAvailable { get; }
    Guid? Id { get; }
    string? Name { get; }
    IDisposable Change(Guid? id, string? name = null);
}

public class CurrentTenant : ICurrentTenant, ISingletonDependency
{
    private readonly IConfiguration configuration;

    public CurrentTenant(IConfiguration configuration)
    {
        this.configuration = configuration;
        Instance = this;
    }

    /// <summary>The application's current tenant, for static helpers (EntityHelper.TrySetTenantId).</summary>
    public static ICurrentTenant? Instance { get; private set; }

    private static readonly AsyncLocal<(Guid? Id, string? Name)?> Changed = new();

    public Guid? Id => Changed.Value.HasValue ? Changed.Value.Value.Id : Guid.TryParse(configuration["CurrentTenant:Id"], out var id) ? id : null;
    public string? Name => Changed.Value.HasValue ? Changed.Value.Value.Name : configuration["CurrentTenant:Name"];
    public bool IsAvailable => Id.HasValue;

    public IDisposable Change(Guid? id, string? name = null)
    {
        var parent = Changed.Value;
        Changed.Value = (id, name);
        return new DisposeAction(() => Changed.Value = parent);
    }
}

public static class CurrentTenantExtensions
{
    public static Guid GetId(this ICurrentTenant currentTenant)
    {
        return currentTenant.Id ?? throw new AbpException("Current Tenant Id is not available!");
    }
}

