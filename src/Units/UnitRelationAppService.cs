/*
 * Maintains units organized as a parent/child hierarchy, where each child unit carries a
 * conversion Rate to its parent. Reads project entities to UnitDto through the AutoMapper
 * configuration. Writes go through the unit repository after duplicate checks. Deletion also
 * consults the product repository, because products reference a unit by its Id as a string.
 * GetUnitData flattens the hierarchy into display labels mapped to unit Ids.
 */
using AutoMapper.QueryableExtensions;
using Jalrinix.SparePartManagement.Products;
using Volo.Abp;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.ObjectMapping;

namespace Jalrinix.SparePartManagement.Units;

public class UnitRelationAppService : SparePartManagementAppService, IUnitRelationAppService
{
    private readonly IRepository<Unit> _unitRepository;
    private readonly IRepository<Product> _productRepository;
    public UnitRelationAppService(IRepository<Unit> unitRepository, IRepository<Product> productRepository)
    {
        _unitRepository = unitRepository;
        _productRepository = productRepository;
    }
    
    
    /// <summary>
    /// 单位树结构 : AutoMapper映射单位树Dto  子单位按父单位分组后挂到对应的父单位下
    /// </summary>
    /// <returns></returns>
    public async Task<List<UnitDto>> GetUnitTree()
    {
        // All child units are fetched in one query and grouped in memory by ParentUnitId, so each
        // root below can pick up its children with a dictionary lookup.
        var units = (await _unitRepository.GetQueryableAsync()).Where(x => x.ParentUnitId != null).ProjectTo<UnitDto>(ObjectMapper.GetMapper().ConfigurationProvider).ToList().GroupBy(x => x.ParentUnitId).ToDictionary(x => x.Key, x => x.ToList());
        var noParentUnits = ((await _unitRepository.GetQueryableAsync()).Where(x => x.ParentUnitId == null).ProjectTo<UnitDto>(ObjectMapper.GetMapper().ConfigurationProvider)).ToList();
        foreach (var item in noParentUnits)
        {
            if(units.ContainsKey(item.Id))
            {
                item.Children = units[item.Id];
            }
        }
        return noParentUnits;
    }
    /// <summary>
    /// 添加单位逻辑 : <br />
    /// 1.有父单位时  同一父单位下单位名称重复且转换率重复不能添加 <br />
    /// 2.没有父单位时  单位名称不能重复
    /// </summary>
    /// <param name="dto"></param>
    /// <returns></returns>

    public async Task CreateUnit(UnitCreateDto dto)
    {
        // The entity is built before validation, but it is inserted only if the duplicate check
        // does not throw.
        Unit _unit = new()
        {
            UnitName = dto.UnitName,
            Remark = dto.Remark,
            Rate = (float?)dto.Rate,
            ParentUnitId = dto.ParentUnitId
        };
        // With a parent, the name plus Rate must be unique among siblings. Without one, the name
        // must be unique among top-level units, since ParentUnitId == null matches only roots.
        if (dto.ParentUnitId.HasValue)
        {
            // Under one parent a name alone may repeat; e.g. two "box" units with rates 10 and 12
            // are both allowed, but a second "box" with rate 10 is rejected.
            if ((await _unitRepository.GetQueryableAsync()).FirstOrDefault(x => x.ParentUnitId == dto.ParentUnitId && x.UnitName == dto.UnitName && x.Rate == (float?)dto.Rate) != null)
            {
                throw new UserFriendlyException("存在相同名称且转换率相同的单位,不能添加");
            }
        }
        else if ((await _unitRepository.GetQueryableAsync()).FirstOrDefault(x => x.ParentUnitId == dto.ParentUnitId && x.UnitName == dto.UnitName) != null)
        {
            throw new UserFriendlyException("存在相同名称的单位,不能添加");
        }
        await _unitRepository.InsertAsync(_unit);
    }
    /// <summary>
    /// 删除单位逻辑 : <br />
    /// ①单位被产品使用则不允许删除<br />
    /// ②单位ID被其他单位的parentID使用 代表有子单位 不允许删除 <br />
    /// ③其余情况可以直接删除
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>

    public async Task Delete(Guid id)
    {
        // Products hold the unit as the Id's string form, hence the comparison with id.ToString();
        // any product use blocks deletion.
        if (await _productRepository.AnyAsync(x => x.Unit == id.ToString()))
        {
            throw new UserFriendlyException("该单位已经被产品使用,不能删除");
        }
        // Refusing when children exist keeps child units from being left with a ParentUnitId that
        // points to a removed unit.
        if (await _unitRepository.AnyAsync(x => x.ParentUnitId == id))
        {
            throw new UserFriendlyException("该单位存在子单位  不能删除");
        }
        await _unitRepository.DeleteAsync(x => x.Id == id);
    }
    /// <summary>
    /// 获取单位逻辑 : AutoMapper映射单位Dto  获取子单位的父亲单位
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>

