/*
 * Reaction records a user's like or dislike on a post or a comment, chosen by which nullable id is
 * set.
 */
namespace Community.Models
{
    public enum ReactionType
    {
        Like,
        Dislike
    }

    public class Reaction
    {
        public int Id { get; set; }
        public int? PostId { get; set; }
        public int? CommentId { get; set; }
        public string UserId { get; set; } = string.Empty;
        public ReactionType Type { get; set; }
        public DateTime CreatedAt { get; set; }
    }
}
