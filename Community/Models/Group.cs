/*
 * Data shape for a community group: an owner referenced by id and navigation, a join code,
 * optional image data, and separate member and moderator lists of users, with Group_Member pairing
 * a group id with a user id.
 */
namespace Community.Models
{
    public class Group
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public bool IsPrivate { get; set; }
        public string? ImageData { get; set; }
        public string JoinCode { get; set; } = string.Empty;
        public string OwnerId { get; set; } = string.Empty;
        public ApplicationUser? Owner { get; set; }
        public ICollection<ApplicationUser> Members { get; set; } = new List<ApplicationUser>();
        /// <summary>
        /// Moderators is a collection of its own, so nothing here makes a moderator also a member.
        /// </summary>
        public ICollection<ApplicationUser> Moderators { get; set; } = new List<ApplicationUser>();
    }

    /// <summary>
    /// The join row behind Group.Members.
    /// </summary>
    public class Group_Member
    {
        public int GroupId { get; set; }
        public string UserId { get; set; } = string.Empty;
    }
}