    public async Task<UnitDto> Get(Guid id)
    {
        // Returns null for an unknown id. A second query fills ParentUnit only when the unit is a
        // child.
        var _unit = (await _unitRepository.GetQueryableAsync()).Where(x => x.Id == id).ProjectTo<UnitDto>(ObjectMapper.GetMapper().ConfigurationProvider).FirstOrDefault();
        if (_unit != null)
        {
            if (_unit.ParentUnitId.HasValue)
            {
                _unit.ParentUnit = (await _unitRepository.GetQueryableAsync()).Where(x => x.Id == _unit.ParentUnitId).ProjectTo<UnitDto>(ObjectMapper.GetMapper().ConfigurationProvider).FirstOrDefault();
            }
        }
        return _unit;
    }
    /// <summary>
    /// 修改单位逻辑 : ①父单位  可设置父单位  名称不能与其他单位重复 <br />
    ///              ②子单位  名称与转换率不能同时与其他单位重复 <br />
    /// 名称、备注、转换率按传入值修改
    /// </summary>
    /// <param name="dto"></param>
    /// <returns></returns>

    public async Task UpdateUnit(UnitUpdateDto dto)
    {
        var _unit = await _unitRepository.FirstOrDefaultAsync(x => x.Id == dto.Id);
        if (_unit == null)
        {
            throw new UserFriendlyException($"{ nameof(Unit.Id)}:{dto.Id}不存在");
        }
        // A top-level unit can be given a parent by this call, and its name is then checked
        // against the units already under that destination, or against other roots if
        // dto.ParentUnitId is null.
        if (!_unit.ParentUnitId.HasValue)
        {
            _unit.ParentUnitId = dto.ParentUnitId;
            if (await _unitRepository.FirstOrDefaultAsync(x => x.ParentUnitId == dto.ParentUnitId && x.UnitName == dto.UnitName && x.Id != dto.Id) != null)
            {
                throw new UserFriendlyException("存在其他相同名字的单位,修改失败");
            }
        }
        else
        {
            // A child's parent is kept as is (dto.ParentUnitId is ignored here). Siblings may
            // share a name only if their Rate differs, matching CreateUnit, and the unit itself is
            // excluded by Id.
            if (await _unitRepository.FirstOrDefaultAsync(x => x.ParentUnitId == _unit.ParentUnitId && x.UnitName == dto.UnitName && x.Id != dto.Id && x.Rate == (float?)dto.Rate) != null)
            {
                throw new UserFriendlyException("存在其他相同名字相同转换率的单位,修改失败");
            }
        }
        // Name, remark and rate are copied from the dto unconditionally, for both branches.
        _unit.UnitName = dto.UnitName;
        _unit.Remark = dto.Remark;
        _unit.Rate = (float?)dto.Rate;
        await _unitRepository.UpdateAsync(_unit);
    }
    /// <summary>
    /// 获取单位表数据 : 子单位直接 父单位1=n(父单位)(单位)
    /// </summary>
    /// <returns></returns>
    public async Task<Dictionary<string, Guid>> GetUnitData()
    {
        Dictionary<string, Guid> _datas = new();
        // All units are loaded into memory keyed by Id. The next query collects the Ids of every
        // unit that some other unit names as its parent.
        var _units = (await _unitRepository.GetQueryableAsync()).ToDictionary(x=>x.Id,x=>x);
        var parentUnitIds = (await _unitRepository.GetQueryableAsync()).Where(x=>x.ParentUnitId.HasValue).Select(x=>x.ParentUnitId.Value).Distinct().ToDictionary(x=>x, x => x);
        var rateStrs = new List<string>();
        foreach (var item in _units)
        {
            if (item.Value.ParentUnitId.HasValue)
            {
                if (_units.ContainsKey(item.Value.ParentUnitId.Value))
                {
                    var parentUnit = _units[item.Value.ParentUnitId.Value];
                    // Label example: parent "box", child "piece" with Rate 12 gives
                    // "1box=12piece".
                    var str = $"1{parentUnit.UnitName}={item.Value.Rate}{item.Value.UnitName}";
                    rateStrs.Add(str);
                    _datas.Add(str, item.Value.Id);
                    continue;
                }
            }
            // Children whose parent is not found fall through to here. A unit is listed by bare
            // name only if no unit names it as parent, so parents appear only inside their
            // children's labels. Dictionary.Add throws if two units yield the same label.
            if (!parentUnitIds.ContainsKey(item.Key))
            {
                rateStrs.Add(item.Value.UnitName);
                _datas.Add(item.Value.UnitName, item.Value.Id);
            }
        }
        return _datas;
    }

}
