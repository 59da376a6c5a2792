/*
 * Code-behind for a Blazor timeline page. On start it resolves the signed-in user, redirecting
 * when there is none, then loads that user's timeline posts. Each action (posting with optional
 * media, posting a questionnaire, voting, commenting, reacting) calls the matching injected
 * service and then reloads the whole post list through LoadPosts, so the rendered state reflects
 * the services. Form input lives in fields, some keyed by post id. Errors are caught per action
 * and written to the console rather than shown on the page.
 */
using Community.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Identity;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Community.Services;

namespace Community.Pages
{
    public partial class Index : ComponentBase
    {
        /// <summary>
        /// All injected members are filled by the framework before OnInitializedAsync runs, which
        /// is why the null-forgiving initializers are used.
        /// </summary>
        [Inject]
        private NavigationManager NavigationManager { get; set; } = null!;
        
        [Inject]
        private AuthenticationStateProvider AuthenticationStateProvider { get; set; } = null!;
        
        [Inject]
        private IQuestionnaireService QuestionnaireService { get; set; } = null!;
        
        [Inject]
        private IReactionService ReactionService { get; set; } = null!;
        
        [Inject]
        private ICommentService CommentService { get; set; } = null!;

        [Inject]
        private IPostService PostService { get; set; } = null!;

        [Inject]
        private UserManager<ApplicationUser> UserManager { get; set; } = null!;

        /// <summary>
        /// Stays null until OnInitializedAsync resolves the user; every action below returns early
        /// while it is null.
        /// </summary>
        private ApplicationUser? currentUser;
        /// <summary>
        /// Shared body text for both CreatePost and CreateQuestionnaire, so switching tabs keeps
        /// what was typed.
        /// </summary>
        private string newPostText = "";
        
        // Questionnaire related fields
        private bool includeQuestionnaire = false;
        private string questionnaireTitle = "";
        /// <summary>
        /// Starts with two blank entries because a questionnaire needs at least two non-blank
        /// options, and RemoveQuestionnaireOption never drops below two entries.
        /// </summary>
        private List<string> questionnaireOptions = new List<string> { "", "" };
        
        // Posts related fields
        private List<Post> posts = new List<Post>();
        /// <summary>
        /// Set to false in the finally of OnInitializedAsync; on the unauthenticated path the
        /// method returns before that block, so it stays true.
        /// </summary>
        private bool isLoading = true;
        
        // Comments related fields
        private Dictionary<int, string> newCommentTexts = new Dictionary<int, string>();
        /// <summary>
        /// Keyed by post id. Entries are added but never removed, so ids of posts no longer on the
        /// timeline remain.
        /// </summary>
        private Dictionary<int, bool> showCommentForms = new Dictionary<int, bool>();

        // Media related fields
        private string? mediaData;
        /// <summary>
        /// Holds "image" or "video" once an upload succeeds, otherwise null.
        /// </summary>
        private string? mediaType;
        /// <summary>
        /// Normally "post" or "questionnaire", but SetActiveTab accepts any string.
        /// </summary>
        private string activeTab = "post";
        /// <summary>
        /// True only while OnMediaUpload runs; the finally resets it, including after its early
        /// returns.
        /// </summary>
        private bool isUploadingMedia = false;

