/*
 * Runs the page for a single group. OnInitializedAsync checks that a user is signed in, then calls
 * LoadGroupAndPosts, which loads the group and works out whether the user is owner, moderator or
 * member. It also builds the moderator and member lists and loads posts and events. Almost every
 * action sends one service call and then calls LoadGroupAndPosts again, so all page state is
 * rebuilt from the services. The exceptions are the moderator dialog and the event modal, which
 * patch their own local lists or refetch only the one event. The shared fields are currentUser,
 * group, posts and the per-post dictionaries keyed by post id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Community.Models;
using Community.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.WebUtilities;

namespace Community.Pages
{
    public partial class GroupDetail : ComponentBase
    {
        /// <summary>
        /// Every service call for posts, moderators, join codes and event checks is keyed on this
        /// value. LoadEvents and OpenCreateEventModal use group.Id from the loaded group instead.
        /// </summary>
        [Parameter]
        public int GroupId { get; set; }
        
        /// <summary>
        /// Stays null until LoadGroupAndPosts finds the group. OpenEditGroupModal,
        /// ShowModeratorManagementDialog and OpenCreateEventModal read its members directly, so
        /// they depend on a successful load.
        /// </summary>
        private Group group;
        private string newPostText = "";
        private string questionnaireTitle = "";
        /// <summary>
        /// Starts with two blank slots because CreateQuestionnaire needs at least two non-blank
        /// options. RemoveQuestionnaireOption never shrinks the list below two, and a successful
        /// create resets it to this same shape.
        /// </summary>
        private List<string> questionnaireOptions = new List<string> { "", "" };
        private List<Post> posts = new List<Post>();
        /// <summary>
        /// Set first from the authentication state through GetUserAsync. LoadGroupAndPosts sets it
        /// again from the NameIdentifier claim. Most handlers return early while it is null.
        /// </summary>
        private ApplicationUser currentUser;
        private bool isLoading = true;
        private string errorMessage;
        private string message;
        private string messageType;
        /// <summary>
        /// Worked out in LoadGroupAndPosts. It gates CreatePost, CreateQuestionnaire and whether
        /// LoadPosts fetches anything.
        /// </summary>
        private bool isUserMember = false;
        private bool isOwnerOrModerator = false;
        private bool isOwner = false;
        private bool showInviteDialog = false;
        /// <summary>
        /// Draft comment text per post id. LoadPosts adds an empty entry only for posts that have
        /// none, so a half-typed comment survives the reload that other actions trigger.
        /// </summary>
        private Dictionary<int, string> newCommentTexts = new Dictionary<int, string>();
        /// <summary>
        /// Whether the comment form is open, per post id. It is seeded to false by LoadPosts and
        /// flipped by ToggleCommentForm.
        /// </summary>
        private Dictionary<int, bool> showCommentForms = new Dictionary<int, bool>();
        private bool showEditGroupModal = false;
        private Group editGroup = new Group();
        private bool showModeratorDialog = false;
        /// <summary>
        /// Holds the group's moderators, plus the owner appended for display when the service
        /// result does not include them.
        /// </summary>
        private List<ApplicationUser> moderators = new List<ApplicationUser>();
        private string memberSearchTerm = "";
        /// <summary>
        /// Always a fresh copy taken from allMembers by UpdateFilteredMembers, narrowed by
        /// memberSearchTerm when that term is not blank.
        /// </summary>
        private List<ApplicationUser> filteredMembers = new List<ApplicationUser>();
        /// <summary>
        /// Members who are neither the owner nor in moderators. These are the candidates that
        /// AddModerator can promote.
        /// </summary>
        private List<ApplicationUser> allMembers = new List<ApplicationUser>();
        private string activeTab = "post"; // 'post' or 'questionnaire'
        
        // Event properties
        private bool showCreateEventModal = false;
        /// <summary>
        /// Replaced as a whole by OpenCreateEventModal. HandleEventImageUpload writes its
        /// ImageData, and CreateEvent sends it unchanged.
        /// </summary>
        private Event newEvent = new();
        private List<Event> events = new();
        private bool showEventDetailsModal = false;
        /// <summary>
        /// Receives whatever GetEventByIdAsync returns, but the details modal only opens when the
        /// event's GroupId matches this page. CloseEventDetailsModal resets it to null.
        /// </summary>
        private Event selectedEvent;
        private bool isUserAttendingSelectedEvent = false;
        
        // Media properties
        private bool isUploadingMedia = false;
        /// <summary>
        /// A data URL for the pending attachment. It is set together with mediaType by
        /// OnMediaUpload and cleared together by ClearMedia. CreatePost copies both onto the new
        /// post.
        /// </summary>
        private string mediaData;
        private string mediaType;

        /// <summary>
        /// Runs once when the component first loads. The order is: authenticate, resolve the user
        /// record, load everything, then optionally open an event from the query string.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            // The finally block clears isLoading on every path, including the early returns below.
            try
            {
                // Get current user
                var authState = await AuthenticationStateProvider.GetAuthenticationStateAsync();
                var user = authState.User;
                
                // Passing true forces a full browser load of the login page instead of routing
                // inside the app.
                if (!user.Identity.IsAuthenticated)
                {
                    // Redirect to login if not authenticated
                    NavigationManager.NavigateTo("Identity/Account/Login", true);
                    return;
                }

                // Get the user details from the UserManager
                currentUser = await UserManager.GetUserAsync(user);
                
                // A valid sign-in with no matching user record stops here. Nothing else is loaded
                // and an error message is shown.
                if (currentUser == null)
                {
                    // User not found in database
                    errorMessage = "User account not found. Please try logging out and logging back in.";
                    isLoading = false;
                    return;
                }
                
                // Load group and posts
                await LoadGroupAndPosts();
                
                // Check for event ID in query parameters
                var uri = NavigationManager.ToAbsoluteUri(NavigationManager.Uri);
                // A query string such as ?event=42 parses to 42 and opens that event after the
                // group and events are loaded. A missing or non-numeric value is ignored.
                if (QueryHelpers.ParseQuery(uri.Query).TryGetValue("event", out var eventParam) && 
                    int.TryParse(eventParam, out var eventId))
                {
                    await OpenEventDetailsModal(eventId);
                }
            }
            catch (Exception ex)
            {
                // The message is both shown on the page and written to the console. The same
                // pattern is used by the other handlers below.
                errorMessage = "Error initializing page: " + ex.Message;
                Console.WriteLine(errorMessage);
            }
            finally
            {
                isLoading = false;
            }
        }

        /// <summary>
        /// Central refresh used by initialization and by most actions. It refetches the group,
        /// recomputes the role flags and the moderator and member lists, then loads posts and
        /// events.
        /// </summary>
        private async Task LoadGroupAndPosts()
        {
            try
            {
                // Turns the loading indicator back on for each reload. The finally block below
                // always turns it off again.
                isLoading = true;
                
                // Get group details
                group = await GroupService.GetGroupByIdAsync(GroupId);
                
                // Returns early with only the error set. The finally block still clears isLoading
                // and re-renders.
                if (group == null)
                {
                    errorMessage = "Group not found.";
                    return;
                }
                
                // Check if current user is a member, owner, or moderator
                var authState = await AuthenticationStateProvider.GetAuthenticationStateAsync();
                var user = authState.User;
                
                // Reads the authentication state again on each reload. The role flags, lists,
                // posts and events are only refreshed when a matching user record is found.
                if (user.Identity.IsAuthenticated)
                {
                    // Looks the user up by the NameIdentifier claim and replaces any currentUser
                    // set earlier.
                    var userId = user.FindFirstValue(ClaimTypes.NameIdentifier);
                    currentUser = await UserManager.FindByIdAsync(userId);
                    
                    if (currentUser != null)
                    {
                        isOwner = group.OwnerId == currentUser.Id;
                        // The owner always counts as owner-or-moderator. Other users count only if
                        // their id appears in group.Moderators, and a null Moderators collection
                        // is treated as empty.
                        isOwnerOrModerator = isOwner || 
                            (group.Moderators != null && group.Moderators.Any(m => m.Id == currentUser.Id));
                        isUserMember = group.Members.Any(m => m.Id == currentUser.Id);
                        
                        // Load moderators
                        moderators = await GroupService.GetGroupModeratorsAsync(GroupId);
                        
                        // Add the owner to the moderators list for display if they're not already there
                        if (group.Owner != null && !moderators.Any(m => m.Id == group.OwnerId))
                        {
                            // Example: owner A, moderators [B], members A, B, C, D. Moderators
                            // becomes [B, A] and allMembers becomes [C, D], because the filter
                            // below drops both the owner id and every moderator id.
                            moderators.Add(group.Owner);
                        }
                        
                        // Filter regular members (exclude owner and moderators)
                        allMembers = group.Members
                            .Where(m => m.Id != group.OwnerId && 
                                        !moderators.Any(mod => mod.Id == m.Id))
                            .ToList();
                            
                        // Re-applies the current search term to the rebuilt member list, so an
                        // active search keeps its filter.
                        UpdateFilteredMembers();
                        
                        // Only load posts if user is a member
                        await LoadPosts();
                        
                        // Load events
                        await LoadEvents();
                    }
                }
            }
            catch (Exception ex)
            {
                errorMessage = "Error loading group: " + ex.Message;
                Console.WriteLine(errorMessage);
            }
            finally
            {
                isLoading = false;
                // Re-renders explicitly because this method is also awaited from event handlers
                // and after partial failures. Running it in finally means the error or the new
                // data always shows.
                StateHasChanged();
            }
        }
        
        /// <summary>
        /// Matches the search term as a case-insensitive substring of FullName or Email. A null
        /// field counts as no match. For example, "ann" matches the name "Joanne" and the email
        /// "ANN@host".
        /// </summary>
        private void UpdateFilteredMembers()
        {
            if (string.IsNullOrWhiteSpace(memberSearchTerm))
            {
                // ToList takes a copy, so later Add or Remove calls on allMembers do not change
                // the displayed list until this method runs again.
                filteredMembers = allMembers.ToList();
            }
            else
            {
                filteredMembers = allMembers
                    .Where(m => 
                        m.FullName?.Contains(memberSearchTerm, StringComparison.OrdinalIgnoreCase) == true ||
                        m.Email?.Contains(memberSearchTerm, StringComparison.OrdinalIgnoreCase) == true)
                    .ToList();
            }
        }
        
        /// <summary>
        /// A null input value becomes an empty term, which shows every member.
        /// </summary>
        private void OnMemberSearchTermChanged(ChangeEventArgs e)
        {
            memberSearchTerm = e.Value?.ToString() ?? "";
            UpdateFilteredMembers();
        }
        
        /// <summary>
        /// Accepts any string. The markup compares activeTab against "post" and "questionnaire",
        /// which are the values the two setters below use.
        /// </summary>
        private void SetActiveTab(string tab)
        {
            activeTab = tab;
        }
        
        private void SetPostTab()
        {
            activeTab = "post";
        }
        
        private void SetQuestionnaireTab()
        {
            activeTab = "questionnaire";
        }

        /// <summary>
        /// Needs non-blank text, a loaded user and membership; otherwise it does nothing. Any media
        /// attached through OnMediaUpload is sent with the post.
        /// </summary>
        private async Task CreatePost()
        {
            if (string.IsNullOrWhiteSpace(newPostText) || currentUser == null || !isUserMember)
                return;
                
            try
            {
                var post = new Post
                {
                    Text = newPostText,
                    UserId = currentUser.Id,
                    CreatedAt = DateTime.UtcNow,
                    GroupId = GroupId,
                    MediaData = mediaData,
                    MediaType = mediaType
                };
                
                // The draft and the attachment are cleared only after the service call returns. A
                // failure keeps the text and media so the user can retry.
                await PostService.CreatePostAsync(post);
                newPostText = "";
                ClearMedia();
                await LoadGroupAndPosts();
                // Clears any earlier error once the post is created and the page has been
                // reloaded.
                errorMessage = null;
            }
            catch (Exception ex)
            {
                errorMessage = "Error creating post: " + ex.Message;
                Console.WriteLine(errorMessage);
            }
        }
        
        /// <summary>
        /// Besides text, a title, a user and membership, it needs at least two non-blank options.
        /// For example, ["Yes", " ", "No"] counts 2 and passes, and only "Yes" and "No" are saved.
        /// </summary>
        private async Task CreateQuestionnaire()
        {
            if (string.IsNullOrWhiteSpace(newPostText) || 
                string.IsNullOrWhiteSpace(questionnaireTitle) || 
                currentUser == null || 
                !isUserMember ||
                questionnaireOptions.Count(o => !string.IsNullOrWhiteSpace(o)) < 2)
                return;
                
            try
            {
                // Clear any media attachments
                ClearMedia();
                
                // Create the post first
                var post = new Post
                {
                    Text = newPostText,
                    UserId = currentUser.Id,
                    CreatedAt = DateTime.UtcNow,
                    GroupId = GroupId
                };
                
                // The order post, then questionnaire, then options is required because each step
                // needs the id returned by the step before.
                var createdPost = await PostService.CreatePostAsync(post);
                
                // Create the questionnaire
                var questionnaire = new Questionnaire
                {
                    Title = questionnaireTitle,
                    PostId = createdPost.Id
                };
                
                var createdQuestionnaire = await QuestionnaireService.CreateQuestionnaireAsync(questionnaire);
                
                // Add options for the questionnaire
                foreach (var option in questionnaireOptions.Where(o => !string.IsNullOrWhiteSpace(o)))
                {
                    // Options are added one call each, in list order, and blank slots are skipped.
                    // A failure partway leaves the earlier options saved.
                    await QuestionnaireService.AddOptionAsync(createdQuestionnaire.Id, option);
                }
                
                // Reset the form
                newPostText = "";
                questionnaireTitle = "";
                questionnaireOptions = new List<string> { "", "" };
                // Returns the composer to the plain post tab once the form has been reset.
                activeTab = "post";
                
                // Reload the posts
                await LoadGroupAndPosts();
            }
            catch (Exception ex)
            {
                errorMessage = "Error creating questionnaire: " + ex.Message;
                Console.WriteLine(errorMessage);
            }
        }
        
        private void AddQuestionnaireOption()
        {
            questionnaireOptions.Add("");
        }
        
        /// <summary>
        /// Ignores out-of-range indexes and never goes below two slots. With three options,
        /// removing index 1 leaves two. With two options, nothing is removed.
        /// </summary>
        private void RemoveQuestionnaireOption(int index)
        {
            if (questionnaireOptions.Count > 2 && index >= 0 && index < questionnaireOptions.Count)
            {
                questionnaireOptions.RemoveAt(index);
            }
        }
        
        /// <summary>
        /// Whether a repeat or changed vote is accepted is decided by VoteForOptionAsync. The
        /// reload then shows the updated counts.
        /// </summary>
        private async Task VoteForOption(int optionId)
        {
            if (currentUser == null)
                return;
                
            try
            {
                await QuestionnaireService.VoteForOptionAsync(optionId, currentUser.Id);
                await LoadGroupAndPosts();
            }
            catch (Exception ex)
            {
                errorMessage = "Error voting for option: " + ex.Message;
                Console.WriteLine(errorMessage);
            }
        }
        
        /// <summary>
        /// Asks the service on every call instead of reading the loaded posts. It returns false
        /// when no user is loaded.
        /// </summary>
        private async Task<bool> HasUserVotedForQuestionnaire(int questionnaireId)
        {
            if (currentUser == null)
                return false;
                
            return await QuestionnaireService.HasUserVotedAsync(questionnaireId, currentUser.Id);
        }
        
        /// <summary>
        /// A post with no entry yet counts as hidden, so the first toggle opens its form.
        /// </summary>
        private void ToggleCommentForm(int postId)
        {
            if (showCommentForms.ContainsKey(postId))
            {
                showCommentForms[postId] = !showCommentForms[postId];
            }
            else
            {
                showCommentForms[postId] = true;
            }
        }

        /// <summary>
        /// Needs a draft entry for the post, which LoadPosts creates, and non-blank text.
        /// Membership is not checked here.
        /// </summary>
        private async Task CreateComment(int postId)
        {
            if (!newCommentTexts.ContainsKey(postId) || 
                string.IsNullOrWhiteSpace(newCommentTexts[postId]) || 
                currentUser == null)
                return;
                
            try
            {
                var comment = new Comment
                {
                    Text = newCommentTexts[postId],
                    UserId = currentUser.Id,
                    CreatedAt = DateTime.UtcNow,
                    PostId = postId
                };
                
                await CommentService.CreateCommentAsync(comment);
                // Only that post's draft is reset. Drafts for other posts stay as typed.
                newCommentTexts[postId] = "";
                await LoadGroupAndPosts();
            }
            catch (Exception ex)
            {
                errorMessage = "Error creating comment: " + ex.Message;
                Console.WriteLine(errorMessage);
            }
        }

        private async Task ReactToPost(int postId, ReactionType type)
        {
            if (currentUser == null)
                return;

            try
            {
                // The service toggles the reaction. The reload refreshes posts so that
                // HasUserReactedToPost reflects the new state.
                await ReactionService.TogglePostReactionAsync(postId, currentUser.Id, type);
                await LoadGroupAndPosts();
            }
            catch (Exception ex)
            {
                errorMessage = "Error reacting to post: " + ex.Message;
                Console.WriteLine(errorMessage);
            }
        }

        private async Task ReactToComment(int commentId, ReactionType type)
        {
            if (currentUser == null)
                return;
                
            try
            {
                await ReactionService.ToggleCommentReactionAsync(commentId, currentUser.Id, type);
                await LoadGroupAndPosts();
            }
            catch (Exception ex)
            {
                errorMessage = "Error reacting to comment: " + ex.Message;
                Console.WriteLine(errorMessage);
            }
        }
        
        /// <summary>
        /// Reads only the loaded posts without calling any service, so the result is as of the last
        /// LoadPosts. An unknown post id gives false.
        /// </summary>
        private bool HasUserReactedToPost(int postId, ReactionType type)
        {
            if (currentUser == null)
                return false;
                
            var post = posts.FirstOrDefault(p => p.Id == postId);

            if (post == null)
                return false;

            return post.Reactions.Any(r => r.UserId == currentUser.Id && r.Type == type);
        }
        
        private bool HasUserReactedToComment(int commentId, ReactionType type)
        {
            if (currentUser == null)
                return false;
                
            // Flattens the comments of every loaded post and takes the first one with the id.
            var comment = posts
                .SelectMany(p => p.Comments)
                .FirstOrDefault(c => c.Id == commentId);

            if (comment == null)
                return false;

            return comment.Reactions.Any(r => r.UserId == currentUser.Id && r.Type == type);
        }
        
        private void NavigateToGroups()
        {
            // Passing true forces a full page load of the groups list.
            NavigationManager.NavigateTo("/groups", true);
        }
        
        private void ShowInviteDialog()
        {
            showInviteDialog = true;
        }
        
        private void HideInviteDialog()
        {
            showInviteDialog = false;
        }
        
        /// <summary>
        /// Refetches only the group when a new code comes back. The role flags, posts and events
        /// are left untouched.
        /// </summary>
        private async Task RegenerateInviteCode()
        {
            try
            {
                var newCode = await GroupService.RegenerateJoinCodeAsync(GroupId);
                if (newCode != null)
                {
                    // Reload the group to show the new join code
                    group = await GroupService.GetGroupByIdAsync(GroupId);
                }
            }
            catch (Exception ex)
            {
                errorMessage = "Error regenerating invite code: " + ex.Message;
                Console.WriteLine(errorMessage);
            }
        }
        
        /// <summary>
        /// Copies Id, Name, IsPrivate, ImageData and OwnerId into a separate object. Edits in the
        /// modal do not touch group, and closing the modal simply discards them.
        /// </summary>
        private void OpenEditGroupModal()
        {
            // Create a copy of the group to avoid modifying the original until save
            editGroup = new Group
            {
                Id = group.Id,
                Name = group.Name,
                IsPrivate = group.IsPrivate,
                ImageData = group.ImageData,
                OwnerId = group.OwnerId
            };
            
            showEditGroupModal = true;
        }
        
        private void CloseEditGroupModal()
        {
            showEditGroupModal = false;
        }
        
        /// <summary>
        /// A blank name stops here and leaves the modal open with an error. A null result from the
        /// service also keeps the modal open.
        /// </summary>
        private async Task UpdateGroup()
        {
            if (string.IsNullOrWhiteSpace(editGroup.Name))
            {
                errorMessage = "Group name is required.";
                return;
            }
            
            try
            {
                // Call the service to update the group
                var updatedGroup = await GroupService.UpdateGroupAsync(editGroup);
                
                // Assigning group here is followed by a full reload that fetches the group again
                // and re-evaluates membership and post visibility.
                if (updatedGroup != null)
                {
                    // Update the local group
                    group = updatedGroup;
                    
                    // Close the modal
                    showEditGroupModal = false;
                    
                    // Reload posts (might be needed if the group was set to private)
                    await LoadGroupAndPosts();
                }
                else
                {
                    errorMessage = "Failed to update the group.";
                }
            }
            catch (Exception ex)
            {
                errorMessage = "Error updating group: " + ex.Message;
                Console.WriteLine(errorMessage);
            }
        }
        
        /// <summary>
        /// 5242880 is 5 × 1024 × 1024 bytes. The limit is checked on the original file and again as
        /// the read cap on the resized stream. The image is converted to PNG within 400×400 and
        /// stored only on editGroup, so it is saved by UpdateGroup.
        /// </summary>
        private async Task OnEditFileChange(InputFileChangeEventArgs e)
        {
            try
            {
                // Set a 5MB image size limit for group images
                var maxFileSize = 5242880;
                
                if (e.File.Size > maxFileSize)
                {
                    errorMessage = "The file is too large. Maximum size is 5MB.";
                    return;
                }
                
                // Convert the uploaded image to a base64 string for storage
                var format = "image/png";
                var resizedImage = await e.File.RequestImageFileAsync(format, 400, 400);
                
                using (var stream = resizedImage.OpenReadStream(maxFileSize))
                using (var ms = new System.IO.MemoryStream())
                {
                    await stream.CopyToAsync(ms);
                    var buffer = ms.ToArray();
                    
                    // Update the group object used by the edit modal
                    editGroup.ImageData = $"data:{format};base64,{Convert.ToBase64String(buffer)}";
                }
            }
            catch (Exception ex)
            {
                errorMessage = "Error uploading image: " + ex.Message;
                Console.WriteLine(errorMessage);
            }
        }
        
        /// <summary>
        /// Rebuilds moderators and allMembers the same way LoadGroupAndPosts does, but from the
        /// already loaded group.Members. It then clears the search and opens the dialog only if the
        /// moderator fetch succeeds.
        /// </summary>
        private async Task ShowModeratorManagementDialog()
        {
            try
            {
                // Load all moderators first
                moderators = await GroupService.GetGroupModeratorsAsync(GroupId);
                
                // Add the owner to the moderators list for display if they're not already there
                if (group.Owner != null && !moderators.Any(m => m.Id == group.OwnerId))
                {
                    moderators.Add(group.Owner);
                }
                
                // Filter regular members (exclude owner and moderators)
                allMembers = group.Members
                    .Where(m => m.Id != group.OwnerId && 
                                !moderators.Any(mod => mod.Id == m.Id))
                    .ToList();
                
                // Initialize filtered members with the same list
                memberSearchTerm = "";
                UpdateFilteredMembers();
                
                showModeratorDialog = true;
            }
            catch (Exception ex)
            {
                errorMessage = "Error loading moderator management: " + ex.Message;
                Console.WriteLine(errorMessage);
            }
        }
        
        private void CloseModeratorDialog()
        {
            showModeratorDialog = false;
        }
        
        /// <summary>
        /// On success, moves the user from moderators to allMembers locally instead of reloading.
        /// The result goes into message and messageType, with values "success" or "danger".
        /// </summary>
        private async Task RemoveModerator(string moderatorId)
        {
            try
            {
                var result = await GroupService.RemoveModeratorAsync(GroupId, moderatorId);
                if (result)
                {
                    // Move user from moderators to members
                    var removedModerator = moderators.FirstOrDefault(m => m.Id == moderatorId);
                    if (removedModerator != null)
                    {
                        moderators.Remove(removedModerator);
                        allMembers.Add(removedModerator);
                        UpdateFilteredMembers();
                    }
                    
                    message = "Moderator removed successfully.";
                    messageType = "success";
                }
                else
                {
                    message = "Failed to remove moderator.";
                    messageType = "danger";
                }
            }
            catch (Exception ex)
            {
                errorMessage = "Error removing moderator: " + ex.Message;
                message = "An error occurred while removing the moderator.";
                messageType = "danger";
                Console.WriteLine(errorMessage);
            }
        }
        
        /// <summary>
        /// Mirrors RemoveModerator. On success the member moves from allMembers to moderators
        /// locally, and the filtered list is recomputed.
        /// </summary>
        private async Task AddModerator(string memberId)
        {
            try
            {
                var result = await GroupService.AddModeratorAsync(GroupId, memberId);
                if (result)
                {
                    // Move user from members to moderators
                    var newModerator = allMembers.FirstOrDefault(m => m.Id == memberId);
                    if (newModerator != null)
                    {
                        moderators.Add(newModerator);
                        allMembers.Remove(newModerator);
                        UpdateFilteredMembers();
                    }
                    
                    message = "Moderator added successfully.";
                    messageType = "success";
                }
                else
                {
                    message = "Failed to add moderator.";
                    messageType = "danger";
                }
            }
            catch (Exception ex)
            {
                errorMessage = "Error adding moderator: " + ex.Message;
                message = "An error occurred while adding the moderator.";
                messageType = "danger";
                Console.WriteLine(errorMessage);
            }
        }
        
        /// <summary>
        /// Fetches posts only for members. For a non-member, posts keeps its previous value: empty
        /// on first load. A private group also sets an explanatory error message.
        /// </summary>
        private async Task LoadPosts()
        {
            try
            {
                if (isUserMember)
                {
                    posts = (await PostService.GetPostsByGroupIdAsync(GroupId)).ToList();
                    
                    // Initialize the comment form state for each post
                    foreach (var post in posts)
                    {
                        // Adds entries only for posts that have none, so open forms and drafts
                        // survive repeated reloads.
                        if (!newCommentTexts.ContainsKey(post.Id))
                        {
                            newCommentTexts[post.Id] = "";
                        }
                        
                        if (!showCommentForms.ContainsKey(post.Id))
                        {
                            showCommentForms[post.Id] = false;
                        }
                    }
                }
                else if (group.IsPrivate)
                {
                    // For private groups, only show posts to members
                    errorMessage = "This is a private group. You must be a member to view it.";
                }
            }
            catch (Exception ex)
            {
                errorMessage = "Error loading posts: " + ex.Message;
                Console.WriteLine(errorMessage);
            }
        }
        
        // Event methods
        private async Task LoadEvents()
        {
            if (group == null) return;
            
            try
            {
                events = await EventService.GetEventsByGroupIdAsync(group.Id);
                events = events.OrderBy(e => e.EventDate).ToList();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error loading events: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Pre-fills the group, the creator and a default date of one day from now in local time.
        /// It also clears any error left from earlier.
        /// </summary>
        private void OpenCreateEventModal()
        {
            newEvent = new Event
            {
                GroupId = group.Id,
                CreatorId = currentUser.Id,
                EventDate = DateTime.Now.AddDays(1)
            };
            errorMessage = null;
            showCreateEventModal = true;
        }
        
        private void CloseCreateEventModal()
        {
            showCreateEventModal = false;
        }
        
        /// <summary>
        /// Converts the image to JPEG within 800×600. The buffer is sized from the resized file.
        /// The read is capped at 512000 bytes, so a larger result throws and is reported through
        /// errorMessage.
        /// </summary>
        private async Task HandleEventImageUpload(InputFileChangeEventArgs e)
        {
            try
            {
                var format = "image/jpeg";
                var resizedImageFile = await e.File.RequestImageFileAsync(format, 800, 600);
                var buffer = new byte[resizedImageFile.Size];
                await using var stream = resizedImageFile.OpenReadStream(maxAllowedSize: 512000);
                // ReadExactlyAsync either fills the whole buffer or throws, so the data URL never
                // contains a partly read image.
                await stream.ReadExactlyAsync(buffer);
                newEvent.ImageData = $"data:{format};base64,{Convert.ToBase64String(buffer)}";
            }
            catch (Exception ex)
            {
                errorMessage = "Error uploading image: " + ex.Message;
                Console.WriteLine(errorMessage);
            }
        }
        
        /// <summary>
        /// Sends newEvent unchanged. The modal closes only after both the create and the event
        /// reload succeed.
        /// </summary>
        private async Task CreateEvent()
        {
            try
            {
                await EventService.CreateEventAsync(newEvent);
                await LoadEvents();
                CloseCreateEventModal();
            }
            catch (Exception ex)
            {
                errorMessage = "Error creating event: " + ex.Message;
                Console.WriteLine(errorMessage);
            }
        }
        
        /// <summary>
        /// The attendance lookup and the modal happen only when the event exists and belongs to
        /// this group. Otherwise selectedEvent is still assigned but nothing opens.
        /// </summary>
        private async Task OpenEventDetailsModal(int eventId)
        {
            try
            {
                selectedEvent = await EventService.GetEventByIdAsync(eventId);
                if (selectedEvent != null && selectedEvent.GroupId == GroupId)
                {
                    isUserAttendingSelectedEvent = await EventService.IsUserAttendingEventAsync(eventId, currentUser.Id);
                    showEventDetailsModal = true;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error opening event details: {ex.Message}");
            }
        }
        
        private void CloseEventDetailsModal()
        {
            // Resetting selectedEvent makes AttendEvent, WithdrawFromEvent and DeleteEvent return
            // early until another event is opened.
            showEventDetailsModal = false;
            selectedEvent = null;
        }
        
        /// <summary>
        /// On success, sets the attending flag locally, refetches the event so its details are
        /// current, and reloads the sorted list. A false result changes nothing.
        /// </summary>
        private async Task AttendEvent()
        {
            if (selectedEvent == null || currentUser == null) return;
            
            try
            {
                var success = await EventService.AttendEventAsync(selectedEvent.Id, currentUser.Id);
                if (success)
                {
                    isUserAttendingSelectedEvent = true;
                    selectedEvent = await EventService.GetEventByIdAsync(selectedEvent.Id);
                    await LoadEvents();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error attending event: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Mirrors AttendEvent: on success it clears the flag and refreshes both the selected event
        /// and the list.
        /// </summary>
        private async Task WithdrawFromEvent()
        {
            if (selectedEvent == null || currentUser == null) return;
            
            try
            {
                var success = await EventService.WithdrawFromEventAsync(selectedEvent.Id, currentUser.Id);
                if (success)
                {
                    isUserAttendingSelectedEvent = false;
                    selectedEvent = await EventService.GetEventByIdAsync(selectedEvent.Id);
                    await LoadEvents();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error withdrawing from event: {ex.Message}");
            }
        }
        
        private async Task DeleteEvent()
        {
            // Only the event's creator gets past this check.
            if (selectedEvent == null || currentUser == null || 
                selectedEvent.CreatorId != currentUser.Id) return;
            
            try
            {
                var success = await EventService.DeleteEventAsync(selectedEvent.Id);
                if (success)
                {
                    // The modal is closed before the list reloads, so the deleted event is no
                    // longer selected.
                    CloseEventDetailsModal();
                    await LoadEvents();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error deleting event: {ex.Message}");
            }
        }

        /// <summary>
        /// Clears only the banner text. messageType keeps its last value until the next message is
        /// set.
        /// </summary>
        private void ClearMessage()
        {
            message = null;
        }
        
        /// <summary>
        /// 10 * 1024 * 1024 is 10485760 bytes. A file passes only if its content type starts with
        /// image/ or video/. For example, video/mp4 gives mediaType "video" and a data URL that
        /// starts data:video/mp4;base64. A rejected file leaves any earlier attachment in place.
        /// </summary>
        private async Task OnMediaUpload(InputFileChangeEventArgs e)
        {
            try
            {
                isUploadingMedia = true;
                
                // Set a 10MB size limit for post media
                var maxFileSize = 10 * 1024 * 1024; // 10MB
                
                if (e.File.Size > maxFileSize)
                {
                    errorMessage = "The file is too large. Maximum size is 10MB.";
                    // Returning early here still runs the finally block, which clears
                    // isUploadingMedia.
                    return;
                }
                
                bool isImage = e.File.ContentType.StartsWith("image/");
                bool isVideo = e.File.ContentType.StartsWith("video/");
                
                if (!isImage && !isVideo)
                {
                    errorMessage = "Only image and video files are supported.";
                    return;
                }
                
                // Store the type
                mediaType = isImage ? "image" : "video";
                
                // Read the file and convert to base64
                using (var stream = e.File.OpenReadStream(maxFileSize))
                using (var ms = new System.IO.MemoryStream())
                {
                    await stream.CopyToAsync(ms);
                    var buffer = ms.ToArray();
                    
                    // Store the media data
                    mediaData = $"data:{e.File.ContentType};base64,{Convert.ToBase64String(buffer)}";
                }
            }
            catch (Exception ex)
            {
                errorMessage = "Error uploading media: " + ex.Message;
                Console.WriteLine(errorMessage);
            }
            finally
            {
                isUploadingMedia = false;
            }
        }
        
        /// <summary>
        /// Called after a post is created and before a questionnaire is built, so an attachment is
        /// never reused.
        /// </summary>
        private void ClearMedia()
        {
            mediaData = null;
            mediaType = null;
        }
    }
}
