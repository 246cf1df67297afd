// Stands in for Jalrinix.Basals' base data (factories, units, JSR types): the host configuration's lists.
using MakerStubs;
using Microsoft.Extensions.Configuration;
using Volo.Abp.Application.Dtos;
using Volo.Abp.DependencyInjection;

namespace Jalrinix.Basals.BaseDatas;

public class BaseDataDto
{
    public Guid Id { get; set; }

    public string Name { get; set; }

    public string Value { get; set; }
}

public interface IBaseDataAppService
{
    Task<ListResultDto<BaseDataDto>> GetFactories();

    Task<ListResultDto<BaseDataDto>> GetUnits();

    Task<ListResultDto<BaseDataDto>> GetJsrTypes();

    /// <summary>The factory, unit or JSR type of the id; null if none.</summary>
    Task<BaseDataDto?> GetAsync(Guid id);
}

public class BaseDataAppService(IConfiguration configuration) : IBaseDataAppService, ITransientDependency
{
    public Task<ListResultDto<BaseDataDto>> GetFactories() => GetListAsync("Factories");

    public Task<ListResultDto<BaseDataDto>> GetUnits() => GetListAsync("Units");

    public Task<ListResultDto<BaseDataDto>> GetJsrTypes() => GetListAsync("JsrTypes");

    public Task<BaseDataDto?> GetAsync(Guid id)
    {
        return Task.FromResult(new[] { "Factories", "Units", "JsrTypes" }
            .SelectMany(configuration.GetMakerList<BaseDataDto>)
            .FirstOrDefault(x => x.Id == id));
    }

    private Task<ListResultDto<BaseDataDto>> GetListAsync(string name)
    {
        return Task.FromResult(new ListResultDto<BaseDataDto>(configuration.GetMakerList<BaseDataDto>(name)));
    }
}
