/*
 * Runs a real-time chat page over SignalR. On initialization it checks for a signed-in user, opens
 * a hub connection to /chathub and subscribes to ReceiveMessage, which appends each incoming
 * message to the in-memory list and re-renders. Send adds the user's own message to the list
 * locally and then pushes it to the hub with SendMessage. The connection is built only after the
 * user check passes, so hubConnection stays null for anonymous visitors, and both Send and
 * DisposeAsync test for that before using it.
 */
using Community.Models;
using Community.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.SignalR.Client;

namespace Community.Pages
{
    [Route("/chat")]
    public partial class Chat : ComponentBase, IAsyncDisposable
    {

        private HubConnection? hubConnection;
        private List<Message> messages = new List<Message>();
        private string? userInput;
        /// <summary>
        /// Set only after StartAsync succeeds; a failed start leaves it false, and then Send does
        /// nothing.
        /// </summary>
        private bool isConnected;

        protected override async Task OnInitializedAsync()
        {
            // Get current user from authentication state
            var authState = await authStateTask;
            var user = await userManager.GetUserAsync(authState.User);
            if (user == null)
            {
                // Returning here skips the hub setup entirely, so this component never gets a
                // connection.
                navigationManager.NavigateTo("/login?returnUrl=/chat");
                return;
            }
            hubConnection = new HubConnectionBuilder()
            .WithUrl(navigationManager.ToAbsoluteUri("/chathub"))
            .WithAutomaticReconnect()
            .Build();

            // Handler runs on a SignalR thread, so the list change and the re-render are
            // marshalled through InvokeAsync.
            hubConnection.On<string, string, string, DateTime>("ReceiveMessage", (id,name, message, time) => InvokeAsync(() =>
            {
                messages.Add(new Message
                {
                    SenderId = id,
                    SenderName = name,
                    Content = message,
                    SentAt = time
                });
                StateHasChanged();
            }));

            try
            {
                await hubConnection.StartAsync();
                isConnected = true;
            }
            catch (Exception ex)
            {
                // The failure is only logged; the page still renders, with isConnected left false.
                Console.WriteLine($"Error connecting to chat hub: {ex.Message}");
            }
        }

        private async Task Send()
        {
            if (hubConnection is not null && isConnected && !string.IsNullOrWhiteSpace(userInput))
            {
                var authState = await authStateTask;
                var user = await userManager.GetUserAsync(authState.User);
                if (user == null)
                    return;
                var senderName = user.FirstName;
                var senderId = user.Id;
                var content = userInput;
                // The input is cleared before the awaited send so the box empties right away.
                userInput = null;
                messages.Add(new Message
                {
                    SenderId = senderId,
                    SenderName = senderName,
                    Content = content,
                    SentAt = DateTime.Now,
                    GroupId = null, 
                });
                // The arguments go in the order name, content, id, unlike the id, name, message,
                // time order that ReceiveMessage delivers.
                await hubConnection.SendAsync("SendMessage", senderName, content, senderId);
            }
        }

        public async ValueTask DisposeAsync()
        {
            if (hubConnection is not null)
            {
                await hubConnection.DisposeAsync();
            }
        }
    }
}
