/*
 * Shows one post with its author, media, reaction counts and comments in a dark Bootstrap-styled
 * modal, and lets the signed-in user add a comment. BuildRenderTree builds the markup by hand and
 * hands the post card, comment list and comment form to three helpers, but only once a post has
 * loaded. OnInitializedAsync reads the current user's id from the authentication state. Each time
 * parameters arrive with a PostId, the modal opens and LoadPost fetches the post through
 * IPostService. AddComment saves through ICommentService and then reloads the post, and CloseModal
 * hides the modal and notifies the parent through OnClose.
 */
using Community.Models;
using Community.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Linq;
using System.Security.Claims;

namespace Community.Components
{
    public class PostDetailModal : ComponentBase
    {
        /// <summary>
        /// Used for the post author and for every commenter whenever their ProfileImage is null or
        /// empty.
        /// </summary>
        private const string DefaultProfileImage = "/images/default-profile.png";

        /// <summary>
        /// CSS for the dark-* classes and the button overrides; BuildRenderTree emits it as raw
        /// markup on every render, whether or not the modal is open.
        /// </summary>
        private const string DarkThemeStyles = "<style>\r\n    .dark-modal {\r\n        background-color: #252525;\r\n        color: white;\r\n        border: 1px solid #3d3d3d;\r\n    }\r\n    \r\n    .dark-card {\r\n        background-color: #333;\r\n        border: 1px solid #3d3d3d;\r\n    }\r\n    \r\n    .dark-list-item {\r\n        background-color: #333;\r\n        border: 1px solid #3d3d3d;\r\n        margin-bottom: 8px;\r\n        border-radius: 4px;\r\n        transition: background-color 0.2s;\r\n    }\r\n    \r\n    .dark-list-item:hover {\r\n        background-color: #404040;\r\n    }\r\n    \r\n    .dark-textarea {\r\n        background-color: #1d1d1d;\r\n        border: 1px solid #3d3d3d;\r\n        color: white;\r\n    }\r\n    \r\n    .dark-textarea:focus {\r\n        background-color: #1d1d1d;\r\n        border-color: #0d6efd;\r\n        box-shadow: 0 0 0 0.25rem rgba(13, 110, 253, 0.25);\r\n        color: white;\r\n    }\r\n    \r\n    .modal-header, .modal-footer {\r\n        border-color: #3d3d3d;\r\n    }\r\n    \r\n    .btn-primary {\r\n        background-color: #0d6efd;\r\n        border-color: #0d6efd;\r\n    }\r\n    \r\n    .btn-primary:hover {\r\n        background-color: #0b5ed7;\r\n        border-color: #0a58ca;\r\n    }\r\n    \r\n    .btn-secondary {\r\n        background-color: #6c757d;\r\n        border-color: #6c757d;\r\n    }\r\n    \r\n    .btn-secondary:hover {\r\n        background-color: #5c636a;\r\n        border-color: #565e64;\r\n    }\r\n</style>";

        [Inject]
        private AuthenticationStateProvider AuthenticationStateProvider { get; set; }
        
        [Inject]
        private ICommentService CommentService { get; set; }
        
        [Inject]
        private IPostService PostService { get; set; }
        
        /// <summary>
        /// Any non-null value opens the modal and triggers a fetch; see OnParametersSetAsync.
        /// </summary>
        [Parameter]
        public int? PostId { get; set; }
        
        /// <summary>
        /// CloseModal invokes this with no argument, so the parent receives null as the object.
        /// </summary>
        [Parameter]
        public EventCallback<object> OnClose { get; set; }
        
        /// <summary>
        /// Only OnParametersSetAsync and CloseModal change this flag; it drives the show/hide
        /// classes and the backdrop.
        /// </summary>
        private bool isOpen = false;
        /// <summary>
        /// Starts true so that a render before any fetch shows the spinner rather than "Post not
        /// found".
        /// </summary>
        private bool isLoading = true;
        /// <summary>
        /// When the fetch returns null, the body shows "Post not found" and none of the three
        /// helpers run.
        /// </summary>
        private Post post;
        /// <summary>
        /// Two-way bound to the textarea and cleared after a successful save.
        /// </summary>
        private string newCommentText = string.Empty;
        /// <summary>
        /// Stays null for an anonymous user and is copied as is into each new comment's UserId.
        /// </summary>
        private string currentUserId;

