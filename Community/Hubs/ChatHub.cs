using Microsoft.AspNetCore.SignalR;

namespace Community.Hubs
{
    /// <summary>
    /// Live delivery for the chat page: each open conversation joins the group chat_{chatId}, and a
    /// sent message reaches the other connections in that group.
    /// </summary>
    public class ChatHub : Hub
    {
        public Task JoinChat(int chatId) =>
            Groups.AddToGroupAsync(Context.ConnectionId, $"chat_{chatId}");

        public Task LeaveChat(int chatId) =>
            Groups.RemoveFromGroupAsync(Context.ConnectionId, $"chat_{chatId}");

        /// <summary>
        /// The sender's own window has already added the stored message, so only the others in the
        /// chat receive it.
        /// </summary>
        public Task SendChatMessage(int chatId, string recipientId, string content, string senderName, string senderId) =>
            Clients.OthersInGroup($"chat_{chatId}").SendAsync("ReceiveChatMessage", content, senderName, senderId);
    }
}
