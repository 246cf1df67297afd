// Stand-in for Volo.Abp.EntityFrameworkCore (not served): AbpDbContext fills ids, audit fields, tenant id and concurrency stamps on save,
// turns deletes of ISoftDelete entities into IsDeleted = true, and filters soft-deleted / other-tenant rows (switchable through IDataFilter).
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Metadata.Conventions;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Microsoft.EntityFrameworkCore.ValueGeneration;
using Volo.Abp.Auditing;
using Volo.Abp.Data;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Guids;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Timing;
using Volo.Abp.Users;

namespace Volo.Abp.EntityFrameworkCore
{
    public interface IEfCoreDbContext : IDisposable, IAsyncDisposable
    {
        DbSet<TEntity> Set<TEntity>() where TEntity : class;
        EntityEntry<TEntity> Entry<TEntity>(TEntity entity) where TEntity : class;
        Task<int> SaveChangesAsync(CancellationToken cancellationToken = default);
        IModel Model { get; }
    }

    public abstract class AbpDbContext<TDbContext> : DbContext, IEfCoreDbContext where TDbContext : DbContext
    {
        /// <summary>Set by the stand-in's DbContext factory (AddAbpDbContext).</summary>
        public IAbpLazyServiceProvider? LazyServiceProvider { get; set; }

        protected ICurrentTenant? CurrentTenant => LazyServiceProvider?.LazyGetService<ICurrentTenant>();
        protected ICurrentUser? CurrentUser => LazyServiceProvider?.LazyGetService<ICurrentUser>();
        protected IDataFilter? DataFilter => LazyServiceProvider?.LazyGetService<IDataFilter>();
        protected IClock? Clock => LazyServiceProvider?.LazyGetService<IClock>();
        protected IGuidGenerator? GuidGenerator => LazyServiceProvider?.LazyGetService<IGuidGenerator>();

        // Read by the global query filters at each query execution.
        protected virtual Guid? CurrentTenantId => CurrentTenant?.Id;
        protected virtual bool IsSoftDeleteFilterEnabled => DataFilter?.IsEnabled<ISoftDelete>() ?? true;
        protected virtual bool IsMultiTenantFilterEnabled => DataFilter?.IsEnabled<IMultiTenant>() ?? true;

        // Cascades run at save, after a soft delete has turned the delete into an update, so children stay with a soft-deleted parent.
        protected AbpDbContext(DbContextOptions<TDbContext> options) : base(options) { ChangeTracker.CascadeDeleteTiming = CascadeTiming.OnSaveChanges; }

        protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
        {
            base.ConfigureConventions(configurationBuilder);
            configurationBuilder.Properties<ExtraPropertyDictionary>().HaveConversion<ExtraPropertiesValueConverter, ExtraPropertiesValueComparer>();
            // Runs after OnModelCreating, so it covers the entities that derived contexts configure after base.OnModelCreating.
            configurationBuilder.Conventions.Add(_ => new AbpModelFinalizingConvention(CreateFilterExpression));
        }

        protected virtual LambdaExpression? CreateFilterExpression(Type entityType)
            => (LambdaExpression?)typeof(AbpDbContext<TDbContext>).GetMethod(nameof(CreateFilterExpressionFor), System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
                .MakeGenericMethod(entityType).Invoke(this, null);

        protected virtual Expression<Func<TEntity, bool>>? CreateFilterExpressionFor<TEntity>() where TEntity : class
        {
            Expression<Func<TEntity, bool>>? expression = null;
            if (typeof(ISoftDelete).IsAssignableFrom(typeof(TEntity)))
            {
                expression = e => !IsSoftDeleteFilterEnabled || !EF.Property<bool>(e, nameof(ISoftDelete.IsDeleted));
            }
            if (typeof(IMultiTenant).IsAssignableFrom(typeof(TEntity)))
            {
                Expression<Func<TEntity, bool>> tenantFilter = e => !IsMultiTenantFilterEnabled || EF.Property<Guid?>(e, nameof(IMultiTenant.TenantId)) == CurrentTenantId;
                expression = expression == null ? tenantFilter : AbpModelFinalizingConvention.And(expression, tenantFilter);
            }
            return expression;
        }

        public override async Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, CancellationToken cancellationToken = default)
        {
            // Only the id, audit, tenant, concurrency-stamp and soft-delete values are applied
            // before saving. ABP's AbpDbContext also collects the domain events of the tracked
            // entities and publishes them, with entity change events, when it saves. This stub
            // publishes none.
            ApplyAbpConcepts();
            try { return await base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken); }
            catch (DbUpdateConcurrencyException ex) { throw new AbpDbConcurrencyException(ex.Message, ex); }
        }

