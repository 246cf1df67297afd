// Stand-in for Volo.Abp.Authorization(.Abstractions) (not served): AbpAuthorizationException, and policies (permission names) that the
// signed-in user of the sign-in stand-in always holds: every policy requires an authenticated user and nothing more.
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Options;

namespace Volo.Abp.Authorization
{
    public class AbpAuthorizationException(string? message = null) : AbpException(message);

    /// <summary>Every policy name is a permission; the user holds every permission, so it only needs to be signed in.</summary>
    public class AbpAuthorizationPolicyProvider(IOptions<AuthorizationOptions> options) : DefaultAuthorizationPolicyProvider(options)
    {
        public override async Task<AuthorizationPolicy?> GetPolicyAsync(string policyName)
            => await base.GetPolicyAsync(policyName) ?? new AuthorizationPolicyBuilder().RequireAuthenticatedUser().Build();
    }

    public static class AbpAuthorizationServiceExtensions
    {
        public static async Task CheckAsync(this IAuthorizationService authorizationService, ClaimsPrincipal principal, string policyName)
        {
            if (!(await authorizationService.AuthorizeAsync(principal, null, policyName)).Succeeded)
            {
                throw new AbpAuthorizationException("Authorization failed! Given policy has not granted: " + policyName);
            }
        }
    }
}
