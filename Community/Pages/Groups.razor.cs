/*
 * Code-behind for a Blazor page that lists public groups and lets a signed-in user join one,
 * either from the list or with a code, or create a new group. On load it reads the user's id
 * claim, fetches the public groups and records whether the user belongs to each, then reads a
 * default picture. Join and create actions report their outcome through message and messageClass,
 * and reload the list only when they succeed. The create modal edits newGroup, whose ImageData
 * holds either an uploaded picture converted to a PNG data URL or the default picture.
 */
using Community.Models;
using Community.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using System.Security.Claims;
using Microsoft.AspNetCore.Hosting;

namespace Community.Pages
{
    public partial class Groups : ComponentBase
    {
        [Inject] private IWebHostEnvironment Environment { get; set; } = null!;
        [Inject] private NavigationManager NavigationManager { get; set; } = null!;
        [Inject] private AuthenticationStateProvider AuthenticationStateProvider { get; set; } = null!;
        [Inject] private IGroupService GroupService { get; set; } = null!;
        
        private List<Group>? groups;
        private string? userId;
        private string joinCode;
        private string? message;
        private string messageClass;
        /// <summary>
        /// Keyed by group id; each reload overwrites the entries for the returned groups but never
        /// clears the dictionary.
        /// </summary>
        private Dictionary<int, bool> isUserMember = new Dictionary<int, bool>();
        private bool showCreateGroupModal = false;
        private Group newGroup = new Group();
        /// <summary>
        /// Stays null until LoadDefaultImageAsync finds the file; it becomes empty only when
        /// reading the file throws.
        /// </summary>
        private string defaultImageBase64;

        protected override async Task OnInitializedAsync()
        {
            var authState = await AuthenticationStateProvider.GetAuthenticationStateAsync();
            var user = authState.User;

            // For an anonymous user nothing loads, so groups stays null and userId stays unset.
            if (user.Identity!.IsAuthenticated)
            {
                userId = user.FindFirstValue(ClaimTypes.NameIdentifier);
                await LoadGroups();
                await LoadDefaultImageAsync();
            }
        }

        private async Task LoadDefaultImageAsync()
        {
            try
            {
                string defaultImagePath = Path.Combine(Environment.WebRootPath, "images", "default-group.png");
                if (File.Exists(defaultImagePath))
                {
                    byte[] imageBytes = await File.ReadAllBytesAsync(defaultImagePath);
                    // Stored as a data URL so it can go straight into ImageData, the same form an
                    // uploaded picture takes.
                    defaultImageBase64 = $"data:image/png;base64,{Convert.ToBase64String(imageBytes)}";
                }
            }
            catch
            {
                // If default image isn't available, use empty string
                defaultImageBase64 = "";
            }
        }

        private async Task LoadGroups()
        {
            // Load public groups
            groups = await GroupService.GetPublicGroupsAsync();
            
            // Check membership status for each group
            foreach (var group in groups)
            {
                // The checks run one after another, so N groups cost N membership calls after the
                // list call.
                isUserMember[group.Id] = await GroupService.IsUserGroupMemberAsync(group.Id, userId!);
            }
        }

        private void NavigateToGroupDetail(int groupId)
        {
            // forceLoad makes the browser do a full page load instead of routing inside the
            // running app.
            NavigationManager.NavigateTo($"/group/{groupId}", forceLoad: true);
        }

        private async Task JoinGroup(MouseEventArgs e, int groupId)
        {
            // A false result does not say why joining failed, so the failure message covers both
            // an error and existing membership.
            var result = await GroupService.JoinGroupAsync(groupId, userId!);
            
            if (result)
            {
                message = "You have joined the group successfully!";
                messageClass = "alert-success";
                // Refresh the groups list
                await LoadGroups();
            }
            else
            {
                message = "Failed to join the group. You may already be a member.";
                messageClass = "alert-danger";
            }
        }

        private async Task JoinGroupByCode()
        {
            // Empty or whitespace-only codes are rejected here without a call to the service.
            if (string.IsNullOrWhiteSpace(joinCode))
            {
                message = "Please enter a join code.";
                messageClass = "alert-danger";
                return;
            }

            var result = await GroupService.JoinGroupByCodeAsync(joinCode, userId!);
            
            if (result)
            {
                message = "You have joined the group successfully!";
                messageClass = "alert-success";
                // The code is cleared only on success, so a mistyped code stays in the box to be
                // corrected.
                joinCode = string.Empty;
                // Refresh the groups list
                await LoadGroups();
            }
            else
            {
                message = "Invalid join code or you're already a member of this group.";
                messageClass = "alert-danger";
            }
        }

        private void OpenCreateGroupModal()
        {
            // A fresh Group drops anything typed or uploaded the last time the modal was open.
            newGroup = new Group();
            showCreateGroupModal = true;
        }

        private void CloseCreateGroupModal()
        {
            showCreateGroupModal = false;
        }

        private async Task CreateGroup()
        {
            // On any failure the modal stays open, because showCreateGroupModal is cleared only on
            // success.
            if (string.IsNullOrWhiteSpace(newGroup.Name))
            {
                message = "Group name is required.";
                messageClass = "alert-danger";
                return;
            }

            // If no image was selected, use default image
            if (string.IsNullOrEmpty(newGroup.ImageData))
            {
                // With no upload, ImageData takes the default picture, which may be null or empty
                // if it could not be read.
                newGroup.ImageData = defaultImageBase64;
            }

            var createdGroup = await GroupService.CreateGroupAsync(newGroup, userId!);
            
            if (createdGroup != null)
            {
                message = "Group created successfully!";
                messageClass = "alert-success";
                showCreateGroupModal = false;
                // Refresh the groups list
                await LoadGroups();
            }
            else
            {
                message = "Failed to create the group.";
                messageClass = "alert-danger";
            }
        }

        private async Task OnFileChange(InputFileChangeEventArgs e)
        {
            try 
            {
                // Set maximum file size (5MB)
                var maxFileSize = 5 * 1024 * 1024;
                
                // The limit is 5 × 1024 × 1024 = 5,242,880 bytes and is checked against the
                // original file, before resizing.
                if (e.File.Size > maxFileSize)
                {
                    message = "The file is too large. Maximum size is 5MB.";
                    messageClass = "alert-danger";
                    return;
                }
                
                // Resize image to a maximum of 400x400 pixels
                var format = "image/png";
                // Blazor scales the picture in the browser to fit 400×400 and keep its aspect
                // ratio, so a 1200×800 picture comes back at about 400×267 as PNG.
                var resizedImage = await e.File.RequestImageFileAsync(format, 400, 400);
                
                // The explicit limit replaces OpenReadStream's default of 512,000 bytes; a stream
                // over the limit throws.
                using var stream = resizedImage.OpenReadStream(maxFileSize);
                using var ms = new MemoryStream();
                await stream.CopyToAsync(ms);
                
                var buffer = ms.ToArray();
                newGroup.ImageData = $"data:{format};base64,{Convert.ToBase64String(buffer)}";
            }
            catch (Exception ex)
            {
                // Any failure leaves ImageData as it was and shows the exception text.
                message = $"Error uploading image: {ex.Message}";
                messageClass = "alert-danger";
            }
        }
    }
}
