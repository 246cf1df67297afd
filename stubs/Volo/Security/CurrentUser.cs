// Stand-in for Volo.Abp.Security + Volo.Abp.Users.Abstractions (not served): the signed-in user is the one named by the "CurrentUser" configuration section {Id, UserName, Name, SurName}; it holds every permission.
using System.Security.Claims;
using Microsoft.Extensions.Configuration;
using Volo.Abp.DependencyInjection;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Security.Claims;

namespace Volo.Abp.Security.Claims
{
    public static class AbpClaimTypes
    {
        public const string UserId = ClaimTypes.NameIdentifier;
        public const string UserName = ClaimTypes.Name;
        public const string Name = ClaimTypes.GivenName;
        public const string SurName = ClaimTypes.Surname;
        public const string TenantId = "tenantid";
    }

    public interface ICurrentPrincipalAccessor
    {
        ClaimsPrincipal Principal { get; }
        IDisposable Change(ClaimsPrincipal principal);
    }

    public class ConfiguredCurrentPrincipalAccessor(IConfiguration configuration, ICurrentTenant currentTenant) : ICurrentPrincipalAccessor, ISingletonDependency
    {
        private static readonly AsyncLocal<ClaimsPrincipal?> Changed = new();

        public ClaimsPrincipal Principal => Changed.Value ?? CreateConfiguredPrincipal();

        public IDisposable Change(ClaimsPrincipal principal)
        {
            var parent = Changed.Value;
            Changed.Value = principal;
            return new DisposeAction(() => Changed.Value = parent);
        }

        private ClaimsPrincipal CreateConfiguredPrincipal()
        {
            var section = configuration.GetSection("CurrentUser");
            if (string.IsNullOrEmpty(section["Id"]))
            {
                return new ClaimsPrincipal(new ClaimsIdentity());
            }

            var claims = new List<Claim> { new(AbpClaimTypes.UserId, section["Id"]!) };
            void Add(string type, string? value) { if (!string.IsNullOrEmpty(value)) claims.Add(new Claim(type, value)); }
            Add(AbpClaimTypes.UserName, section["UserName"]);
            Add(AbpClaimTypes.Name, section["Name"]);
            Add(AbpClaimTypes.SurName, section["SurName"]);
            Add(AbpClaimTypes.TenantId, currentTenant.Id?.ToString());
            return new ClaimsPrincipal(new ClaimsIdentity(claims, "Configuration", AbpClaimTypes.UserName, ClaimTypes.Role));
        }
    }
}

namespace Volo.Abp.Users
{
    public interface ICurrentUser
    {
        bool IsAuthenticated { get; }
        Guid? Id { get; }
        string? UserName { get; }
        string? Name { get; }
        string? SurName { get; }
        Guid? TenantId { get; }
        Claim? FindClaim(string claimType);
    }

    public class CurrentUser(ICurrentPrincipalAccessor principalAccessor) : ICurrentUser, ITransientDependency
    {
        public bool IsAuthenticated => Id.HasValue;
        public Guid? Id => Guid.TryParse(FindClaim(AbpClaimTypes.UserId)?.Value, out var id) ? id : null;
        public string? UserName => FindClaim(AbpClaimTypes.UserName)?.Value;
        public string? Name => FindClaim(AbpClaimTypes.Name)?.Value;
        public string? SurName => FindClaim(AbpClaimTypes.SurName)?.Value;
        public Guid? TenantId => Guid.TryParse(FindClaim(AbpClaimTypes.TenantId)?.Value, out var id) ? id : null;
        public Claim? FindClaim(string claimType) => principalAccessor.Principal.Claims.FirstOrDefault(c => c.Type == claimType);
    }

    public static class CurrentUserExtensions
    {
        public static Guid GetId(this ICurrentUser currentUser)
        {
            return currentUser.Id ?? throw new AbpException("Current user Id is not available!");
        }
    }
}
