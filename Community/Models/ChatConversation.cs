/*
 * Models a two-person chat and its messages. Each message points at its conversation through
 * ChatId and records whether it was read, edited or deleted.
 */
namespace Community.Models
{
    /// <summary>
    /// A one-to-one conversation between ApplicationUser, who opened it, and OtherParticipant.
    /// </summary>
    public class ChatConversation
    {
        public int Id { get; set; }
        /// <summary>
        /// Defaults to empty so the key is never null before being set.
        /// </summary>
        public string ApplicationUserId { get; set; } = string.Empty;
        public ApplicationUser? ApplicationUser { get; set; }
        public string OtherParticipantId { get; set; } = string.Empty;
        public ApplicationUser? OtherParticipant { get; set; }
        public ICollection<Message> Messages { get; set; } = new List<Message>();
    }

    public class Message
    {
        public int Id { get; set; }
        public string Content { get; set; } = string.Empty;
        public DateTime SentAt { get; set; }
        public string SenderId { get; set; } = string.Empty;
        public ApplicationUser? Sender { get; set; }
        public int ChatId { get; set; }
        public ChatConversation? ChatConversation { get; set; }
        /// <summary>
        /// Set by MarkMessagesAsRead for messages the other member sent.
        /// </summary>
        public bool IsRead { get; set; }
        public bool IsEdited { get; set; }
        public bool IsDeleted { get; set; }
    }
}
