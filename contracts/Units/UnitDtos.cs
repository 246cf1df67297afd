/*
 * Defines unit shapes and the unit service. Units form a tree through ParentUnitId; the read DTO
 * can carry its parent and children, and the service returns the tree, creates, reads, updates and
 * deletes a unit, and returns a map from strings to unit ids.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Jalrinix.SparePartManagement.Units;

public class UnitDto : EntityDto<Guid>
{
    public string UnitName { get; set; }
    public string? Remark { get; set; }
    /// <summary>
    /// Rate is float here but double on the create and update inputs.
    /// </summary>
    public float? Rate { get; set; }
    public Guid? ParentUnitId { get; set; }
    public UnitDto? ParentUnit { get; set; }
    public List<UnitDto>? Children { get; set; }
}

public class UnitCreateDto
{
    public string UnitName { get; set; }
    public string? Remark { get; set; }
    /// <summary>
    /// How many of this unit make one parent unit.
    /// </summary>
    public double? Rate { get; set; }
    public Guid? ParentUnitId { get; set; }
}

public class UnitUpdateDto : UnitCreateDto
{
    /// <summary>
    /// The update input carries its Id in the body, since UpdateUnit takes no separate id.
    /// </summary>
    public Guid Id { get; set; }
}

public interface IUnitRelationAppService : IApplicationService
{
    Task<List<UnitDto>> GetUnitTree();
    Task CreateUnit(UnitCreateDto dto);
    Task Delete(Guid id);
    Task<UnitDto> Get(Guid id);
    Task UpdateUnit(UnitUpdateDto dto);
    Task<Dictionary<string, Guid>> GetUnitData();
}
