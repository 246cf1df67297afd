// Stand-in for Volo.Abp.Ddd.Domain (not served): DomainService.
using Volo.Abp.DependencyInjection;
using Volo.Abp.Guids;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Timing;

namespace Volo.Abp.Domain.Services
{
    public interface IDomainService : ITransientDependency { }

    public abstract class DomainService : IDomainService
    {
        public IAbpLazyServiceProvider LazyServiceProvider { get; set; } = default!;
        protected IClock Clock => LazyServiceProvider.LazyGetRequiredService<IClock>();
        /// <summary>
        /// Falls back to SequentialGuidGenerator here, whereas ABP uses
        /// SimpleGuidGenerator.Instance.
        /// </summary>
        protected IGuidGenerator GuidGenerator => LazyServiceProvider.LazyGetService<IGuidGenerator>(new SequentialGuidGenerator());
        protected ICurrentTenant CurrentTenant => LazyServiceProvider.LazyGetRequiredService<ICurrentTenant>();
    }
}
