/*
 * Checks whether a signed-in principal still matches the identity store, using identity options
 * captured at construction. The user must still be found. Where the store supports security
 * stamps, the principal's stamp claim must equal the stored stamp, so changing the stored stamp
 * invalidates older principals.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Options;

namespace Community.Areas.Identity;

public partial class RevalidatingIdentityAuthenticationStateProvider<TUser>
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IdentityOptions _options;

    public RevalidatingIdentityAuthenticationStateProvider(
        ILoggerFactory loggerFactory,
        IServiceScopeFactory scopeFactory,
        IOptions<IdentityOptions> optionsAccessor)
        : base(loggerFactory)
    {
        _scopeFactory = scopeFactory;
        // Options are read once here, so the stamp claim type is fixed for the provider's
        // lifetime.
        _options = optionsAccessor.Value;
    }

    /// <summary>
    /// True while the user still exists and, where the store keeps security stamps, the stamp in
    /// the principal is the stored one.
    /// </summary>
    private async Task<bool> ValidateSecurityStampAsync(UserManager<TUser> userManager, ClaimsPrincipal principal)
    {
        var user = await userManager.GetUserAsync(principal);
        if (user == null)
        {
            return false;
        }
        // Stores without stamp support accept any user that still exists.
        if (!userManager.SupportsUserSecurityStamp)
        {
            return true;
        }
        // Null when the principal carries no stamp claim.
        var principalStamp = principal.FindFirstValue(_options.ClaimsIdentity.SecurityStampClaimType);
        var userStamp = await userManager.GetSecurityStampAsync(user);
        return principalStamp == userStamp;
    }
}
