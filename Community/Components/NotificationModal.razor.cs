using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Community.Models;
using Community.Services;
using System.Threading.Tasks;
using System.Collections.Generic;
using Microsoft.AspNetCore.Components.Authorization;
using System.Security.Claims;

namespace Community.Components
{
    public class NotificationModal : ComponentBase
    {
        [Parameter]
        public EventCallback OnClose { get; set; }

        [Inject]
        private NavigationManager NavigationManager { get; set; }

        [Inject]
        private AuthenticationStateProvider AuthenticationStateProvider { get; set; }

        [Inject]
        private INotificationService NotificationService { get; set; }

        private bool isOpen = false;
        private List<Notification> notifications;
        private string currentUserId;
        private int? selectedPostId;
        private bool showPostModal = false;

        private const string LoadingMarkup =
            "<div class=\"text-center\"><div class=\"spinner-border text-light\" role=\"status\">" +
            "<span class=\"visually-hidden\">Loading...</span></div></div>";

        private const string Styles =
            "<style>\n" +
            "    .dark-modal {\n" +
            "        background-color: #252525;\n" +
            "        color: white;\n" +
            "        border: 1px solid #3d3d3d;\n" +
            "    }\n" +
            "    .dark-list-group {\n" +
            "        background-color: #252525;\n" +
            "    }\n" +
            "    .dark-list-item {\n" +
            "        background-color: #333;\n" +
            "        border: 1px solid #3d3d3d;\n" +
            "        margin-bottom: 8px;\n" +
            "        border-radius: 4px;\n" +
            "        transition: background-color 0.2s;\n" +
            "    }\n" +
            "    .dark-list-item:hover {\n" +
            "        background-color: #404040;\n" +
            "    }\n" +
            "    .modal-header, .modal-footer {\n" +
            "        border-color: #3d3d3d;\n" +
            "    }\n" +
            "    .btn-outline-primary {\n" +
            "        color: #0d6efd;\n" +
            "        border-color: #0d6efd;\n" +
            "    }\n" +
            "    .btn-outline-primary:hover {\n" +
            "        background-color: #0d6efd;\n" +
            "        color: white;\n" +
            "    }\n" +
            "</style>";

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "modal " + (isOpen ? "show d-block" : "d-none"));
            builder.AddAttribute(2, "tabindex", "-1");
            builder.AddAttribute(3, "role", "dialog");
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "modal-dialog modal-dialog-scrollable");
            builder.AddAttribute(6, "role", "document");
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "modal-content dark-modal");

            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "modal-header");
            builder.AddMarkupContent(11, "<h5 class=\"modal-title\">Notifications</h5>");
            builder.OpenElement(12, "button");
            builder.AddAttribute(13, "type", "button");
            builder.AddAttribute(14, "class", "btn-close btn-close-white");
            builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
            builder.AddAttribute(16, "aria-label", "Close");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "modal-body");
            if (notifications == null)
            {
                builder.AddMarkupContent(20, LoadingMarkup);
            }
            else if (notifications.Count == 0)
            {
                builder.AddMarkupContent(21, "<p class=\"text-center text-light\">No notifications</p>");
            }
            else
            {
                builder.OpenElement(22, "ul");
                builder.AddAttribute(23, "class", "list-group list-group-flush dark-list-group");
                foreach (var notification in notifications)
                {
                    builder.OpenElement(24, "li");
                    builder.AddAttribute(25, "class", "list-group-item dark-list-item d-flex justify-content-between align-items-start");

                    builder.OpenElement(26, "div");
                    builder.AddAttribute(27, "class", "me-auto");
                    builder.AddAttribute(28, "style", "cursor: pointer;");
                    builder.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => HandleNotificationClick(notification)));
                    builder.OpenElement(30, "div");
                    builder.AddAttribute(31, "class", "fw-bold text-light");
                    builder.AddContent(32, notification.Title);
                    builder.CloseElement();
                    builder.OpenElement(34, "p");
                    builder.AddAttribute(35, "class", "mb-1 text-light");
                    builder.AddContent(36, notification.Message);
                    builder.CloseElement();
                    builder.OpenElement(38, "small");
                    builder.AddAttribute(39, "class", "text-muted");
                    builder.AddContent(40, notification.CreatedAt.ToString("g"));
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.OpenElement(42, "button");
                    builder.AddAttribute(43, "class", "btn btn-sm btn-outline-primary");
                    builder.AddAttribute(44, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MarkAsRead(notification.Id)));
                    builder.AddAttribute(45, "title", "Mark as read");
                    builder.AddMarkupContent(46, "<i class=\"bi bi-eye\"></i>");
                    builder.CloseElement();

                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(48, "div");
            builder.AddAttribute(49, "class", "modal-footer");
            builder.OpenElement(50, "button");
            builder.AddAttribute(51, "type", "button");
            builder.AddAttribute(52, "class", "btn btn-secondary");
            builder.AddAttribute(53, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
            builder.AddContent(54, "Close");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            if (isOpen)
            {
                builder.AddMarkupContent(55, "<div class=\"modal-backdrop fade show\"></div>");
            }

            if (showPostModal)
            {
                builder.OpenComponent<PostDetailModal>(56);
                builder.AddAttribute(57, "PostId", selectedPostId);
                builder.AddAttribute(58, "OnClose", EventCallback.Factory.Create<object>(this, () => showPostModal = false));
                builder.CloseComponent();
            }

            builder.AddMarkupContent(59, Styles);
        }

        protected override async Task OnInitializedAsync()
        {
            var authState = await AuthenticationStateProvider.GetAuthenticationStateAsync();
            var user = authState.User;
            
            if (user.Identity.IsAuthenticated)
            {
                currentUserId = user.FindFirst(c => c.Type == ClaimTypes.NameIdentifier)?.Value;
            }
        }

        public async Task Open()
        {
            isOpen = true;
            await LoadNotifications();
            StateHasChanged();
        }

        private async Task LoadNotifications()
        {
            if (string.IsNullOrEmpty(currentUserId)) return;
            notifications = await NotificationService.GetUnreadNotificationsAsync(currentUserId);
        }

        private async Task Close()
        {
            isOpen = false;
            await OnClose.InvokeAsync();
        }

        private async Task MarkAsRead(int notificationId)
        {
            await NotificationService.MarkAsReadAsync(notificationId);
            await LoadNotifications();
        }

        private async Task HandleNotificationClick(Notification notification)
        {
            // Mark as read
            await NotificationService.MarkAsReadAsync(notification.Id);
            
            if (notification.GroupId.HasValue && notification.Type == NotificationType.EventCreated)
            {
                NavigationManager.NavigateTo($"/group/{notification.GroupId.Value}");
                await Close();
            }
            else if (notification.PostId.HasValue)
            {
                selectedPostId = notification.PostId.Value;
                showPostModal = true;
            }
            
            await LoadNotifications();
        }
    }
}
