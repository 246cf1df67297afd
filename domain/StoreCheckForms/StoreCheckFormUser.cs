using System;
using Volo.Abp.Domain.Entities;

namespace Jalrinix.SparePartManagement.StoreCheckForms;

/// <summary>
/// A user who counted an item of a check form. Two records of the same user for the same item
/// are equal, so adding one again keeps the first.
/// </summary>
public class StoreCheckFormUser : Entity<Guid>
{
    public virtual Guid FormId { get; protected set; }

    public virtual Guid ItemId { get; protected set; }

    public virtual Guid? UserId { get; protected set; }

    public virtual string? UserName { get; protected set; }

    public virtual DateTime? CheckTime { get; protected set; }

    protected StoreCheckFormUser()
    {
    }

    public StoreCheckFormUser(Guid id, Guid formId, Guid itemId, Guid? userId, DateTime? checkTime, string? userName)
        : base(id)
    {
        FormId = formId;
        ItemId = itemId;
        UserId = userId;
        CheckTime = checkTime;
        UserName = userName;
    }

    public override bool Equals(object? obj)
    {
        return obj is StoreCheckFormUser other && (ReferenceEquals(this, other) ||
            other.FormId == FormId && other.ItemId == ItemId && other.UserId == UserId);
    }

    public override int GetHashCode() => HashCode.Combine(FormId, ItemId, UserId);
}
