// Stand-in for Volo.Abp.EntityFrameworkCore (not served): AddAbpDbContext (DbContext per scope, default repositories for every entity,
// the custom repositories of the DbContext's assembly), AbpDbContextOptions, IDbContextProvider over the unit of work.
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Repositories.EntityFrameworkCore;
using Volo.Abp.EntityFrameworkCore;
using Volo.Abp.Modularity;
using Volo.Abp.Uow;

namespace Volo.Abp.EntityFrameworkCore
{
    [DependsOn(typeof(AbpDddDomainModule))]
    public class AbpEntityFrameworkCoreModule : AbpModule
    {
        public override void ConfigureServices(ServiceConfigurationContext context)
        {
            context.Services.TryAddTransient(typeof(IDbContextProvider<>), typeof(UnitOfWorkDbContextProvider<>));
        }
    }

    public class AbpDbContextConfigurationContext(DbContextOptionsBuilder dbContextOptions)
    {
        public DbContextOptionsBuilder DbContextOptions { get; } = dbContextOptions;
    }

    public class AbpDbContextOptions
    {
        internal List<Action<AbpDbContextConfigurationContext>> ConfigureActions { get; } = new();

        public void Configure(Action<AbpDbContextConfigurationContext> action) => ConfigureActions.Add(action);
    }

    /// <summary>Default repositories serve every entity of the model (as includeAllEntities: true).</summary>
    public class AbpDbContextRegistrationOptions
    {
        public bool RegisterDefaultRepositories { get; private set; }

        public AbpDbContextRegistrationOptions AddDefaultRepositories(bool includeAllEntities = false)
        {
            // The includeAllEntities argument is ignored, so default repositories cover every
            // entity of the model. ABP, with the default false, registers them only for aggregate
            // roots.
            RegisterDefaultRepositories = true;
            return this;
        }
    }

    /// <summary>The DbContext types that have default repositories.</summary>
    public class AbpDefaultRepositoryDbContexts
    {
        public List<Type> DbContextTypes { get; } = new();
    }

    public interface IDbContextProvider<TDbContext> where TDbContext : IEfCoreDbContext
    {
        Task<TDbContext> GetDbContextAsync();
    }

    /// <summary>Gives the DbContext of the current unit of work (the scope's one, or a new one for a requiresNew unit of work);
    /// without a unit of work, the scope's DbContext.</summary>
    public class UnitOfWorkDbContextProvider<TDbContext>(IServiceProvider serviceProvider, IUnitOfWorkManager unitOfWorkManager)
        : IDbContextProvider<TDbContext>, IServiceProviderAccessor where TDbContext : DbContext, IEfCoreDbContext
    {
        public IServiceProvider ServiceProvider => serviceProvider;

        public async Task<TDbContext> GetDbContextAsync()
        {
            var uow = unitOfWorkManager.Current;
            // Outside a unit of work this returns the scope's DbContext. ABP's provider throws an
            // AbpException instead, because it creates DbContexts only inside a unit of work.
            if (uow == null) return serviceProvider.GetRequiredService<TDbContext>();

            // The key is the DbContext type alone. ABP adds the resolved connection string to the
            // key, so one DbContext type can serve several databases in one unit of work.
            var key = typeof(TDbContext).FullName!;
            if (uow.FindDatabase(key) is EfCoreDatabase database) return (TDbContext)database.DbContext;

            var ownsContext = uow.RequiresOwnDatabases;
            var dbContext = ownsContext ? AbpDbContextFactory.Create<TDbContext>(uow.ServiceProvider) : uow.ServiceProvider.GetRequiredService<TDbContext>();
            database = new EfCoreDatabase(dbContext, ownsContext);
            if (uow.IsTransactional && dbContext.Database.CurrentTransaction == null)
            {
                database.Transaction = await dbContext.Database.BeginTransactionAsync();
            }
            uow.AddDatabase(key, database);
            return dbContext;
        }
    }

    public class EfCoreDatabase(DbContext dbContext, bool ownsContext) : IUnitOfWorkDatabase
    {
        public DbContext DbContext { get; } = dbContext;
        public Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction? Transaction { get; set; }

