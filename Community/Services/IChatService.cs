/*
 * Contract for one-to-one chats: searching users other than the current one, getting or creating
 * the chat for a pair, listing a user's chats and a chat's messages, sending, marking read and
 * counting unread messages.
 */
using Community.Models;

namespace Community.Services
{
    public interface IChatService
    {
        Task<List<ApplicationUser>> GetAllUsersAsync(string currentUserId, string searchTerm = "");
        Task<ChatConversation> GetOrCreateChatAsync(string userId1, string userId2);
        Task<List<ChatConversation>> GetUserChatsAsync(string userId);
        Task<List<Message>> GetChatMessagesAsync(int chatId);
        Task<Message> SendMessageAsync(string senderId, int chatId, string content);
        Task<bool> MarkMessagesAsReadAsync(int chatId, string userId);
        Task<int> GetUnreadMessageCountAsync(string userId);
    }
}