        protected virtual void ApplyAbpConcepts()
        {
            ChangeTracker.DetectChanges();
            var now = Clock?.Now ?? DateTime.Now;
            var userId = CurrentUser?.Id;
            foreach (var entry in ChangeTracker.Entries().ToList())
            {
                var entity = entry.Entity;
                switch (entry.State)
                {
                    case EntityState.Added:
                        if (entity is IEntity<Guid> { Id: var id } guidEntity && id == Guid.Empty)
                        {
                            EntityHelper.TrySetId(guidEntity, () => GuidGenerator?.Create() ?? Guid.CreateVersion7());
                        }
                        if (entity is IHasCreationTime { CreationTime: var creationTime } && creationTime == default)
                        {
                            ObjectHelper.TrySetProperty((IHasCreationTime)entity, x => x.CreationTime, () => now);
                        }
                        if (entity is IMayHaveCreator { CreatorId: null } creator && userId.HasValue)
                        {
                            ObjectHelper.TrySetProperty(creator, x => x.CreatorId, () => userId);
                        }
                        if (entity is IMultiTenant { TenantId: null } multiTenant && CurrentTenant?.Id != null)
                        {
                            ObjectHelper.TrySetProperty(multiTenant, x => x.TenantId, () => CurrentTenant.Id);
                        }
                        if (entity is IHasConcurrencyStamp stamped && string.IsNullOrEmpty(stamped.ConcurrencyStamp))
                        {
                            stamped.ConcurrencyStamp = Guid.NewGuid().ToString("N");
                        }
                        break;
                    // Every delete of an ISoftDelete entity becomes an update here. ABP leaves a
                    // delete as a real delete when HardDeleteAsync marked the entity in the unit
                    // of work, and this stub has no such check.
                    case EntityState.Deleted when entity is ISoftDelete:
                        entry.State = EntityState.Modified;
                        ObjectHelper.TrySetProperty((ISoftDelete)entity, x => x.IsDeleted, () => true);
                        SetDeletionAudit(entity, now, userId);
                        UpdateConcurrencyStamp(entry);
                        break;
                    case EntityState.Modified:
                        if (entity is ISoftDelete { IsDeleted: true } && entry.Property(nameof(ISoftDelete.IsDeleted)).IsModified)
                        {
                            SetDeletionAudit(entity, now, userId);
                        }
                        else
                        {
                            if (entity is IHasModificationTime) ObjectHelper.TrySetProperty((IHasModificationTime)entity, x => x.LastModificationTime, () => now);
                            if (entity is IModificationAuditedObject modified) ObjectHelper.TrySetProperty(modified, x => x.LastModifierId, () => userId);
                        }
                        UpdateConcurrencyStamp(entry);
                        break;
                }
            }
        }

        private static void SetDeletionAudit(object entity, DateTime now, Guid? userId)
        {
            if (entity is IHasDeletionTime { DeletionTime: null } deletion) ObjectHelper.TrySetProperty(deletion, x => x.DeletionTime, () => now);
            if (entity is IDeletionAuditedObject { DeleterId: null } deleter) ObjectHelper.TrySetProperty(deleter, x => x.DeleterId, () => userId);
        }

