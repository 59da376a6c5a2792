/*
 * Reads and writes users, chats, messages and comments through a single ApplicationDbContext. Each
 * write saves immediately with SaveChangesAsync, so the methods need no particular call order.
 * Chat lookups treat the two participants symmetrically, so who opened a conversation never
 * matters to callers.
 */
using Community.Models;
using Microsoft.EntityFrameworkCore;

namespace Community.Data
{
    /// <summary>
    /// The users, conversations, messages and comments that ChatService and CommentService read and
    /// write, over the circuit's ApplicationDbContext.
    /// </summary>
    public class CommunityRepository
    {
        private readonly ApplicationDbContext _context;

        public CommunityRepository(ApplicationDbContext context)
        {
            _context = context;
        }

        /// <summary>
        /// Every user but currentUserId whose name or e-mail contains searchTerm.
        /// </summary>
        public async Task<List<ApplicationUser>> GetAllUsersAsync(string currentUserId, string searchTerm)
        {
            // The current user is always excluded, even with no search term.
            var users = _context.Users.Where(u => u.Id != currentUserId);
            if (!string.IsNullOrWhiteSpace(searchTerm))
            {
                // The term and both fields are lowercased, so " Ann " matches "Joanna".
                var term = searchTerm.Trim().ToLower();
                users = users.Where(u => (u.FullName != null && u.FullName.ToLower().Contains(term)) ||
                                         (u.Email != null && u.Email.ToLower().Contains(term)));
            }
            // Users with no full name sort by e-mail.
            return await users.OrderBy(u => u.FullName ?? u.Email).ToListAsync();
        }

        /// <summary>
        /// The conversation between the two users, whichever of them opened it.
        /// </summary>
        public async Task<ChatConversation?> GetChatAsync(string userId1, string userId2)
        {
            // Both participant orders are tried, so at most one query is needed for either
            // direction.
            return await _context.ChatConversations.FirstOrDefaultAsync(c =>
                (c.ApplicationUserId == userId1 && c.OtherParticipantId == userId2) ||
                (c.ApplicationUserId == userId2 && c.OtherParticipantId == userId1));
        }

        public async Task<ChatConversation?> GetChatAsync(int chatId)
        {
            // Looks up by primary key; null when no chat has this id.
            return await _context.ChatConversations.FindAsync(chatId);
        }

        public async Task<ApplicationUser?> GetUser(string userId)
        {
            return await _context.Users.FindAsync(userId);
        }

        public async Task AddChatAsync(ChatConversation chat)
        {
            _context.ChatConversations.Add(chat);
            await _context.SaveChangesAsync();
        }

        public async Task<List<ChatConversation>> GetUserChats(string userId)
        {
            // Both participants are included so either side's name can be shown.
            return await _context.ChatConversations
                .Include(c => c.ApplicationUser)
                .Include(c => c.OtherParticipant)
                .Where(c => c.ApplicationUserId == userId || c.OtherParticipantId == userId)
                .ToListAsync();
        }

        /// <summary>
        /// The chat's messages oldest first, each with its sender.
        /// </summary>
        public async Task<List<Message>> GetMessagesInChat(int chatId)
        {
            return await _context.Messages
                .Include(m => m.Sender)
                .Where(m => m.ChatId == chatId)
                .OrderBy(m => m.SentAt)
                .ToListAsync();
        }

        public async Task AddMessageAsync(Message message)
        {
            _context.Messages.Add(message);
            await _context.SaveChangesAsync();
        }

        /// <summary>
        /// Marks the messages that the other member sent in this chat as read by userId.
        /// </summary>
        public async Task<bool> MarkMessagesAsRead(int chatId, string userId)
        {
            // Only messages from the other member that are still unread are loaded and flagged.
            var unread = await _context.Messages
                .Where(m => m.ChatId == chatId && m.SenderId != userId && !m.IsRead)
                .ToListAsync();
            foreach (var message in unread)
            {
                message.IsRead = true;
            }
            await _context.SaveChangesAsync();
            // Always true, including when nothing was unread.
            return true;
        }

        /// <summary>
        /// Unread messages sent to userId across all of their chats.
        /// </summary>
        public async Task<int> GetUnreadMessageCount(string userId)
        {
            // Counts messages not sent by userId in chats where userId is either participant.
            return await _context.Messages.CountAsync(m =>
                !m.IsRead && m.SenderId != userId &&
                (m.ChatConversation!.ApplicationUserId == userId || m.ChatConversation.OtherParticipantId == userId));
        }

        public async Task<List<Comment>> GetCommentsForPost(int postId)
        {
            // Oldest first, with user and reactions loaded so LikeCount and DislikeCount are
            // correct.
            return await _context.Comments
                .Include(c => c.User)
                .Include(c => c.Reactions)
                .Where(c => c.PostId == postId)
                .OrderBy(c => c.CreatedAt)
                .ToListAsync();
        }

        public async Task<Comment> AddComment(Comment comment)
        {
            _context.Comments.Add(comment);
            await _context.SaveChangesAsync();
            return comment;
        }

        public async Task<Comment?> GetComment(int id)
        {
            return await _context.Comments
                .Include(c => c.User)
                .Include(c => c.Reactions)
                .FirstOrDefaultAsync(c => c.Id == id);
        }

        /// <summary>
        /// Copies the text onto the stored comment; null when no comment has this id.
        /// </summary>
        public async Task<Comment?> UpdateComment(int id, Comment comment)
        {
            // Only Text is copied; author, post and creation time are kept.
            var existing = await _context.Comments.FindAsync(id);
            if (existing == null)
                return null;

            existing.Text = comment.Text;
            await _context.SaveChangesAsync();
            return existing;
        }

        public async Task DeleteComment(int id)
        {
            // Does nothing for an unknown id; the comment's reactions go with it by cascade.
            var comment = await _context.Comments.FindAsync(id);
            if (comment != null)
            {
                _context.Comments.Remove(comment);
                await _context.SaveChangesAsync();
            }
        }
    }
}
