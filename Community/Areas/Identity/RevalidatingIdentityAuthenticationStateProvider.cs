using Community.Models;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Server;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.DependencyInjection;

namespace Community.Areas.Identity;

// This is a server-side AuthenticationStateProvider that revalidates the security stamp for the connected user
// every 30 minutes an interactive circuit is connected.
public partial class RevalidatingIdentityAuthenticationStateProvider<TUser>
    : RevalidatingServerAuthenticationStateProvider where TUser : class
{
    /// <summary>
    /// The base class calls ValidateAuthenticationStateAsync on this interval while a circuit stays
    /// connected; a shorter value means more database lookups per user.
    /// </summary>
    protected override TimeSpan RevalidationInterval => TimeSpan.FromMinutes(30);

    protected override async Task<bool> ValidateAuthenticationStateAsync(
        AuthenticationState authenticationState, CancellationToken cancellationToken)
    {
        // The provider outlives a request, so a fresh scope is opened per check to get a
        // UserManager and its store; disposing it releases that context each time.
        await using var scope = _scopeFactory.CreateAsyncScope();
        var userManager = scope.ServiceProvider.GetRequiredService<UserManager<TUser>>();
        // A false result makes the base class replace the state with an anonymous user, signing
        // the circuit out.
        return await ValidateSecurityStampAsync(userManager, authenticationState.User);
    }
}
