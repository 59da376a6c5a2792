/*
 * Adds optional profile fields to the Identity user: full name, image, biography and birthday.
 */
using Microsoft.AspNetCore.Identity;

namespace Community.Models
{
    public class ApplicationUser : IdentityUser
    {
        public string? FullName { get; set; }
        public string? ProfileImage { get; set; }
        public string? Bio { get; set; }
        public DateTime? Birthday { get; set; }
    }
}
