/*
 * Contract for finding a user by email and saving changes to a user.
 */
using Community.Models;

namespace Community.Services
{
    public interface IApplicationUserService
    {
        Task<ApplicationUser> GetUserByEmailAsync(string email);
        Task<bool> UpdateUserAsync(ApplicationUser user);
    }
}
