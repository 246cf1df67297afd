// Stands in for DataPipeline.Application.Contracts (the maker's user and organization-unit services): answers from the host configuration's lists.
using MakerStubs;
using Microsoft.Extensions.Configuration;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Modularity;

namespace DataPipeline.Application.Contracts
{
    public class DataPipelineApplicationContractsModule : AbpModule
    {
    }
}

namespace DataPipeline.Application.Contracts.Users
{
    public class HdUserLookupDto
    {
        public string Id { get; set; }

        public string Nickname { get; set; }
    }

    public class HdOrganizationUnitUserDto
    {
        public Guid UserId { get; set; }

        public Guid OrganizationUnitId { get; set; }

        public string Position { get; set; }
    }

    public interface IHdUserAppService
    {
        Task<MakerUser?> FindByIdAsync(Guid id);

        Task<List<MakerUser>> GetAllList();

        Task<List<HdUserLookupDto>> GetUserLookUpAsync();

        /// <summary>One entry per user and unit, for every user in one of the given units.</summary>
        Task<List<HdOrganizationUnitUserDto>> GetUsersByOrganizationUnitIdsAsync(List<Guid> organizationUnitIds);
    }

    public class HdUserAppService(IConfiguration configuration) : IHdUserAppService, ITransientDependency
    {
        private List<MakerUser> Users => configuration.GetMakerList<MakerUser>("Users");

        public Task<MakerUser?> FindByIdAsync(Guid id) => Task.FromResult(Users.FirstOrDefault(x => x.Id == id));

        public Task<List<MakerUser>> GetAllList() => Task.FromResult(Users);

        public Task<List<HdUserLookupDto>> GetUserLookUpAsync()
        {
            return Task.FromResult(Users.Select(x => new HdUserLookupDto { Id = x.Id.ToString(), Nickname = x.GetFullName() }).ToList());
        }

        public Task<List<HdOrganizationUnitUserDto>> GetUsersByOrganizationUnitIdsAsync(List<Guid> organizationUnitIds)
        {
            return Task.FromResult(Users
                .SelectMany(x => x.OrganizationUnitIds.Where(organizationUnitIds.Contains)
                    .Select(unitId => new HdOrganizationUnitUserDto { UserId = x.Id, OrganizationUnitId = unitId, Position = x.Position }))
                .ToList());
        }
    }
}

namespace DataPipeline.Application.Contracts.OrgaizationUnits
{
    public interface IHdOrganizationUnitLookupAppService
    {
        Task<List<MakerOrganizationUnit>> GetLookAsync();

        Task<List<MakerOrganizationUnit>> GetListAsync();

        /// <summary>True when the user belongs to one of the units (or, with <paramref name="includeChildren"/>, to a unit below one of them).</summary>
        Task<bool> CheckUserIsInOrganizationUnitsAsync(Guid userId, List<Guid> organizationUnitIds, bool includeChildren);
    }

    public class HdOrganizationUnitLookupAppService(IConfiguration configuration) : IHdOrganizationUnitLookupAppService, ITransientDependency
    {
        public Task<List<MakerOrganizationUnit>> GetLookAsync() => GetListAsync();

        public Task<List<MakerOrganizationUnit>> GetListAsync()
        {
            return Task.FromResult(configuration.GetMakerList<MakerOrganizationUnit>("OrganizationUnits"));
        }

        public async Task<bool> CheckUserIsInOrganizationUnitsAsync(Guid userId, List<Guid> organizationUnitIds, bool includeChildren)
        {
            var user = configuration.GetMakerList<MakerUser>("Users").FirstOrDefault(x => x.Id == userId);
            if (user == null)
            {
                return false;
            }

            var units = await GetListAsync();
            foreach (var unitId in user.OrganizationUnitIds)
            {
                Guid? current = unitId;
                while (current != null)
                {
                    if (organizationUnitIds.Contains(current.Value))
                    {
                        return true;
                    }

                    current = includeChildren ? units.FirstOrDefault(x => x.Id == current)?.ParentId : null;
                }
            }

            return false;
        }
    }
}
