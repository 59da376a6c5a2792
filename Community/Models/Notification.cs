/*
 * Notification stores one message for one user, with a title, text, a NotificationType, creation
 * time, read state and optional links to the post, comment, group or event it concerns.
 */
namespace Community.Models
{
    public enum NotificationType
    {
        PostLiked,
        PostDisliked,
        CommentAdded,
        CommentLiked,
        CommentDisliked,
        EventCreated
    }

    public class Notification
    {
        public int Id { get; set; }
        public string Title { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
        public string UserId { get; set; } = string.Empty;
        /// <summary>
        /// Each link is nullable on its own, so a notification may point at any mix of post,
        /// comment, group and event, or at none.
        /// </summary>
        public int? PostId { get; set; }
        public Post? Post { get; set; }
        public int? CommentId { get; set; }
        public Comment? Comment { get; set; }
        public int? GroupId { get; set; }
        public Group? Group { get; set; }
        public int? EventId { get; set; }
        public Event? Event { get; set; }
        public NotificationType Type { get; set; }
        public DateTime CreatedAt { get; set; }
        public bool IsRead { get; set; }
    }
}
