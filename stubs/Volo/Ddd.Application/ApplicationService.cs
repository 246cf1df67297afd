// Stand-in for Volo.Abp.Ddd.Application (not served): ApplicationService and its module.
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Volo.Abp.Authorization;
using Volo.Abp.Data;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain;
using Volo.Abp.Guids;
using Volo.Abp.Linq;
using Volo.Abp.Localization;
using Volo.Abp.Modularity;
using Volo.Abp.MultiTenancy;
using Volo.Abp.ObjectMapping;
using Volo.Abp.Security.Claims;
using Volo.Abp.Timing;
using Volo.Abp.Uow;
using Volo.Abp.Users;

namespace Volo.Abp.Application
{
    [DependsOn(typeof(AbpDddDomainModule))]
    public class AbpDddApplicationModule : AbpModule { }
}

namespace Volo.Abp.Application.Services
{
    /// <summary>
    /// Unlike ABP's, this class does not implement the marker interfaces that turn on validation,
    /// unit-of-work, auditing and global-feature interception.
    /// </summary>
    public abstract class ApplicationService : IApplicationService, ITransientDependency
    {
        private Type? _localizationResource;
        private IStringLocalizer? _localizer;

        public IAbpLazyServiceProvider LazyServiceProvider { get; set; } = default!;

        protected Type? ObjectMapperContext { get; set; }

        protected IObjectMapper ObjectMapper => LazyServiceProvider.LazyGetService<IObjectMapper>(provider => ObjectMapperContext == null
            ? provider.GetRequiredService<IObjectMapper>()
            : provider.GetRequiredService(typeof(IObjectMapper<>).MakeGenericType(ObjectMapperContext)));

        protected Type? LocalizationResource
        {
            get => _localizationResource;
            set
            {
                _localizationResource = value;
                _localizer = null;
            }
        }

        /// <summary>The texts of <see cref="LocalizationResource"/>, else of the default resource.</summary>
        protected IStringLocalizer L => _localizer ??= LocalizationResource != null
            ? StringLocalizerFactory.Create(LocalizationResource)
            : ((AbpStringLocalizerFactory)StringLocalizerFactory).CreateDefault();

        protected IStringLocalizerFactory StringLocalizerFactory => LazyServiceProvider.LazyGetRequiredService<IStringLocalizerFactory>();
        protected ILoggerFactory LoggerFactory => LazyServiceProvider.LazyGetRequiredService<ILoggerFactory>();
        protected ILogger Logger => LazyServiceProvider.LazyGetService<ILogger>(_ => LoggerFactory?.CreateLogger(GetType().FullName!) ?? NullLogger.Instance);
        protected IClock Clock => LazyServiceProvider.LazyGetRequiredService<IClock>();
        /// <summary>
        /// When no IGuidGenerator is registered, this falls back to a new SequentialGuidGenerator,
        /// whereas ABP falls back to SimpleGuidGenerator.Instance.
        /// </summary>
        protected IGuidGenerator GuidGenerator => LazyServiceProvider.LazyGetService<IGuidGenerator>(new SequentialGuidGenerator());
        protected ICurrentUser CurrentUser => LazyServiceProvider.LazyGetRequiredService<ICurrentUser>();
        protected ICurrentTenant CurrentTenant => LazyServiceProvider.LazyGetRequiredService<ICurrentTenant>();
        protected IUnitOfWorkManager UnitOfWorkManager => LazyServiceProvider.LazyGetRequiredService<IUnitOfWorkManager>();
        protected IUnitOfWork? CurrentUnitOfWork => UnitOfWorkManager?.Current;
        protected IAsyncQueryableExecuter AsyncExecuter => LazyServiceProvider.LazyGetRequiredService<IAsyncQueryableExecuter>();
        protected IDataFilter DataFilter => LazyServiceProvider.LazyGetRequiredService<IDataFilter>();
        protected IAuthorizationService AuthorizationService => LazyServiceProvider.LazyGetRequiredService<IAuthorizationService>();

        /// <summary>Throws <see cref="AbpAuthorizationException"/> unless the current user is granted the policy (permission).</summary>
        protected virtual async Task CheckPolicyAsync(string? policyName)
        {
            if (string.IsNullOrEmpty(policyName)) return;
            var principal = LazyServiceProvider.LazyGetRequiredService<ICurrentPrincipalAccessor>().Principal;
            await AuthorizationService.CheckAsync(principal, policyName);
        }
    }
}
