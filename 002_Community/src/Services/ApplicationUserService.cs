/*
 * Passes user lookup by email and updates to existing users straight through to _repository.
 */
namespace Community.Services;
using Community.Data;
using Community.Models;

public partial class ApplicationUserService: IApplicationUserService
{
    // Gets the user by their email (for after they've just registered, to get the id required to create a new applicationUser object)
    public async Task<ApplicationUser> GetUserByEmailAsync(string email)
    {
        return await _repository.GetUserByEmail(email);
    }
    // Updates an existing ApplicationUser object
    public async Task<bool> UpdateUserAsync(ApplicationUser user)
    {
        // The id comes from the user object itself, so the caller must pass a user whose Id is
        // already set.
        return await _repository.UpdateUser(user.Id, user);
    }
}