        /// <summary>
        /// Sequence numbers are fixed per source position so the diff can match frames between
        /// renders; the body leaves 22–134 to the three helpers, which is why the footer resumes at
        /// 135.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            // The modal is always in the tree and only these classes hide or show it, so the
            // component and its fields stay alive while it is hidden.
            builder.AddAttribute(1, "class", "modal " + (isOpen ? "show d-block" : "d-none"));
            builder.AddAttribute(2, "tabindex", "-1");
            builder.AddAttribute(3, "role", "dialog");

            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "modal-dialog modal-lg");
            builder.AddAttribute(6, "role", "document");

            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "modal-content dark-modal");

            // Header
            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "modal-header");
            builder.AddMarkupContent(11, "<h5 class=\"modal-title\">Post Details</h5>\n");
            builder.OpenElement(12, "button");
            builder.AddAttribute(13, "type", "button");
            builder.AddAttribute(14, "class", "btn-close btn-close-white");
            // The factory wraps the async CloseModal so Blazor awaits it and re-renders once it
            // completes.
            builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseModal));
            builder.AddAttribute(16, "aria-label", "Close");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(17, "\n");

            // Body
            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "modal-body");
            // Three states are checked in order: spinner, then no post, then the full view; the
            // helpers run only in the last, so they can dereference post without a null check.
            if (isLoading)
            {
                builder.AddMarkupContent(20, "<div class=\"text-center\"><div class=\"spinner-border text-light\" role=\"status\"><span class=\"visually-hidden\">Loading...</span></div></div>");
            }
            else if (post == null)
            {
                builder.AddMarkupContent(21, "<p class=\"text-center text-light\">Post not found</p>");
            }
            else
            {
                RenderPostCard(builder);
                RenderComments(builder);
                RenderCommentForm(builder);
            }
            builder.CloseElement();
            builder.AddMarkupContent(135, "\n");

            // Footer
            builder.OpenElement(136, "div");
            builder.AddAttribute(137, "class", "modal-footer");
            builder.OpenElement(138, "button");
            builder.AddAttribute(139, "type", "button");
            builder.AddAttribute(140, "class", "btn btn-secondary");
            builder.AddAttribute(141, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseModal));
            builder.AddContent(142, "Close");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // Bootstrap's backdrop is a separate sibling element, added only while open so it
            // stops dimming the page after closing.
            if (isOpen)
            {
                builder.AddMarkupContent(143, "<div class=\"modal-backdrop fade show\"></div>");
            }

            builder.AddMarkupContent(144, DarkThemeStyles);
        }

        /// <summary>
        /// Writes the post card: author row, text, optional media and the like, dislike and comment
        /// counters. It requires post to be non-null.
        /// </summary>
        private void RenderPostCard(RenderTreeBuilder builder)
        {
            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "card mb-4 dark-card");
            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "card-body");

            // Author
            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", "d-flex align-items-center mb-3");
            builder.OpenElement(28, "img");
            // User may be null; the null-conditional together with IsNullOrEmpty sends both a
            // missing user and a blank image to the default.
            builder.AddAttribute(29, "src", string.IsNullOrEmpty(post.User?.ProfileImage) ? DefaultProfileImage : post.User.ProfileImage);
            builder.AddAttribute(30, "alt", "Profile");
            builder.AddAttribute(31, "class", "rounded-circle me-2");
            builder.AddAttribute(32, "width", "40");
            builder.AddAttribute(33, "height", "40");
            // no-referrer keeps the page URL out of the image request, and crossorigin=anonymous
            // fetches the image through CORS without credentials.
            builder.AddAttribute(34, "referrerpolicy", "no-referrer");
            builder.AddAttribute(35, "crossorigin", "anonymous");
            builder.CloseElement();
            builder.AddMarkupContent(36, "\n");
            builder.OpenElement(37, "div");
            builder.OpenElement(38, "h6");
            builder.AddAttribute(39, "class", "mb-0 text-light");
            builder.AddContent(40, post.User?.FullName);
            builder.CloseElement();
            builder.AddMarkupContent(41, "\n");
            builder.OpenElement(42, "small");
            builder.AddAttribute(43, "class", "text-muted");
            // "g" is the current culture's general pattern: short date followed by short time.
            builder.AddContent(44, post.CreatedAt.ToString("g"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(45, "\n");

            // Text
            builder.OpenElement(46, "p");
            builder.AddAttribute(47, "class", "card-text text-light");
            // AddContent emits text, not markup, so the post text is HTML-encoded when rendered.
            builder.AddContent(48, post.Text);
            builder.CloseElement();

            // Media
            if (!string.IsNullOrEmpty(post.MediaData))
            {
                builder.OpenElement(49, "div");
                builder.AddAttribute(50, "class", "post-media mb-3");
                if (post.MediaType == "image")
                {
                    builder.OpenElement(51, "img");
                    // MediaData goes into src unchanged, so it must already be something the
                    // browser can load.
                    builder.AddAttribute(52, "src", post.MediaData);
                    builder.AddAttribute(53, "alt", "Post image");
                    builder.AddAttribute(54, "class", "img-fluid rounded");
                    builder.CloseElement();
                }
                else if (post.MediaType == "video")
                {
                    builder.OpenElement(55, "video");
                    // An attribute added with no value renders as the boolean controls attribute.
                    builder.AddAttribute(56, "controls");
                    builder.AddAttribute(57, "class", "img-fluid rounded");
                    builder.OpenElement(58, "source");
                    builder.AddAttribute(59, "src", post.MediaData);
                    builder.CloseElement();
                    // Only browsers that cannot play the video element show this fallback text.
                    builder.AddMarkupContent(60, "\nYour browser does not support the video tag.\n");
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            // Counters
            builder.OpenElement(61, "div");
            builder.AddAttribute(62, "class", "d-flex justify-content-between");
            builder.OpenElement(63, "div");
            builder.OpenElement(64, "span");
            builder.AddAttribute(65, "class", "me-2 text-light");
            builder.AddMarkupContent(66, "<i class=\"bi bi-hand-thumbs-up\"></i> ");
            builder.AddContent(67, post.LikeCount);
            builder.CloseElement();
            builder.AddMarkupContent(68, "\n");
            builder.OpenElement(69, "span");
            builder.AddAttribute(70, "class", "text-light");
            builder.AddMarkupContent(71, "<i class=\"bi bi-hand-thumbs-down\"></i> ");
            builder.AddContent(72, post.DislikeCount);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(73, "\n");
            builder.OpenElement(74, "span");
            builder.AddAttribute(75, "class", "text-light");
            builder.AddMarkupContent(76, "<i class=\"bi bi-chat\"></i> ");
            // A null Comments list counts as zero, matching the empty case in RenderComments.
            builder.AddContent(77, post.Comments?.Count ?? 0);
            builder.AddMarkupContent(78, " Comments\n");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Lists comments newest first, or a placeholder when there are none; the heading is
        /// written in both cases.
        /// </summary>
        private void RenderComments(RenderTreeBuilder builder)
        {
            builder.AddMarkupContent(79, "<h6 class=\"text-light\">Comments</h6>");
            if (post.Comments == null || post.Comments.Count == 0)
            {
                builder.AddMarkupContent(80, "<p class=\"text-light\">No comments yet.</p>");
                return;
            }

            builder.OpenElement(81, "div");
            builder.AddAttribute(82, "class", "list-group mb-3");
            // OrderByDescending yields a sorted sequence without reordering post.Comments, and
            // because the sort is stable, comments with equal timestamps keep their stored order.
            foreach (var comment in post.Comments.OrderByDescending(c => c.CreatedAt))
            {
                builder.OpenElement(83, "div");
                builder.AddAttribute(84, "class", "list-group-item dark-list-item");

                builder.OpenElement(85, "div");
                builder.AddAttribute(86, "class", "d-flex align-items-center mb-2");
                builder.OpenElement(87, "img");
                // The same fallback as the author image, applied to each comment.
                builder.AddAttribute(88, "src", string.IsNullOrEmpty(comment.User?.ProfileImage) ? DefaultProfileImage : comment.User.ProfileImage);
                builder.AddAttribute(89, "alt", "Profile");
                builder.AddAttribute(90, "class", "rounded-circle me-2");
                builder.AddAttribute(91, "width", "30");
                builder.AddAttribute(92, "height", "30");
                builder.AddAttribute(93, "referrerpolicy", "no-referrer");
                builder.AddAttribute(94, "crossorigin", "anonymous");
                builder.CloseElement();
                builder.AddMarkupContent(95, "\n");
                builder.OpenElement(96, "div");
                builder.OpenElement(97, "h6");
                builder.AddAttribute(98, "class", "mb-0 text-light");
                builder.AddContent(99, comment.User?.FullName);
                builder.CloseElement();
                builder.AddMarkupContent(100, "\n");
                builder.OpenElement(101, "small");
                builder.AddAttribute(102, "class", "text-muted");
                builder.AddContent(103, comment.CreatedAt.ToString("g"));
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(104, "\n");

                builder.OpenElement(105, "p");
                builder.AddAttribute(106, "class", "mb-1 text-light");
                builder.AddContent(107, comment.Text);
                builder.CloseElement();
                builder.AddMarkupContent(108, "\n");

                builder.OpenElement(109, "div");
                builder.AddAttribute(110, "class", "d-flex");
                builder.OpenElement(111, "span");
                builder.AddAttribute(112, "class", "me-2 text-light");
                builder.AddMarkupContent(113, "<i class=\"bi bi-hand-thumbs-up\"></i> ");
                builder.AddContent(114, comment.LikeCount);
                builder.CloseElement();
                builder.AddMarkupContent(115, "\n");
                builder.OpenElement(116, "span");
                builder.AddAttribute(117, "class", "text-light");
                builder.AddMarkupContent(118, "<i class=\"bi bi-hand-thumbs-down\"></i> ");
                builder.AddContent(119, comment.DislikeCount);
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
        }

        /// <summary>
        /// Writes the textarea bound to newCommentText and the submit button that calls AddComment.
        /// </summary>
        private void RenderCommentForm(RenderTreeBuilder builder)
        {
            builder.OpenElement(120, "div");
            builder.AddAttribute(121, "class", "mb-3");
            builder.AddMarkupContent(122, "<label for=\"newComment\" class=\"form-label text-light\">Add a comment</label>\n");
            builder.OpenElement(123, "textarea");
            builder.AddAttribute(124, "class", "form-control dark-textarea");
            builder.AddAttribute(125, "id", "newComment");
            builder.AddAttribute(126, "rows", "2");
            // BindConverter formats the field into the value attribute; together with the oninput
            // binder below, this forms the two-way binding.
            builder.AddAttribute(127, "value", BindConverter.FormatValue(newCommentText));
            // The binding fires on "input", so newCommentText and the button's disabled state
            // follow each keystroke and the button is enabled before it is clicked.
            builder.AddAttribute(128, "oninput", EventCallback.Factory.CreateBinder(this, (string value) => newCommentText = value, newCommentText));
            // Marks value as the attribute the binder updates, so the renderer records the
            // browser's new value and does not overwrite the user's typing on the next diff.
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(129, "\n");

            builder.OpenElement(130, "button");
            builder.AddAttribute(131, "class", "btn btn-primary");
            builder.AddAttribute(132, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddComment));
            // A false bool makes Blazor drop the attribute. Whitespace-only text counts as empty,
            // the same test AddComment repeats before saving.
            builder.AddAttribute(133, "disabled", string.IsNullOrWhiteSpace(newCommentText));
            builder.AddMarkupContent(134, "\nPost Comment\n");
            builder.CloseElement();
        }
        
        /// <summary>
        /// Blazor runs this before the first OnParametersSetAsync, so currentUserId is already
        /// settled when the first post loads; for an unauthenticated user it stays null.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            var authState = await AuthenticationStateProvider.GetAuthenticationStateAsync();
            var user = authState.User;
            
            if (user.Identity.IsAuthenticated)
            {
                // NameIdentifier is the claim type that carries the user id; if the claim is
                // missing, currentUserId also stays null.
                currentUserId = user.FindFirst(c => c.Type == ClaimTypes.NameIdentifier)?.Value;
            }
        }
        
        /// <summary>
        /// This runs whenever the parent supplies parameters, so every call with a PostId reopens
        /// the modal and fetches again, even for the same id. A null PostId changes nothing,
        /// leaving an open modal and its post in place.
        /// </summary>
        protected override async Task OnParametersSetAsync()
        {
            if (PostId.HasValue)
            {
                isOpen = true;
                await LoadPost();
            }
        }
        
        private async Task LoadPost()
        {
            // Set before the fetch so that any render during the await shows the spinner.
            isLoading = true;
            try
            {
                // PostId.Value throws if PostId is null, so callers must have a PostId; AddComment
                // also reloads by PostId, not by post.Id.
                post = await PostService.GetPostByIdAsync(PostId.Value);
            }
            finally
            {
                isLoading = false;
                StateHasChanged();
            }
        }
        
        /// <summary>
        /// Ignores blank text or a missing post. Otherwise it saves one comment, clears the box and
        /// reloads, so the list and the counter include the new comment.
        /// </summary>
        private async Task AddComment()
        {
            if (string.IsNullOrWhiteSpace(newCommentText) || post == null)
                return;
                
            var comment = new Comment
            {
                Text = newCommentText,
                PostId = post.Id,
                UserId = currentUserId,
                CreatedAt = DateTime.UtcNow
            };
            
            await CommentService.CreateCommentAsync(comment);
            // Cleared only after the save returns, so if CreateCommentAsync throws, the typed text
            // is kept.
            newCommentText = string.Empty;
            
            // Reload the post to get the new comment
            await LoadPost();
        }
        
        /// <summary>
        /// isOpen is cleared before the parent callback runs; if the parent then passes a non-null
        /// PostId again, OnParametersSetAsync reopens the modal.
        /// </summary>
        private async Task CloseModal()
        {
            isOpen = false;
            await OnClose.InvokeAsync();
        }
    }
}
