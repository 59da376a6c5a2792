/*
 * Post holds one user's post, optionally inside a group, with edit and deletion timestamps,
 * optional media, an optional questionnaire, and its comments and reactions; the like and dislike
 * totals are worked out from the loaded reactions rather than stored.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace Community.Models
{
    public class Post
    {
        public int Id { get; set; }
        public string Text { get; set; } = string.Empty;
        public string UserId { get; set; } = string.Empty;
        public ApplicationUser? User { get; set; }
        public int? GroupId { get; set; }
        public Group? Group { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime? UpdatedAt { get; set; }
        public bool IsDeleted { get; set; }
        public DateTime? DeletedAt { get; set; }
        public string? MediaData { get; set; }
        public string? MediaType { get; set; }
        public Questionnaire? Questionnaire { get; set; }
        public ICollection<Comment> Comments { get; set; } = new List<Comment>();
        public ICollection<Reaction> Reactions { get; set; } = new List<Reaction>();

        /// <summary>
        /// NotMapped keeps these counts out of the database; they count only reactions loaded into
        /// Reactions, so both read 0 when that collection was not loaded.
        /// </summary>
        [NotMapped]
        public int LikeCount => Reactions.Count(r => r.Type == ReactionType.Like);

        [NotMapped]
        public int DislikeCount => Reactions.Count(r => r.Type == ReactionType.Dislike);
    }
}
