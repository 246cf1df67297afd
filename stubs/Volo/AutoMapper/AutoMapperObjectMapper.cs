// Stand-in for Volo.Abp.AutoMapper (not served): IObjectMapper over one AutoMapper configuration made of the profiles of the
// assemblies given to AbpAutoMapperOptions.AddMaps; the maps of assemblies added with validate: true are asserted at application start.
using AutoMapper;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;
using Volo.Abp.AutoMapper;
using Volo.Abp.Domain;
using Volo.Abp.Modularity;
using Volo.Abp.ObjectMapping;

namespace Volo.Abp.AutoMapper
{
    [DependsOn(typeof(AbpDddDomainModule))]
    public class AbpAutoMapperModule : AbpModule
    {
        public override void ConfigureServices(ServiceConfigurationContext context)
        {
            context.Services.TryAddSingleton<IMapperAccessor, MapperAccessor>();
            // Unlike ABP, where IObjectMapper is a default mapper that first looks for a
            // registered IObjectMapper<TSource, TDestination> and only then hands over to an
            // AutoMapper provider, here IObjectMapper maps straight through AutoMapper.
            context.Services.Replace(ServiceDescriptor.Transient<IObjectMapper, AutoMapperObjectMapper>());
        }

        public override void OnApplicationInitialization(ApplicationInitializationContext context)
        {
            _ = context.ServiceProvider.GetRequiredService<IMapperAccessor>().Mapper;
        }
    }

    public class AbpAutoMapperOptions
    {
        public List<(System.Reflection.Assembly Assembly, bool Validate)> Assemblies { get; } = new();

        public void AddMaps<TModule>(bool validate = false)
        {
            var assembly = typeof(TModule).Assembly;
            var index = Assemblies.FindIndex(a => a.Assembly == assembly);
            if (index >= 0) Assemblies[index] = (assembly, validate || Assemblies[index].Validate);
            else Assemblies.Add((assembly, validate));
        }
    }

    public interface IMapperAccessor
    {
        IMapper Mapper { get; }
    }

    public class MapperAccessor(IOptions<AbpAutoMapperOptions> options) : IMapperAccessor
    {
        private readonly Lazy<IMapper> _mapper = new(() =>
        {
            var assemblies = options.Value.Assemblies;
            var configuration = new MapperConfiguration(cfg => cfg.AddMaps(assemblies.Select(a => a.Assembly)));
            foreach (var profile in assemblies.Where(a => a.Validate).SelectMany(a => a.Assembly.GetTypes())
                         .Where(t => typeof(Profile).IsAssignableFrom(t) && !t.IsAbstract && !t.IsGenericTypeDefinition))
            {
                ((global::AutoMapper.Internal.IGlobalConfiguration)configuration).AssertConfigurationIsValid(profile.FullName!);
            }
            return configuration.CreateMapper();
        });

        public IMapper Mapper => _mapper.Value;
    }

    public class AutoMapperObjectMapper(IMapperAccessor mapperAccessor) : IObjectMapper
    {
        public IMapper Mapper => mapperAccessor.Mapper;

        public TDestination Map<TSource, TDestination>(TSource source)
            => source == null ? default! : Mapper.Map<TSource, TDestination>(source);

        public TDestination Map<TSource, TDestination>(TSource source, TDestination destination)
            => source == null ? default! : Mapper.Map(source, destination);
    }

    public class AutoMapperObjectMapper<TContext>(IMapperAccessor mapperAccessor) : AutoMapperObjectMapper(mapperAccessor), IObjectMapper<TContext>;
}

namespace Volo.Abp.ObjectMapping
{
    public static class AbpAutoMapperObjectMapperExtensions
    {
        public static IMapper GetMapper(this IObjectMapper objectMapper)
            => (objectMapper as AutoMapperObjectMapper)?.Mapper ?? throw new AbpException("The object mapper is not AutoMapper based.");
    }
}

namespace Microsoft.Extensions.DependencyInjection
{
    public static class AbpAutoMapperServiceCollectionExtensions
    {
        /// <summary>
        /// ABP's version swaps only the auto-mapping provider behind the default
        /// IObjectMapper&lt;TContext&gt;; this one makes the AutoMapper-based mapper the
        /// IObjectMapper&lt;TContext&gt; itself.
        /// </summary>
        public static IServiceCollection AddAutoMapperObjectMapper<TContext>(this IServiceCollection services)
            => services.Replace(ServiceDescriptor.Transient<IObjectMapper<TContext>, AutoMapperObjectMapper<TContext>>());
    }
}
