// Stands in for Jalrizo.Shared.Identity (the maker's identity helpers): users and their organization units from the host configuration.
using MakerStubs;
using Microsoft.Extensions.Configuration;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Modularity;

namespace Jalrizo.Shared.Identity
{
    public class JalrizoSharedIdentityModule : AbpModule
    {
    }
}

namespace Jalrizo.Shared.Identity.Users
{
    public interface IIdentityUserHelper
    {
        Task<MakerUser?> FindByIdAsync(Guid id);

        /// <summary>The organization unit the user works in now (the first of the user's units); null if none.</summary>
        Task<MakerOrganizationUnit?> GetUserCurrentOrganizationUnitAsync(Guid userId);
    }

    public class IdentityUserHelper(IConfiguration configuration) : IIdentityUserHelper, ITransientDependency
    {
        public Task<MakerUser?> FindByIdAsync(Guid id)
        {
            return Task.FromResult(configuration.GetMakerList<MakerUser>("Users").FirstOrDefault(x => x.Id == id));
        }

        public async Task<MakerOrganizationUnit?> GetUserCurrentOrganizationUnitAsync(Guid userId)
        {
            var user = await FindByIdAsync(userId);
            return user == null
                ? null
                : configuration.GetMakerList<MakerOrganizationUnit>("OrganizationUnits")
                    .FirstOrDefault(x => user.OrganizationUnitIds.Contains(x.Id));
        }
    }
}