        protected override async Task OnInitializedAsync()
        {
            var authState = await AuthenticationStateProvider.GetAuthenticationStateAsync();
            var user = authState.User;

            if (!user.Identity.IsAuthenticated)
            {
                // forceLoad true makes a full browser request, so the server-side Identity page
                // handles the route instead of the Blazor router.
                NavigationManager.NavigateTo("Identity/Account/Login", true);
                return;
            }

            try
            {
                // A null result means the authenticated principal maps to no stored user, which
                // triggers the logout redirect below.
                currentUser = await UserManager.GetUserAsync(user);
                if (currentUser != null)
                {
                    await LoadPosts();
                }
                else
                {
                    NavigationManager.NavigateTo("Identity/Account/Logout", true);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error loading user: " + ex.Message);
            }
            finally
            {
                isLoading = false;
            }
        }

        private async Task LoadPosts()
        {
            if (currentUser == null) return;
            
            try
            {
                // Replaces the whole list. The loop below adds only missing keys, so unsent
                // comment text and open comment forms survive the reload that follows every
                // action.
                posts = (await PostService.GetTimelinePostsForUserAsync(currentUser.Id)).ToList();
                
                // Initialize comment dictionaries for all loaded posts
                foreach (var post in posts)
                {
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
            catch (Exception ex)
            {
                Console.WriteLine("Error loading posts: " + ex.Message);
            }
        }

        private async Task OnMediaUpload(InputFileChangeEventArgs e)
        {
            try
            {
                isUploadingMedia = true;
                // 10 * 1024 * 1024 = 10,485,760 bytes; the same limit is passed to OpenReadStream,
                // which enforces it on its own.
                const long maxFileSize = 10 * 1024 * 1024; // 10MB

                if (e.File.Size > maxFileSize)
                {
                    Console.WriteLine("The file is too large. Maximum size is 10MB.");
                    return;
                }

                // Decided from the content type the browser reports, for example "image/png"
                // counts as an image and "application/pdf" is rejected.
                var isImage = e.File.ContentType.StartsWith("image/");
                var isVideo = e.File.ContentType.StartsWith("video/");

                if (!isImage && !isVideo)
                {
                    Console.WriteLine("Only image and video files are supported.");
                    return;
                }

                mediaType = isImage ? "image" : "video";

                // The whole file is buffered in memory before encoding.
                using var stream = e.File.OpenReadStream(maxFileSize);
                using var ms = new MemoryStream();
                await stream.CopyToAsync(ms);
                var buffer = ms.ToArray();
                
                // Builds a data URL such as "data:image/png;base64,...". Base64 makes the text
                // about 4/3 of the byte size, so a 10 MB file becomes roughly 13.4 MB of text,
                // which is stored in Post.MediaData.
                mediaData = $"data:{e.File.ContentType};base64,{Convert.ToBase64String(buffer)}";
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error uploading media: " + ex.Message);
            }
            finally
            {
                isUploadingMedia = false;
            }
        }

        private void ClearMedia()
        {
            mediaData = null;
            mediaType = null;
        }

        private async Task CreatePost()
        {
            // Media alone is not enough; a post needs non-blank text.
            if (string.IsNullOrWhiteSpace(newPostText) || currentUser == null)
                return;
            
            try
            {
                var post = new Post
                {
                    Text = newPostText,
                    UserId = currentUser.Id,
                    CreatedAt = DateTime.UtcNow,
                    MediaData = mediaData ?? "",
                    MediaType = mediaType ?? ""
                };
                
                // The form is cleared only after the service call returns, so on an exception the
                // text and media stay in place.
                await PostService.CreatePostAsync(post);
                newPostText = "";
                ClearMedia();
                await LoadPosts();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error creating post: " + ex.Message);
            }
        }

        private async Task CreateQuestionnaire()
        {
            // Requires text, a title and at least two non-blank options; for example options
            // {"Yes", "  ", ""} count as one, so nothing is created.
            if (string.IsNullOrWhiteSpace(newPostText) || 
                string.IsNullOrWhiteSpace(questionnaireTitle) || 
                currentUser == null ||
                questionnaireOptions.Count(o => !string.IsNullOrWhiteSpace(o)) < 2)
                return;
            
            try
            {
                // Clear any media since we don't support both at once
                ClearMedia();
                
                // Create the post first
                var post = new Post
                {
                    Text = newPostText,
                    UserId = currentUser.Id,
                    CreatedAt = DateTime.UtcNow,
                    MediaData = "",
                    MediaType = ""
                };
                
                // The returned post's Id becomes the questionnaire's PostId, so the post must be
                // created first.
                var createdPost = await PostService.CreatePostAsync(post);
                
                // Now create the questionnaire
                var questionnaire = new Questionnaire
                {
                    Title = questionnaireTitle,
                    PostId = createdPost.Id
                };
                
                var createdQuestionnaire = await QuestionnaireService.CreateQuestionnaireAsync(questionnaire);
                
                // Add options to the questionnaire
                foreach (var option in questionnaireOptions.Where(o => !string.IsNullOrWhiteSpace(o)))
                {
                    // One call per non-blank option. If a call throws, the post and questionnaire
                    // already exist with only the earlier options, and the form fields are not
                    // reset.
                    await QuestionnaireService.AddOptionAsync(createdQuestionnaire.Id, option);
                }
                
                newPostText = "";
                questionnaireTitle = "";
                // Resets to two blanks, restoring the minimum the form starts with.
                questionnaireOptions = new List<string> { "", "" };
                // Returns the form to the plain post tab after success.
                activeTab = "post";
                
                await LoadPosts();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error creating questionnaire: " + ex.Message);
            }
        }

        private void AddQuestionnaireOption()
        {
            questionnaireOptions.Add("");
        }

        private void RemoveQuestionnaireOption(int index)
        {
            // With only two entries or an out-of-range index this does nothing, so removing index
            // 0 from two options is a no-op.
            if (questionnaireOptions.Count > 2 && index >= 0 && index < questionnaireOptions.Count)
            {
                questionnaireOptions.RemoveAt(index);
            }
        }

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

        private async Task VoteForOption(int optionId)
        {
            if (currentUser == null)
                return;
            
            try
            {
                await QuestionnaireService.VoteForOptionAsync(optionId, currentUser.Id);
                // Reloads posts so vote counts in the rendered list come from the service.
                await LoadPosts();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error voting for option: " + ex.Message);
            }
        }

        private async Task<bool> HasUserVotedForQuestionnaire(int questionnaireId)
        {
            if (currentUser == null)
                return false;
            
            // Queries the service on every call; the answer is not cached on the page.
            return await QuestionnaireService.HasUserVotedAsync(questionnaireId, currentUser.Id);
        }

        private void ToggleCommentForm(int postId)
        {
            // A missing key counts as closed, so the first toggle opens the form.
            if (showCommentForms.ContainsKey(postId))
            {
                showCommentForms[postId] = !showCommentForms[postId];
            }
            else
            {
                showCommentForms[postId] = true;
            }
        }

        private async Task CreateComment(int postId)
        {
            // The key check is needed because comment text entries exist only for posts seen by
            // LoadPosts.
            if (!newCommentTexts.ContainsKey(postId) || string.IsNullOrWhiteSpace(newCommentTexts[postId]) || currentUser == null)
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
                // Clears only this post's draft; drafts for other posts are kept.
                newCommentTexts[postId] = "";
                await LoadPosts();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error creating comment: " + ex.Message);
            }
        }

        private async Task ReactToPost(int postId, ReactionType type)
        {
            if (currentUser == null)
                return;
            
            try
            {
                // The service receives post, user and reaction type; the reload afterwards lets
                // HasUserReactedToPost read the updated Reactions.
                await ReactionService.TogglePostReactionAsync(postId, currentUser.Id, type);
                await LoadPosts();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error reacting to post: " + ex.Message);
            }
        }

        private async Task ReactToComment(int commentId, ReactionType type)
        {
            if (currentUser == null)
                return;
            
            try
            {
                // Same pattern as ReactToPost, applied to a comment id.
                await ReactionService.ToggleCommentReactionAsync(commentId, currentUser.Id, type);
                await LoadPosts();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error reacting to comment: " + ex.Message);
            }
        }

        private bool HasUserReactedToPost(int postId, ReactionType type)
        {
            if (currentUser == null)
                return false;
                
            // Checks only the in-memory posts from the last LoadPosts, not the service, so the
            // result reflects the last reload.
            var post = posts.FirstOrDefault(p => p.Id == postId);
            if (post == null)
                return false;
                
            return post.Reactions.Any(r => r.UserId == currentUser.Id && r.Type == type);
        }

        private bool HasUserReactedToComment(int commentId, ReactionType type)
        {
            if (currentUser == null)
                return false;
                
            // Flattens the comments of all loaded posts; a comment whose post is not loaded yields
            // false.
            var comment = posts.SelectMany(p => p.Comments).FirstOrDefault(c => c.Id == commentId);
            if (comment == null)
                return false;
                
            return comment.Reactions.Any(r => r.UserId == currentUser.Id && r.Type == type);
        }

        private void NavigateToGroup(int groupId)
        {
            // No forceLoad here, so navigation stays inside the Blazor router.
            NavigationManager.NavigateTo($"/group/{groupId}");
        }
    }
}