        /// <summary>The stamp the caller holds is checked by the UPDATE; the row gets a new one.</summary>
        private static void UpdateConcurrencyStamp(EntityEntry entry)
        {
            if (entry.Entity is not IHasConcurrencyStamp stamped) return;
            var property = entry.Property(nameof(IHasConcurrencyStamp.ConcurrencyStamp));
            property.OriginalValue = stamped.ConcurrencyStamp;
            stamped.ConcurrencyStamp = Guid.NewGuid().ToString("N");
        }
    }

    /// <summary>Adds the global query filters and the Guid id generator to every entity of the model, after OnModelCreating.</summary>
    public class AbpModelFinalizingConvention(Func<Type, LambdaExpression?> createFilter) : IModelFinalizingConvention
    {
        public void ProcessModelFinalizing(IConventionModelBuilder modelBuilder, IConventionContext<IConventionModelBuilder> context)
        {
            foreach (var entityType in modelBuilder.Metadata.GetEntityTypes().ToList())
            {
                if (entityType.IsOwned() || entityType.HasSharedClrType) continue;
                var key = entityType.FindPrimaryKey();
                // As ABP: Guid ids are not store/key generated (new children with a preset id are Added), but an empty one gets a new Guid when tracked.
                if (typeof(IEntity<Guid>).IsAssignableFrom(entityType.ClrType) && key is { Properties.Count: 1 } && key.Properties[0].ClrType == typeof(Guid)
                    && key.Properties[0].Builder.ValueGenerated(ValueGenerated.Never) != null)
                {
                    key.Properties[0].Builder.HasValueGenerator(typeof(AbpGuidValueGenerator));
                }
                if (entityType.BaseType != null) continue;
                var filter = createFilter(entityType.ClrType);
                if (filter == null) continue;
                var existing = entityType.GetQueryFilter();
                entityType.Builder.HasQueryFilter(existing == null ? filter : And(existing, filter));
            }
        }

        public static LambdaExpression And(LambdaExpression left, LambdaExpression right)
        {
            var parameter = left.Parameters[0];
            var rightBody = new ReplaceParameterVisitor(right.Parameters[0], parameter).Visit(right.Body);
            return Expression.Lambda(Expression.AndAlso(left.Body, rightBody), parameter);
        }

        public static Expression<Func<T, bool>> And<T>(Expression<Func<T, bool>> left, Expression<Func<T, bool>> right)
            => (Expression<Func<T, bool>>)And((LambdaExpression)left, right);

        private class ReplaceParameterVisitor(ParameterExpression from, Expression to) : ExpressionVisitor
        {
            protected override Expression VisitParameter(ParameterExpression node) => node == from ? to : base.VisitParameter(node);
        }
    }

    public class AbpGuidValueGenerator : ValueGenerator<Guid>
    {
        public override bool GeneratesTemporaryValues => false;
        public override Guid Next(EntityEntry entry) => Guid.CreateVersion7();
    }

    public class ExtraPropertiesValueConverter() : ValueConverter<ExtraPropertyDictionary, string>(
        d => d.ToJson(), s => ExtraPropertyDictionary.FromJson(s));

    public class ExtraPropertiesValueComparer() : ValueComparer<ExtraPropertyDictionary>(
        (a, b) => (a == null ? null : a.ToJson()) == (b == null ? null : b.ToJson()),
        d => d.ToJson().GetHashCode(),
        d => ExtraPropertyDictionary.FromJson(d.ToJson()));
}

namespace Volo.Abp.EntityFrameworkCore.Modeling
{
    public static class AbpEntityTypeBuilderExtensions
    {
        /// <summary>Configures the ABP base properties of the entity (concurrency stamp, extra properties, soft delete).</summary>
        public static void ConfigureByConvention(this EntityTypeBuilder b)
        {
            // Only the concurrency stamp and the extra properties are configured here. ABP's
            // ConfigureByConvention also maps the soft-delete, audit and tenant properties, for
            // example giving IsDeleted a default of false.
            var type = b.Metadata.ClrType;
            if (typeof(IHasConcurrencyStamp).IsAssignableFrom(type))
            {
                b.Property(nameof(IHasConcurrencyStamp.ConcurrencyStamp)).IsConcurrencyToken().HasMaxLength(40);
            }
            if (typeof(IHasExtraProperties).IsAssignableFrom(type))
            {
                b.Property(nameof(IHasExtraProperties.ExtraProperties));
            }
        }
    }
}
