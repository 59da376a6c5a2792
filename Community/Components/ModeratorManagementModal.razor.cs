using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Community.Models;
using Community.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Community.Components
{
    [Route("/moderator-management/{GroupId:int}")]
    public class ModeratorManagementModal : ComponentBase
    {
        [Parameter] 
        public int GroupId { get; set; }
        
        [Parameter] 
        public string GroupOwnerId { get; set; }
        
        [Parameter] 
        public string Message { get; set; }
        
        [Parameter] 
        public string MessageType { get; set; }
        
        [Parameter] 
        public List<ApplicationUser> Moderators { get; set; }
        
        [Parameter]
        public List<ApplicationUser> FilteredMembers { get; set; }
        
        [Parameter] 
        public EventCallback OnCloseCallback { get; set; }
        
        [Parameter] 
        public EventCallback<string> OnAddModeratorCallback { get; set; }
        
        [Parameter] 
        public EventCallback<string> OnRemoveModeratorCallback { get; set; }
        
        [Parameter]
        public EventCallback<ChangeEventArgs> OnSearchTermChangedCallback { get; set; }
        
        [Parameter] 
        public EventCallback OnClearMessageCallback { get; set; }
        
        [Inject] 
        private NavigationManager NavigationManager { get; set; }

        [Inject] 
        private IGroupService GroupService { get; set; }
        
        private bool isLoading = true;
        private int? loadedGroupId;

        private const string LoadingMarkup =
            "<div class=\"text-center\"><div class=\"spinner-border\" role=\"status\">" +
            "<span class=\"visually-hidden\">Loading...</span></div></div>";

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "modal show");
            builder.AddAttribute(2, "aria-modal", "true");
            builder.AddAttribute(3, "role", "dialog");
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "modal-dialog modal-dialog-centered");
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "modal-content");

            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "modal-header");
            builder.AddMarkupContent(10, "<h5 class=\"modal-title\">Manage Group Moderators</h5>");
            RenderCloseButton(builder, 11, HandleClose);
            builder.CloseElement();

            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "modal-body");
            if (!string.IsNullOrEmpty(Message))
            {
                builder.OpenElement(19, "div");
                builder.AddAttribute(20, "class", "alert alert-" + MessageType + " alert-dismissible fade show");
                builder.AddAttribute(21, "role", "alert");
                builder.AddContent(22, Message);
                RenderCloseButton(builder, 24, HandleClearMessage);
                builder.CloseElement();
            }

            if (isLoading)
            {
                builder.AddMarkupContent(29, LoadingMarkup);
            }
            else
            {
                builder.AddMarkupContent(30, "<h6>Current Moderators</h6>");
                if (Moderators == null || !Moderators.Any())
                {
                    builder.AddMarkupContent(31, "<p>This group has no moderators yet.</p>");
                }
                else
                {
                    foreach (var moderator in Moderators)
                    {
                        builder.OpenElement(32, "div");
                        builder.AddAttribute(33, "class", "list-group-item dark d-flex align-items-center justify-content-between");
                        RenderUser(builder, 34, moderator, "profile-circle");
                        if (moderator.Id != GroupOwnerId)
                        {
                            builder.OpenElement(49, "button");
                            builder.AddAttribute(50, "class", "btn btn-sm btn-danger");
                            builder.AddAttribute(51, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => HandleRemoveModerator(moderator.Id)));
                            builder.AddContent(52, "Remove");
                            builder.CloseElement();
                        }
                        else
                        {
                            builder.AddMarkupContent(53, "<span class=\"badge bg-primary\">Owner</span>");
                        }
                        builder.CloseElement();
                    }
                }

                builder.AddMarkupContent(54, "<hr class=\"dark-hr\">");
                builder.AddMarkupContent(55, "<h6>Add New Moderator</h6>");
                builder.OpenElement(56, "div");
                builder.AddAttribute(57, "class", "mb-3");
                builder.OpenElement(58, "input");
                builder.AddAttribute(59, "type", "text");
                builder.AddAttribute(60, "class", "form-control dark");
                builder.AddAttribute(61, "placeholder", "Search group members...");
                builder.AddAttribute(62, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, HandleSearchChange));
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(63, "div");
                builder.AddAttribute(64, "class", "list-group scrollable");
                if (FilteredMembers == null || !FilteredMembers.Any())
                {
                    builder.AddMarkupContent(65, "<p>No members found</p>");
                }
                else
                {
                    foreach (var member in FilteredMembers)
                    {
                        builder.OpenElement(66, "div");
                        builder.AddAttribute(67, "class", "list-group-item dark d-flex align-items-center justify-content-between");
                        RenderUser(builder, 68, member, "profile-circle small");
                        builder.OpenElement(84, "button");
                        builder.AddAttribute(85, "class", "btn btn-sm btn-primary");
                        builder.AddAttribute(86, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => HandleAddModerator(member.Id)));
                        builder.AddContent(87, "Add");
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                }
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(89, "div");
            builder.AddAttribute(90, "class", "modal-footer");
            builder.OpenElement(91, "button");
            builder.AddAttribute(92, "type", "button");
            builder.AddAttribute(93, "class", "btn btn-secondary");
            builder.AddAttribute(94, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleClose));
            builder.AddContent(95, "Close");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        private void RenderCloseButton(RenderTreeBuilder builder, int sequence, Func<Task> handler)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "button");
            builder.AddAttribute(1, "type", "button");
            builder.AddAttribute(2, "class", "btn-close");
            builder.AddAttribute(3, "aria-label", "Close");
            builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, handler));
            builder.CloseElement();
            builder.CloseRegion();
        }

        private static void RenderUser(RenderTreeBuilder builder, int sequence, ApplicationUser user, string circleClass)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "d-flex align-items-center");
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", circleClass);
            if (!string.IsNullOrEmpty(user.ProfileImage))
            {
                builder.OpenElement(4, "img");
                builder.AddAttribute(5, "src", user.ProfileImage);
                builder.AddAttribute(6, "alt", user.FullName);
                builder.AddAttribute(7, "referrerpolicy", "no-referrer");
                builder.AddAttribute(8, "crossorigin", "anonymous");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(9, "div");
                builder.AddAttribute(10, "class", "default-avatar");
                builder.AddContent(11, user.FullName?.Length > 0 ? user.FullName.Substring(0, 1).ToUpper() : "?");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.OpenElement(12, "span");
            builder.AddContent(13, user.FullName);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }
        
        protected override async Task OnParametersSetAsync()
        {
            await LoadModerators();
        }
        
        private async Task LoadModerators()
        {
            isLoading = true;
            // The page reused for another group's route drops the list it loaded for the last one.
            if (loadedGroupId != null && loadedGroupId != GroupId) Moderators = null;
            Moderators ??= await GroupService.GetGroupModeratorsAsync(GroupId);
            loadedGroupId = GroupId;
            isLoading = false;
        }

        private async Task HandleAddModerator(string userId)
        {
            await OnAddModeratorCallback.InvokeAsync(userId);
        }
        
        private async Task HandleRemoveModerator(string userId)
        {
            await OnRemoveModeratorCallback.InvokeAsync(userId);
        }
        
        private async Task HandleClose()
        {
            await OnCloseCallback.InvokeAsync();
        }
        
        private async Task HandleSearchChange(ChangeEventArgs e)
        {
            await OnSearchTermChangedCallback.InvokeAsync(e);
        }
        
        private async Task HandleClearMessage()
        {
            await OnClearMessageCallback.InvokeAsync();
        }
    }
}
