/*
 * Chat operations that delegate to _repository: listing users, finding or creating a two-person
 * conversation, listing chats and messages, sending messages, marking them read and counting
 * unread ones. GetOrCreateChatAsync returns the stored conversation for a pair when one exists and
 * otherwise builds and saves a new one. SendMessageAsync looks up the chat and the sender, builds
 * an unread and unedited message stamped in UTC, stores it and returns it.
 */
using Community.Data;
using Community.Models;
using Microsoft.AspNetCore.SignalR;

namespace Community.Services
{
    public partial class ChatService : IChatService
    {
        // gets all users an admin can view
        public async Task<List<ApplicationUser>> GetAllUsersAsync(string currentUserId, string searchTerm = "")
        {
            return await _repository.GetAllUsersAsync(currentUserId, searchTerm);
        }

        // Gets or creates a chat
        public async Task<ChatConversation> GetOrCreateChatAsync(string userId1, string userId2)
        {
            // Check if a chat exists bewteen the two users (in both directions due to different chat types)
            var existingChat = await _repository.GetChatAsync(userId1, userId2);
            // When a conversation already exists for this pair it is returned as is, so a second
            // one is never created for the same users.
            if (existingChat != null)
            {
                return existingChat;
            }

            // If the chat doesn't exist, get the Users and create a new chat
            var user1 = await _repository.GetUser(userId1);
            // The argument order decides the roles: userId1 becomes ApplicationUser and userId2
            // becomes OtherParticipant in the new chat.
            var user2 = await _repository.GetUser(userId2);
            // Messages starts as an empty list, so callers can enumerate the new chat's messages
            // right away.
            var newChat = new ChatConversation
            {
                ApplicationUser = user1,
                OtherParticipant = user2,
                Messages = new List<Message>()
            };
            // Add the new chat
            await _repository.AddChatAsync(newChat);
            // return the new chat
            return newChat;
        }

        // gets a list of all chats
        public async Task<List<ChatConversation>> GetUserChatsAsync(string userId)
        {
            return await _repository.GetUserChats(userId);
        }

        // gets a list of all the messages in a chat
        public async Task<List<Message>> GetChatMessagesAsync(int chatId)
        {
            return await _repository.GetMessagesInChat(chatId);
        }

        // sends a chat message
        public async Task<Message> SendMessageAsync(string senderId, int chatId, string content)
        {
            // creates a new messag
            var chat = await _repository.GetChatAsync(chatId);

            // Both SenderId and the Sender object are set. SentAt uses UTC, and the read, edited
            // and deleted flags all start false.
            var message = new Message {
                SentAt = DateTime.UtcNow,
                Content = content,
                SenderId = senderId,
                Sender = await _repository.GetUser(senderId),
                ChatConversation = chat,
                IsRead = false,
                IsEdited = false,
                IsDeleted = false
            };

            // sends the message
            await _repository.AddMessageAsync(message);

            // The caller gets back the same instance that was passed to AddMessageAsync.
            return message;
        }

        // marks messages as read
        public async Task<bool> MarkMessagesAsReadAsync(int chatId, string userId)
        {
            return await _repository.MarkMessagesAsRead(chatId, userId);
        }

        // gets the total of all unread messages for the notification bubble in the chat button
        public async Task<int> GetUnreadMessageCountAsync(string userId)
        {
            return await _repository.GetUnreadMessageCount(userId);
        }
    }
}
