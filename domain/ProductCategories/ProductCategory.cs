/*
 * Tenant-scoped product category aggregate that forms a tree through ParentId and the dotted Code.
 * The constructor sets the descriptive fields but not Code. CreateCode builds a code from a parent
 * code and a sibling number.
 */
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.SparePartManagement.ProductCategories;

/// <summary>
/// 备件分类(树)
/// </summary>
public class ProductCategory : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    /// <summary>Length of one level of <see cref="Code"/>.</summary>
    public const int CodeUnitLength = 5;

    public virtual Guid? TenantId { get; set; }

    /// <summary>
    /// Tree code: the parent's code, a dot and the 5-digit sibling number ("00001.00003");
    /// ordering by it puts ancestors before descendants.
    /// </summary>
    public virtual string Code { get; set; }

    public virtual string Name { get; set; }

    public virtual string? Description { get; set; }

    /// <summary>危化品类别代码</summary>
    public virtual string? TypeCode { get; set; }

    /// <summary>附件</summary>
    public virtual string? FileIds { get; set; }

    public virtual Guid? ParentId { get; set; }

    public virtual string? Remark { get; set; }

    public virtual bool? IsMustReturned { get; set; }

    public virtual ProductCategoryEnum Type { get; set; }

    /// <summary>危险特性</summary>
    public virtual string? DangerousCharacter { get; set; }

    /// <summary>包装材质</summary>
    public virtual string? PackingMaterial { get; set; }

    public virtual string DisplayName => Name;

    /// <summary>
    /// Parameterless constructor for the ORM to materialize rows.
    /// </summary>
    protected ProductCategory()
    {
    }

    public ProductCategory(Guid id, string name, string? description, string? typeCode, string? fileIds,
        Guid? parentId, string? remark, bool? isMustReturned, ProductCategoryEnum type) : base(id)
    {
        Name = name;
        Description = description;
        TypeCode = typeCode;
        FileIds = fileIds;
        ParentId = parentId;
        Remark = remark;
        IsMustReturned = isMustReturned;
        Type = type;
    }

    /// <summary>
    /// Builds the code of the number-th child: the number padded to CodeUnitLength digits, prefixed
    /// with the parent code and a dot unless that is null or empty; CreateCode("00001", 3) gives
    /// "00001.00003" and CreateCode(null, 12) gives "00012".
    /// </summary>
    public static string CreateCode(string? parentCode, int number)
    {
        // A number above 99999 is not truncated and yields a unit longer than five digits.
        var code = number.ToString(new string('0', CodeUnitLength));
        return string.IsNullOrEmpty(parentCode) ? code : parentCode + "." + code;
    }
}
