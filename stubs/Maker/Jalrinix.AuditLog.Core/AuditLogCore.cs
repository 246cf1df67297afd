// Stands in for Jalrinix.AuditLog.Core (the maker's business audit log): entries are written to the logger.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Modularity;
using Volo.Abp.Users;

namespace Jalrinix.AuditLog.Core;

public class HdAuditLogCoreModule : AbpModule
{
}

public class AuditLogInfoOptions
{
    /// <summary>The application the entries belong to.</summary>
    public string ApplicationName { get; set; }
}

public static class AuditLogServiceConfigurationContextExtensions
{
    /// <summary>Names the entries after the assembly of <typeparamref name="TModule"/>.</summary>
    public static void PostConfigureAuditLog<TModule>(this ServiceConfigurationContext context)
        where TModule : IAbpModule
    {
        context.Services.Configure<AuditLogInfoOptions>(options => options.ApplicationName = typeof(TModule).Assembly.GetName().Name);
    }
}

public interface IAuditLogInfoManager
{
    Task AddAsync(string title, string businessType, string businessId, string content);
}

public class AuditLogInfoManager(ILogger<AuditLogInfoManager> logger, IOptions<AuditLogInfoOptions> options, ICurrentUser currentUser)
    : IAuditLogInfoManager, ITransientDependency
{
    public Task AddAsync(string title, string businessType, string businessId, string content)
    {
        logger.LogInformation("Audit log of {Application}: {Title} ({BusinessType} {BusinessId}) by {UserName}: {Content}",
            options.Value.ApplicationName, title, businessType, businessId, currentUser.UserName, content);
        return Task.CompletedTask;
    }
}