        public Task SaveChangesAsync(CancellationToken cancellationToken) => DbContext.SaveChangesAsync(cancellationToken);

        public async Task CommitAsync(CancellationToken cancellationToken)
        {
            if (Transaction != null) await Transaction.CommitAsync(cancellationToken);
        }

        public void Release()
        {
            Transaction?.Dispose(); // rolls back when not committed
            Transaction = null;
            if (ownsContext) DbContext.Dispose();
        }
    }

    public static class AbpDbContextFactory
    {
        public static TDbContext Create<TDbContext>(IServiceProvider serviceProvider) where TDbContext : DbContext
        {
            var dbContext = ActivatorUtilities.CreateInstance<TDbContext>(serviceProvider);
            var property = typeof(TDbContext).GetProperty("LazyServiceProvider");
            property?.SetValue(dbContext, serviceProvider.GetRequiredService<IAbpLazyServiceProvider>());
            return dbContext;
        }

        internal static DbContextOptions<TDbContext> CreateOptions<TDbContext>(IServiceProvider serviceProvider) where TDbContext : DbContext
        {
            var builder = new DbContextOptionsBuilder<TDbContext>();
            var options = serviceProvider.GetRequiredService<IOptions<AbpDbContextOptions>>().Value;
            var context = new AbpDbContextConfigurationContext(builder);
            foreach (var action in options.ConfigureActions) action(context);
            return builder.Options;
        }
    }
}

namespace Microsoft.Extensions.DependencyInjection
{
    public static class AbpEfCoreServiceCollectionExtensions
    {
        public static IServiceCollection AddAbpDbContext<TDbContext>(this IServiceCollection services,
            Action<AbpDbContextRegistrationOptions>? optionsBuilder = null) where TDbContext : AbpDbContext<TDbContext>
        {
            var options = new AbpDbContextRegistrationOptions();
            optionsBuilder?.Invoke(options);

            services.TryAddSingleton(sp => AbpDbContextFactory.CreateOptions<TDbContext>(sp));
            services.TryAddScoped(sp => AbpDbContextFactory.Create<TDbContext>(sp));

            if (options.RegisterDefaultRepositories)
            {
                var registry = (AbpDefaultRepositoryDbContexts?)services.FirstOrDefault(d => d.ServiceType == typeof(AbpDefaultRepositoryDbContexts))?.ImplementationInstance;
                if (registry == null) services.AddSingleton(registry = new AbpDefaultRepositoryDbContexts());
                registry.DbContextTypes.Add(typeof(TDbContext));
                foreach (var serviceType in new[] { typeof(IReadOnlyBasicRepository<>), typeof(IReadOnlyRepository<>), typeof(IBasicRepository<>), typeof(IRepository<>) })
                    services.TryAddTransient(serviceType, typeof(EfCoreDefaultRepository<>));
                foreach (var serviceType in new[] { typeof(IReadOnlyBasicRepository<,>), typeof(IReadOnlyRepository<,>), typeof(IBasicRepository<,>), typeof(IRepository<,>) })
                    services.TryAddTransient(serviceType, typeof(EfCoreDefaultRepository<,>));
            }

            // Custom repositories: the class and every repository interface it implements resolve to it.
            foreach (var type in typeof(TDbContext).Assembly.GetTypes().Where(t => t is { IsClass: true, IsAbstract: false, IsGenericTypeDefinition: false } && IsRepositoryOf<TDbContext>(t)))
            {
                if (services.All(d => d.IsKeyedService || d.ServiceType != type)) services.AddTransient(type);
                foreach (var serviceType in type.GetInterfaces().Where(i => i != typeof(IRepository) && typeof(IRepository).IsAssignableFrom(i)))
                {
                    services.Replace(ServiceDescriptor.Transient(serviceType, sp => sp.GetRequiredService(type)));
                }
            }
            return services;
        }

        private static bool IsRepositoryOf<TDbContext>(Type type)
        {
            for (var t = type.BaseType; t != null; t = t.BaseType)
            {
                if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(EfCoreRepository<,>) && t.GetGenericArguments()[0] == typeof(TDbContext)) return true;
            }
            return false;
        }
    }
}
