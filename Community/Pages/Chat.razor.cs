/*
 * Renders the /chat page by building its render tree in code: a user search box, a list of user
 * cards, and a modal conversation window for the chosen user. On initialization it reads the
 * signed-in user from the authentication state, loads the user list through IChatService, and then
 * opens a SignalR hub connection whose incoming-message handler appends to the open conversation.
 * Clicking a card fetches or creates the chat, loads its messages, marks them read and joins the
 * hub group; closing the modal leaves the group and resets the modal state. Sending stores the
 * message first and then forwards it over the hub. Disposal sets a flag that stops an
 * initialization still in progress from opening a connection.
 */
using Community.Models;
using Community.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.JSInterop;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using System;

namespace Community.Pages
{
    /// <summary>
    /// Routable component whose markup comes entirely from BuildRenderTree; it implements
    /// IAsyncDisposable so the hub connection is disposed when the page is left.
    /// </summary>
    [Route("/chat")]
    public class Chat : ComponentBase, IAsyncDisposable
    {
        /// <summary>
        /// Shown for any list, header or message avatar whose ProfileImage is null or empty.
        /// </summary>
        private const string DefaultProfileImage = "/images/default-profile.png";

        [Inject]
        private IJSRuntime JSRuntime { get; set; }

        [Inject]
        private NavigationManager NavigationManager { get; set; }

        [Inject]
        private IChatService ChatService { get; set; }

        [Inject]
        private AuthenticationStateProvider AuthenticationStateProvider { get; set; }

        /// <summary>
        /// Used only by the hub message handler, to resolve a fresh IChatService in a scope of its
        /// own instead of the injected ChatService.
        /// </summary>
        [Inject]
        private IServiceScopeFactory ScopeFactory { get; set; }

        /// <summary>
        /// Holds the result of the last LoadUsers call; each search replaces the whole list rather
        /// than merging into it.
        /// </summary>
        private List<ApplicationUser> users = new List<ApplicationUser>();
        /// <summary>
        /// Taken from the NameIdentifier claim, or null if that claim is absent; compared with
        /// message SenderId and hub senderId to tell the user's own messages from others.
        /// </summary>
        private string currentUserId;
        /// <summary>
        /// After an authenticated initialization this holds either the matching user from the
        /// service or a placeholder that carries only Id.
        /// </summary>
        private ApplicationUser currentUser;
        /// <summary>
        /// selectedUser and currentChat are set by OpenChatModal (selectedUser before the chat
        /// lookup, currentChat after it) and cleared together by CloseChatModal; the modal renders
        /// only while both are set and showChatModal is true.
        /// </summary>
        private ApplicationUser selectedUser;
        private ChatConversation currentChat;
        private string searchTerm = "";
        /// <summary>
        /// Starts true, so a render that happens before OnInitializedAsync finishes shows the
        /// spinner instead of the "No users found" alert.
        /// </summary>
        private bool loading = true;
        /// <summary>
        /// Raised only after the chat's messages are loaded; the hub handler checks it before
        /// appending incoming messages.
        /// </summary>
        private bool showChatModal = false;
        private List<Message> messages = new List<Message>();
        private string newMessage = "";

        // SignalR connection
        private HubConnection hubConnection;
        /// <summary>
        /// Set by DisposeAsync and checked in OnInitializedAsync after its awaits, before any hub
        /// connection is created.
        /// </summary>
        private bool disposed;

        /// <summary>
        /// Worked example: null or "" gives "/images/default-profile.png"; any other value,
        /// including whitespace, is returned unchanged.
        /// </summary>
        private static string ProfileImageOrDefault(string profileImage)
        {
            return string.IsNullOrEmpty(profileImage) ? DefaultProfileImage : profileImage;
        }

        /// <summary>
        /// Sequence numbers are fixed literals, so the renderer's diff can match frames from one
        /// render to the next; frames emitted inside a loop reuse the same numbers for each item.
        /// Every OpenElement or OpenComponent must be matched by a CloseElement or CloseComponent
        /// in the same nesting order, or the tree becomes malformed.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The stylesheet link is written as raw markup on every render, ahead of the page
            // content.
            builder.AddMarkupContent(0, "<link href=\"css/chat.css\" rel=\"stylesheet\">\r\n\r\n");

