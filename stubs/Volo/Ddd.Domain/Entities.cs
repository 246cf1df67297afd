// Stand-in for Volo.Abp.Ddd.Domain (not served): entity and aggregate-root bases, EntityHelper, EntityNotFoundException.
using System.ComponentModel.DataAnnotations;
using System.Linq.Expressions;
using System.Reflection;
using Volo.Abp.Data;
using Volo.Abp.MultiTenancy;

namespace Volo.Abp.Domain.Entities;

public interface IEntity
{
    object?[] GetKeys();
}

public interface IEntity<TKey> : IEntity
{
    TKey Id { get; }
}

public interface IHasConcurrencyStamp
{
    string ConcurrencyStamp { get; set; }
}

[Serializable]
public abstract class Entity : IEntity
{
    public abstract object?[] GetKeys();
}

[Serializable]
public abstract class Entity<TKey> : Entity, IEntity<TKey>
{
    public virtual TKey Id { get; protected set; } = default!;

    protected Entity() { }
    protected Entity(TKey id) { Id = id; }

    public override object?[] GetKeys() => [Id];
}

/// <summary>
/// Unlike ABP's, this root keeps no local or distributed events and does not apply extra-property
/// defaults when constructed.
/// </summary>
[Serializable]
public abstract class AggregateRoot<TKey> : Entity<TKey>, IHasExtraProperties, IHasConcurrencyStamp
{
    public virtual ExtraPropertyDictionary ExtraProperties { get; protected set; } = new();

    [ConcurrencyCheck, StringLength(40)]
    public virtual string ConcurrencyStamp { get; set; } = Guid.NewGuid().ToString("N");

    protected AggregateRoot() { }
    protected AggregateRoot(TKey id) : base(id) { }
}

/// <summary>
/// ABP's exception exposes EntityType and Id properties, which this one does not keep.
/// </summary>
public class EntityNotFoundException(Type entityType, object? id = null) : BusinessException("Volo.Abp.Domain:EntityNotFound",
    id == null ? $"There is no such an entity given id. Entity type: {entityType.FullName}"
               : $"There is no such an entity. Entity type: {entityType.FullName}, id: {id}");

public static class EntityHelper
{
    public static Expression<Func<TEntity, bool>> CreateEqualityExpressionForId<TEntity, TKey>(TKey id) where TEntity : IEntity<TKey>
    {
        var parameter = Expression.Parameter(typeof(TEntity), "e");
        var left = Expression.PropertyOrField(parameter, nameof(IEntity<TKey>.Id));
        Expression<Func<TKey>> closure = () => id;
        return Expression.Lambda<Func<TEntity, bool>>(Expression.Equal(left, Expression.Convert(closure.Body, left.Type)), parameter);
    }

    /// <summary>Sets the Id of the entity (through its non-public setter) when it still has the default value.</summary>
    public static void TrySetId<TKey>(IEntity<TKey> entity, Func<TKey> idFactory, bool checkForDisableIdGenerationAttribute = false)
    {
        // An Id that is already set is kept here, whereas ABP's TrySetId sets it through
        // ObjectHelper.TrySetProperty without this check.
        if (!EqualityComparer<TKey>.Default.Equals(entity.Id, default!)) return;
        var property = entity.GetType().GetProperty(nameof(IEntity<TKey>.Id), BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        if (property == null) return;
        if (checkForDisableIdGenerationAttribute && property.IsDefined(typeof(DisableIdGenerationAttribute), true)) return;
        property.GetSetMethod(true)?.Invoke(entity, [idFactory()]);
    }

    public static void TrySetTenantId(IEntity entity)
    {
        if (entity is IMultiTenant multiTenant)
        {
            ObjectHelper.TrySetProperty(multiTenant, x => x.TenantId, () => CurrentTenant.Instance?.Id);
        }
    }
}

[AttributeUsage(AttributeTargets.Property)]
public class DisableIdGenerationAttribute : Attribute { }
