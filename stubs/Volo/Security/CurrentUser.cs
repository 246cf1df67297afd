// Stand-in for Volo.Abp.Security + Volo.Abp.Users.Abstractions (not served): the signed-in user is the one named by the "CurrentUser" configuration section {Id, UserName, Name, SurName}; it holds every permission.
using System.Security.Claims;
using Microsoft.Extensions.Configuration;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Security.Claims;

namespace Volo.Abp.Security.Claims
{
    public static class AbpClaimTypes
    {
        public const string UserId = ClaimTypes.NameIdentifier;
        public const string UserName = ClaimTypes.Name;
        public const string Name = ClaimTypes.GivenName;
        public const string SurName = ClaimTypes.Surname;
    }

    public interface ICurrentPrincipalAccessor
    {
        ClaimsPrincipal Principal { get; }
    }

    public class ConfiguredCurrentPrincipalAccessor(IConfiguration configuration) : ICurrentPrincipalAccessor, ISingletonDependency
    {
        public ClaimsPrincipal Principal
        {
            get
            {
                // The principal is rebuilt from configuration on each read; ABP's accessor gives
                // the principal of the current request or thread.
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
                return new ClaimsPrincipal(new ClaimsIdentity(claims, "Configuration", AbpClaimTypes.UserName, ClaimTypes.Role));
            }
        }
    }
}

namespace Volo.Abp.Users
{
    public interface ICurrentUser
    {
        Guid? Id { get; }
        string? UserName { get; }
        string? Name { get; }
        string? SurName { get; }
    }

    public class CurrentUser(ICurrentPrincipalAccessor principalAccessor) : ICurrentUser, ITransientDependency
    {
        public Guid? Id => Guid.TryParse(FindClaim(AbpClaimTypes.UserId)?.Value, out var id) ? id : null;
        public string? UserName => FindClaim(AbpClaimTypes.UserName)?.Value;
        public string? Name => FindClaim(AbpClaimTypes.Name)?.Value;
        public string? SurName => FindClaim(AbpClaimTypes.SurName)?.Value;
        private Claim? FindClaim(string claimType) => principalAccessor.Principal.Claims.FirstOrDefault(c => c.Type == claimType);
    }

    public static class CurrentUserExtensions
    {
        public static Guid GetId(this ICurrentUser currentUser)
        {
            return currentUser.Id ?? throw new AbpException("Current user Id is not available!");
        }
    }
}