            builder.OpenComponent<PageTitle>(1);
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(titleBuilder =>
            {
                titleBuilder.AddContent(3, "Chat - Community");
            }));
            builder.CloseComponent();
            builder.AddMarkupContent(4, "\r\n\r\n");

            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "container");
            builder.AddMarkupContent(7, "<div class=\"row mb-4\"><div class=\"col\"><h1>Chat</h1>\r\n            <p>Start a conversation with someone from the community.</p></div></div>\r\n\r\n    ");

            // Search bar
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "row mb-3");
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "col");
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "input-group");

            // The search input and the message input share the same two-way binding pattern: value
            // is written from the field, and oninput writes the text back into the field on each
            // keystroke.
            builder.OpenElement(14, "input");
            builder.AddAttribute(15, "type", "text");
            builder.AddAttribute(16, "class", "form-control");
            builder.AddAttribute(17, "placeholder", "Search users...");
            // HandleSearch runs on every key release in the box, not only on Enter, so each key
            // press queries the service again.
            builder.AddAttribute(18, "onkeyup", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleSearch));
            builder.AddAttribute(19, "value", BindConverter.FormatValue(searchTerm));
            // Browsers fire input before keyup, so searchTerm already holds the new text by the
            // time the keyup handler reloads the list.
            builder.AddAttribute(20, "oninput", EventCallback.Factory.CreateBinder(this, value => searchTerm = value, searchTerm));
            // Marks value as an attribute the browser itself changes, so the renderer writes the
            // DOM value back whenever the field is changed from code.
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(21, "\r\n                ");

            builder.OpenElement(22, "button");
            builder.AddAttribute(23, "class", "btn btn-primary");
            builder.AddAttribute(24, "type", "button");
            builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleSearch));
            builder.AddMarkupContent(26, "<i class=\"bi bi-search\"></i> Search\r\n                ");
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // User list
            if (loading)
            {
                // Shown on the first load and also during a search, because an async event handler
                // triggers a render at its first await, while loading is true.
                builder.AddMarkupContent(27, "<div class=\"text-center my-5\"><div class=\"spinner-border\" role=\"status\"><span class=\"visually-hidden\">Loading...</span></div></div>");
            }
            else if (users.Count == 0)
            {
                // Shown when the last load returned no users for the current searchTerm.
                builder.AddMarkupContent(28, "<div class=\"alert alert-info\">\r\n            No users found. Try a different search term.\r\n        </div>");
            }
            else
            {
                builder.OpenElement(29, "div");
                builder.AddAttribute(30, "class", "user-list");
                // Each card's click lambda captures its own user through the foreach variable, so
                // clicking a card opens that particular user's chat.
                foreach (var user in users)
                {
                    builder.OpenElement(31, "div");
                    builder.AddAttribute(32, "class", "card mb-2 user-card");
                    builder.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenChatModal(user)));
                    builder.OpenElement(34, "div");
                    builder.AddAttribute(35, "class", "card-body d-flex align-items-center");

                    builder.OpenElement(36, "img");
                    builder.AddAttribute(37, "src", ProfileImageOrDefault(user.ProfileImage));
                    builder.AddAttribute(38, "alt", user.FullName);
                    builder.AddAttribute(39, "class", "rounded-circle me-3");
                    builder.AddAttribute(40, "width", "48");
                    builder.AddAttribute(41, "height", "48");
                    // no-referrer and anonymous CORS are set on every avatar image, so hosts
                    // serving profile images receive neither a referrer nor credentials.
                    builder.AddAttribute(42, "referrerpolicy", "no-referrer");
                    builder.AddAttribute(43, "crossorigin", "anonymous");
                    builder.CloseElement();
                    builder.AddMarkupContent(44, "\r\n                        ");

                    builder.OpenElement(45, "div");
                    builder.OpenElement(46, "h5");
                    builder.AddAttribute(47, "class", "mb-1");
                    builder.AddContent(48, user.FullName);
                    builder.CloseElement();
                    builder.AddMarkupContent(49, "\r\n                            ");
                    builder.OpenElement(50, "small");
                    builder.AddAttribute(51, "class", "text-muted");
                    builder.AddContent(52, user.Email);
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();

            // Chat modal
            if (showChatModal && selectedUser != null && currentChat != null)
            {
                // The modal is drawn directly with Bootstrap's "show" classes and display:block,
                // so whether it appears depends only on the component's fields and not on script
                // toggling a class.
                builder.OpenElement(53, "div");
                builder.AddAttribute(54, "class", "modal fade show");
                builder.AddAttribute(55, "style", "display: block; background-color: rgba(0,0,0,0.7);");
                builder.AddAttribute(56, "tabindex", "-1");
                builder.AddAttribute(57, "aria-modal", "true");
                builder.AddAttribute(58, "role", "dialog");
                builder.OpenElement(59, "div");
                builder.AddAttribute(60, "class", "modal-dialog modal-lg");
                builder.OpenElement(61, "div");
                builder.AddAttribute(62, "class", "modal-content");
                builder.AddAttribute(63, "style", "background-color: #2d2d2d; color: white;");

                // Header
                builder.OpenElement(64, "div");
                builder.AddAttribute(65, "class", "modal-header");
                builder.AddAttribute(66, "style", "border-color: #444;");
                builder.OpenElement(67, "div");
                builder.AddAttribute(68, "class", "d-flex align-items-center");
                builder.OpenElement(69, "img");
                builder.AddAttribute(70, "src", ProfileImageOrDefault(selectedUser.ProfileImage));
                builder.AddAttribute(71, "alt", selectedUser.FullName);
                builder.AddAttribute(72, "class", "rounded-circle me-2");
                builder.AddAttribute(73, "width", "40");
                builder.AddAttribute(74, "height", "40");
                builder.AddAttribute(75, "referrerpolicy", "no-referrer");
                builder.AddAttribute(76, "crossorigin", "anonymous");
                builder.CloseElement();
                builder.AddMarkupContent(77, "\r\n                        ");
                builder.OpenElement(78, "h5");
                builder.AddAttribute(79, "class", "modal-title");
                builder.AddContent(80, selectedUser.FullName);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(81, "\r\n                    ");
                builder.OpenElement(82, "button");
                builder.AddAttribute(83, "type", "button");
                builder.AddAttribute(84, "class", "btn-close btn-close-white");
                // The header close button is where the modal is closed in this component; it
                // leaves the hub group before clearing the state.
                builder.AddAttribute(85, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseChatModal));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(86, "\r\n                ");

                // Messages
                builder.OpenElement(87, "div");
                builder.AddAttribute(88, "class", "modal-body");
                builder.AddAttribute(89, "style", "height: 400px; overflow-y: auto;");
                // This id must match the argument ScrollToBottom passes to the JavaScript
                // function.
                builder.AddAttribute(90, "id", "chatMessagesContainer");
                if (messages.Count == 0)
                {
                    builder.AddMarkupContent(91, "<div class=\"text-center my-5 text-muted\"><p>No messages yet. Start the conversation!</p></div>");
                }
                else
                {
                    foreach (var message in messages)
                    {
                        // Compared by id: a message from the signed-in user renders on the right
                        // with currentUser's avatar, and any other renders on the left with
                        // message.Sender's avatar.
                        bool isOwnMessage = message.SenderId == currentUserId;

                        builder.OpenElement(92, "div");
                        builder.AddAttribute(93, "class", "message-container " + (isOwnMessage ? "message-right" : "message-left") + " mb-3");

                        if (!isOwnMessage)
                        {
                            builder.OpenElement(94, "img");
                            // Depends on message.Sender being populated, both for stored messages
                            // and for hub-built ones, which set Sender themselves.
                            builder.AddAttribute(95, "src", ProfileImageOrDefault(message.Sender.ProfileImage));
                            builder.AddAttribute(96, "alt", message.Sender.FullName);
                            builder.AddAttribute(97, "class", "rounded-circle message-avatar");
                            builder.AddAttribute(98, "width", "32");
                            builder.AddAttribute(99, "height", "32");
                            builder.AddAttribute(100, "referrerpolicy", "no-referrer");
                            builder.AddAttribute(101, "crossorigin", "anonymous");
                            builder.CloseElement();
                        }

                        builder.OpenElement(102, "div");
                        builder.AddAttribute(103, "class", "message-bubble " + (isOwnMessage ? "message-bubble-right" : "message-bubble-left"));
                        builder.OpenElement(104, "div");
                        builder.AddAttribute(105, "class", "message-text");
                        builder.AddContent(106, message.Content);
                        builder.CloseElement();
                        builder.AddMarkupContent(107, "\r\n                                    ");
                        builder.OpenElement(108, "div");
                        builder.AddAttribute(109, "class", "message-time");
                        // ToLocalTime converts using the time zone of the process running the
                        // component and treats a value whose Kind is Unspecified as UTC; "g" gives
                        // short date plus short time in the current culture.
                        builder.AddContent(110, message.SentAt.ToLocalTime().ToString("g"));
                        builder.CloseElement();
                        builder.CloseElement();

                        if (isOwnMessage)
                        {
                            builder.OpenElement(111, "img");
                            // When currentUser is the placeholder that carries only Id,
                            // ProfileImage is unset and the default image is shown.
                            builder.AddAttribute(112, "src", ProfileImageOrDefault(currentUser.ProfileImage));
                            builder.AddAttribute(113, "alt", currentUser.FullName);
                            builder.AddAttribute(114, "class", "rounded-circle message-avatar");
                            builder.AddAttribute(115, "width", "32");
                            builder.AddAttribute(116, "height", "32");
                            builder.AddAttribute(117, "referrerpolicy", "no-referrer");
                            builder.AddAttribute(118, "crossorigin", "anonymous");
                            builder.CloseElement();
                        }

                        builder.CloseElement();
                    }
                }
                builder.CloseElement();
                builder.AddMarkupContent(119, "\r\n                ");

                // Footer
                builder.OpenElement(120, "div");
                builder.AddAttribute(121, "class", "modal-footer");
                builder.AddAttribute(122, "style", "border-color: #444;");
                builder.OpenElement(123, "div");
                builder.AddAttribute(124, "class", "input-group");
                builder.OpenElement(125, "input");
                builder.AddAttribute(126, "type", "text");
                builder.AddAttribute(127, "class", "form-control");
                builder.AddAttribute(128, "placeholder", "Type a message...");
                // Enter is handled on keydown; the input binder has already copied the text typed
                // so far into newMessage.
                builder.AddAttribute(129, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleKeyDown));
                builder.AddAttribute(130, "value", BindConverter.FormatValue(newMessage));
                builder.AddAttribute(131, "oninput", EventCallback.Factory.CreateBinder(this, value => newMessage = value, newMessage));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.AddMarkupContent(132, "\r\n                        ");
                builder.OpenElement(133, "button");
                builder.AddAttribute(134, "class", "btn btn-primary");
                builder.AddAttribute(135, "type", "button");
                builder.AddAttribute(136, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SendMessage));
                builder.AddMarkupContent(137, "\r\n                            Send\r\n                        ");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
        }

        /// <summary>
        /// Unauthenticated visitors are redirected. Otherwise the users are loaded, currentUser is
        /// resolved, and SignalR is started, in that order, so the hub handler can rely on
        /// currentUserId and currentUser already being set.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            var authState = await AuthenticationStateProvider.GetAuthenticationStateAsync();
            var user = authState.User;

            if (user.Identity.IsAuthenticated)
            {
                // The null-conditional leaves currentUserId null when the claim is missing,
                // instead of throwing.
                currentUserId = user.FindFirst(ClaimTypes.NameIdentifier)?.Value;

                // Load all users
                await LoadUsers();

                // Get current user info
                var allUsers = await ChatService.GetAllUsersAsync("", searchTerm);
                // This second query passes an empty string where LoadUsers passes currentUserId,
                // and the current user is picked out of its result by id; it still filters by
                // searchTerm, which starts empty.
                currentUser = allUsers.FirstOrDefault(u => u.Id == currentUserId);
                
                // The placeholder keeps currentUser non-null, because rendering the user's own
                // messages and SendMessage both read it.
                if (currentUser == null)
                {
                    // In case current user is not in the list
                    currentUser = new ApplicationUser { Id = currentUserId };
                }

                // Setup SignalR connection, unless the page was left while the users loaded
                if (!disposed) await SetupSignalRConnection();
            }
            else
            {
                // forceLoad true makes the browser request the login page from the server instead
                // of routing inside the app.
                NavigationManager.NavigateTo("/Identity/Account/Login", true);
            }
        }

        /// <summary>
        /// Any failure while building or starting the connection is logged and swallowed, leaving
        /// hubConnection either null or not Connected. OpenChatModal, CloseChatModal and
        /// SendMessage all check State first, so chatting still works through the service, only
        /// without live updates.
        /// </summary>
        private async Task SetupSignalRConnection()
        {
            try
            {
                // WithAutomaticReconnect retries after a dropped connection; while it reconnects,
                // State is Reconnecting, so the Connected checks elsewhere skip their hub calls.
                hubConnection = new HubConnectionBuilder()
                    .WithUrl(NavigationManager.ToAbsoluteUri("/chathub"))
                    .WithAutomaticReconnect()
                    .Build();

                Console.WriteLine("SignalR hub connection created");

                // Register handler for incoming chat messages; it runs on the renderer's dispatcher,
                // so it never changes the list or reads selectedUser while the page renders.
                hubConnection.On<string, string, string>("ReceiveChatMessage", (content, senderName, senderId) => InvokeAsync(async () =>
                {
                    // senderName is used only in this log line; the name shown in the window comes
                    // from the sender object chosen below.
                    Console.WriteLine($"Received message: {content} from {senderName} ({senderId})");

                    // Only add the message if this is for the currently open chat
                    if (currentChat != null && showChatModal)
                    {
                        // If we're sending the message to the selected user OR receiving a message from the selected user
                        if (senderId == selectedUser.Id || senderId == currentUserId)
                        {
                            // Create a temp message display for UI
                            var sender = senderId == currentUserId ? currentUser : selectedUser;

                            // Id -1 marks a message built from a hub event rather than loaded from
                            // storage. SentAt is the time of receipt, not the time of sending.
                            // IsRead is set because the window is open; the store is marked below.
                            var message = new Message
                            {
                                Id = -1, // Temporary ID
                                Content = content,
                                SentAt = DateTime.UtcNow,
                                SenderId = senderId,
                                ChatId = currentChat.Id,
                                Sender = sender,
                                IsRead = true
                            };

                            messages.Add(message);
                            // A render is requested before the read mark and the scroll, so the
                            // message appears without waiting for the database.
                            await InvokeAsync(StateHasChanged);

                            // The hub's thread must not share the page's context, so the store is
                            // marked read through a scope of its own.
                            if (senderId != currentUserId)
                            {
                                using var scope = ScopeFactory.CreateScope();
                                await scope.ServiceProvider.GetRequiredService<IChatService>().MarkMessagesAsReadAsync(currentChat.Id, currentUserId);
                            }

                            // Scroll to bottom
                            await ScrollToBottom();
                        }
                    }
                }));

                // The handler is registered before StartAsync, so a ReceiveChatMessage event that
                // arrives as soon as the connection opens is still handled.
                await hubConnection.StartAsync();
                Console.WriteLine("SignalR connection started successfully");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error setting up SignalR: {ex}");
            }
        }

        /// <summary>
        /// loading is not reset in a finally block: if the service throws, loading stays true and
        /// users keeps its previous list.
        /// </summary>
        private async Task LoadUsers()
        {
            loading = true;
            users = await ChatService.GetAllUsersAsync(currentUserId, searchTerm);
            loading = false;
        }

        /// <summary>
        /// Shared by keyup in the search box and by the Search button.
        /// </summary>
        private async Task HandleSearch()
        {
            await LoadUsers();
        }

        /// <summary>
        /// Order matters: the chat must exist before its messages are loaded and marked read, and
        /// showChatModal is raised only after the messages are in place, so the modal first renders
        /// with its messages already loaded. The hub group is joined last and only while connected;
        /// a failure to join is logged and the modal still opens.
        /// </summary>
        private async Task OpenChatModal(ApplicationUser user)
        {
            selectedUser = user;
            currentChat = await ChatService.GetOrCreateChatAsync(currentUserId, user.Id);

            // Load messages
            messages = await ChatService.GetChatMessagesAsync(currentChat.Id);

            // Mark messages as read
            await ChatService.MarkMessagesAsReadAsync(currentChat.Id, currentUserId);

            showChatModal = true;

            // Join chat group after loading messages
            if (hubConnection != null && hubConnection.State == HubConnectionState.Connected)
            {
                try
                {
                    // The logged group name only adds a prefix to currentChat.Id; the hub itself
                    // receives just the id.
                    Console.WriteLine($"Joining chat group: chat_{currentChat.Id}");
                    await hubConnection.SendAsync("JoinChat", currentChat.Id);
                    Console.WriteLine($"Successfully joined chat group: chat_{currentChat.Id}");
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Error joining chat group: {ex}");
                }
            }
            else
            {
                Console.WriteLine($"Cannot join chat: hub connection is not ready. State: {hubConnection?.State}");
            }

            // The first scroll can run before the rendered messages reach the page, so it is
            // repeated after 100 ms and again after a further 300 ms. ScrollToBottom swallows its
            // own errors, so each repeat is harmless.
            await InvokeAsync(StateHasChanged);
            await ScrollToBottom();
            await Task.Delay(100);
            await ScrollToBottom();
            await Task.Delay(300);
            await ScrollToBottom();
        }

        /// <summary>
        /// Leaving the group is attempted only while connected and while a chat is open, and a
        /// failure is only logged. The local state is reset in every case, so the modal always
        /// closes.
        /// </summary>
        private async Task CloseChatModal()
        {
            if (hubConnection != null && hubConnection.State == HubConnectionState.Connected && currentChat != null)
            {
                try
                {
                    Console.WriteLine($"Leaving chat group: chat_{currentChat.Id}");
                    await hubConnection.SendAsync("LeaveChat", currentChat.Id);
                    Console.WriteLine($"Successfully left chat group: chat_{currentChat.Id}");
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Error leaving chat group: {ex}");
                }
            }
            showChatModal = false;
            selectedUser = null;
            currentChat = null;
            // Clears the list in place; the next OpenChatModal assigns a freshly loaded list.
            messages.Clear();
            newMessage = "";
        }

        /// <summary>
        /// The message is stored first and then broadcast, so the stored copy, with its real Id, is
        /// what gets appended locally. If storing throws, the text goes back into the input; a hub
        /// failure is only logged and leaves the input empty, because the message is already saved.
        /// </summary>
        private async Task SendMessage()
        {
            // This guard also covers a click on Send after the chat has been cleared.
            if (string.IsNullOrWhiteSpace(newMessage) || currentChat == null)
                return;

            // The text is stored in trimmed form.
            var messageContent = newMessage.Trim();
            try
            {
                // Clearing before the first await lets the input empty on the next render while
                // the save is still running.
                newMessage = ""; // Clear input field immediately

                // Send message through database
                var savedMessage = await ChatService.SendMessageAsync(currentUserId, currentChat.Id, messageContent);

                // Send via SignalR to the specific user
                if (hubConnection != null && hubConnection.State == HubConnectionState.Connected)
                {
                    try
                    {
                        // The argument order must match the hub's SendChatMessage parameters: chat
                        // id, recipient id, text, sender name, sender id.
                        Console.WriteLine($"Sending message to hub: {messageContent}");

                        // Send to chat group and specific user
                        await hubConnection.SendAsync(
                            "SendChatMessage",
                            currentChat.Id,
                            selectedUser.Id,  // Explicitly send to the chat recipient
                            messageContent,
                            currentUser?.FullName ?? "User",
                            currentUserId
                        );
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"Error sending via SignalR: {ex}");
                    }
                }

                // Only add if there's no duplicate message (avoid double messages)
                if (!messages.Any(m => m.Id == savedMessage.Id))
                {
                    // Only Ids are compared, so an entry built from a hub event, which carries Id
                    // -1, does not match the stored message's Id.
                    messages.Add(savedMessage);
                    await ScrollToBottom();
                }
            }
            catch (Exception ex)
            {
                // The message was not saved, so its text goes back into the input.
                newMessage = messageContent;
                Console.WriteLine($"Error in SendMessage: {ex}");
            }
        }

        /// <summary>
        /// Only Key is checked, so Enter sends even when a modifier key is held; SendMessage
        /// repeats the empty-text check.
        /// </summary>
        private async Task HandleKeyDown(KeyboardEventArgs e)
        {
            if (e.Key == "Enter" && !string.IsNullOrWhiteSpace(newMessage))
            {
                await SendMessage();
            }
        }

        /// <summary>
        /// Calls the page's JavaScript function scrollChatToBottom with the container id. Any error
        /// from the call, such as the function being absent, is logged so that callers continue.
        /// </summary>
        private async Task ScrollToBottom()
        {
            try
            {
                await JSRuntime.InvokeVoidAsync("scrollChatToBottom", "chatMessagesContainer");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error scrolling to bottom: {ex}");
            }
        }

        /// <summary>
        /// disposed is set before the first await, so an OnInitializedAsync still in progress sees
        /// it and skips hub setup; a connection that already exists is disposed.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            disposed = true;
            if (hubConnection != null)
            {
                await hubConnection.DisposeAsync();
            }
        }
    }
}
