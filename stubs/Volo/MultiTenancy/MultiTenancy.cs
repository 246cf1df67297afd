// Stand-in for Volo.Abp.MultiTenancy(.Abstractions) (not served): IMultiTenant and the current tenant read from the "CurrentTenant" configuration section {Id}.
using Microsoft.Extensions.Configuration;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.MultiTenancy;

public interface IMultiTenant { Guid? TenantId { get; } }

public interface ICurrentTenant
{
    Guid? Id { get; }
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

    public Guid? Id => Guid.TryParse(configuration["CurrentTenant:Id"], out var id) ? id : null;
}

public static class CurrentTenantExtensions
{
    public static Guid GetId(this ICurrentTenant currentTenant)
    {
        return currentTenant.Id ?? throw new AbpException("Current Tenant Id is not available!");
    }
}

