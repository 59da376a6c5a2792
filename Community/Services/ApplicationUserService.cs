/*
 * Wraps ASP.NET Core Identity's UserManager to look users up by email and to save changes to an
 * ApplicationUser, logging each update attempt and any failure details.
 */
using Community.Models;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Logging;
using System.Linq;
using System.Threading.Tasks;

namespace Community.Services
{
    public class ApplicationUserService : IApplicationUserService
    {
        private readonly UserManager<ApplicationUser> _userManager;
        private readonly ILogger<ApplicationUserService> _logger;

        public ApplicationUserService(
            UserManager<ApplicationUser> userManager,
            ILogger<ApplicationUserService> logger)
        {
            _userManager = userManager;
            _logger = logger;
        }

        public async Task<ApplicationUser> GetUserByEmailAsync(string email)
        {
            return await _userManager.FindByEmailAsync(email);
        }

        /// <summary>
        /// Returns Identity's success flag instead of throwing. On failure, all error descriptions
        /// are joined with commas into one log entry, and the caller only sees false.
        /// </summary>
        public async Task<bool> UpdateUserAsync(ApplicationUser user)
        {
            _logger.LogInformation($"Updating user {user.Email} with ProfileImage: {user.ProfileImage}");
            
            var result = await _userManager.UpdateAsync(user);
            
            if (!result.Succeeded)
            {
                _logger.LogError($"Failed to update user {user.Email}: {string.Join(", ", result.Errors.Select(e => e.Description))}");
            }
            
            return result.Succeeded;
        }
    }
}
