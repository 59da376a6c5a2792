/*
 * Models a comment on a post with its reactions. Like and dislike counts are computed from the
 * loaded reactions and never stored.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace Community.Models
{
    public class Comment
    {
        public int Id { get; set; }
        public string Text { get; set; } = string.Empty;
        public string UserId { get; set; } = string.Empty;
        public ApplicationUser? User { get; set; }
        public int PostId { get; set; }
        public DateTime CreatedAt { get; set; }
        public ICollection<Reaction> Reactions { get; set; } = new List<Reaction>();

        /// <summary>
        /// Counts only reactions loaded into Reactions, so it reads 0 unless they were included.
        /// </summary>
        [NotMapped]
        public int LikeCount => Reactions.Count(r => r.Type == ReactionType.Like);

        [NotMapped]
        public int DislikeCount => Reactions.Count(r => r.Type == ReactionType.Dislike);
    }
}
