/*
 * Models group events, whether each is visible or delisted, and the users attending with when they
 * joined.
 */
namespace Community.Models
{
    public enum VisibilityStatus
    {
        Visible,
        Delisted
    }

    public class Event
    {
        public int Id { get; set; }
        public string Title { get; set; } = string.Empty;
        public DateTime EventDate { get; set; }
        public string? ImageData { get; set; }
        public int GroupId { get; set; }
        public Group? Group { get; set; }
        public string CreatorId { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to Visible, the first member.
        /// </summary>
        public VisibilityStatus VisibilityStatus { get; set; }
        public ICollection<EventAttendance> Attendees { get; set; } = new List<EventAttendance>();
    }

    public class EventAttendance
    {
        /// <summary>
        /// Together with UserId forms the key set in ApplicationDbContext.
        /// </summary>
        public int EventId { get; set; }
        public string UserId { get; set; } = string.Empty;
        public ApplicationUser? User { get; set; }
        public DateTime JoinedAt { get; set; }
    }
}
