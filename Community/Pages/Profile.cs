/*
 * Blazor page component that shows the signed-in member's profile with their posts, groups and
 * upcoming events, plus a modal for editing their own details. OnInitializedAsync finds the member
 * from the authentication state, and LoadUserData then fills three capped sequences from the post,
 * group and event services. The render helpers read that state, and their click handlers change
 * it: they switch the tab, raise a page size, vote or submit the form. Each handler re-queries its
 * service, and Blazor re-renders once the handler finishes. Editing works on a detached copy,
 * which is applied to currentUser only when it is submitted.
 */
namespace Community.Pages
{
    using Microsoft.AspNetCore.Components;
    using Microsoft.AspNetCore.Components.Authorization;
    using Microsoft.AspNetCore.Components.Forms;
    using Microsoft.AspNetCore.Components.Rendering;
    using Microsoft.AspNetCore.Components.Web;
    using System;
    using System.Threading.Tasks;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Linq.Expressions;
    using Community.Models;
    using Community.Services;
    using System.Security.Claims;

    /// <summary>
    /// Routable page at /profile that shows the signed-in member's details, posts, groups and
    /// upcoming events. The render tree is built by hand, so every builder call carries a literal
    /// sequence number. Each number must stay fixed for its call site and increase in source order
    /// within a method. Each helper owns its own slice of the 0–330 range. Renumbering or sharing a
    /// number between two call sites breaks how Blazor diffs one render against the next.
    /// </summary>
    [Microsoft.AspNetCore.Components.Route("/profile")]
    public class Profile : Microsoft.AspNetCore.Components.ComponentBase
    {
        /// <summary>
        /// Every input in the edit form gets this inline dark-theme style, so changing it here
        /// restyles all six fields at once.
        /// </summary>
        private const string InputStyle = "background-color: #333; color: white; border-color: #555;";

        /// <summary>
        /// Blazor fills these properties by injection before any lifecycle method runs. The null!
        /// initializers only quiet nullable warnings; the real services replace them when the
        /// component is activated.
        /// </summary>
        [Microsoft.AspNetCore.Components.Inject]
        private Microsoft.AspNetCore.Components.NavigationManager NavigationManager { get; set; } = null!;
        [Microsoft.AspNetCore.Components.Inject]
        private Community.Services.IEventService EventService { get; set; } = null!;
        [Microsoft.AspNetCore.Components.Inject]
        private Community.Services.IQuestionnaireService QuestionnaireService { get; set; } = null!;
        [Microsoft.AspNetCore.Components.Inject]
        private Community.Services.IReactionService ReactionService { get; set; } = null!;
        [Microsoft.AspNetCore.Components.Inject]
        private Community.Services.ICommentService CommentService { get; set; } = null!;
        [Microsoft.AspNetCore.Components.Inject]
        private Community.Services.IGroupService GroupService { get; set; } = null!;
        [Microsoft.AspNetCore.Components.Inject]
        private Community.Services.IPostService PostService { get; set; } = null!;
        [Microsoft.AspNetCore.Components.Inject]
        private Community.Services.IApplicationUserService UserService { get; set; } = null!;
        [Microsoft.AspNetCore.Components.Inject]
        private AuthenticationStateProvider AuthenticationStateProvider { get; set; } = null!;

        /// <summary>
        /// Although it is declared non-nullable, this stays null until OnInitializedAsync finds the
        /// member. BuildRenderTree and VoteForOption both test for null and act on it.
        /// </summary>
        private ApplicationUser currentUser = null!;
        /// <summary>
        /// Made fresh by OpenEditProfileModal as a separate object, so the form's inputs write here
        /// and Cancel or the close button throws the edits away without touching currentUser.
        /// </summary>
        private ApplicationUser editUser = null!;
        /// <summary>
        /// These hold the capped results of LoadUserData and the LoadMore handlers. They are null
        /// before the first load, and the section renderers check for that before enumerating.
        /// </summary>
        private IEnumerable<Post> userPosts = null!;
        private IEnumerable<Group> userGroups = null!;
        private IEnumerable<Models.Event> userEvents = null!;
        private string? message;
        /// <summary>
        /// Page sizes start at 5, and each "Load more" click adds 5. After two clicks on posts,
        /// postsToShow is 15 and the next query takes up to 15 items. The whole list is fetched
        /// again each time rather than appended to.
        /// </summary>
        private int postsToShow = 5;
        private int groupsToShow = 5;
        private int eventsToShow = 5;
        /// <summary>
        /// Set only by the open, close and successful-submit paths. The modal renders only while
        /// this is true and editUser is set.
        /// </summary>
        private bool showEditProfileModal = false;
        /// <summary>
        /// LoadUserData and LoadMorePosts compare this against "post" or "questionnaire" to filter
        /// posts, and the tab markup compares it to decide which tab gets the "active" class.
        /// </summary>
        private string activeTab = "post"; // Default tab

        /// <summary>
        /// Runs on every render. Sequence numbers 0–2, 43–44, 145, 176 and 220 belong to this
        /// method; the helpers it calls use the ranges between them, so a new call here needs an
        /// unused number that fits source order.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.AddMarkupContent(0, "<link href=\"css/profile.css\" rel=\"stylesheet\">\r\n\r\n");
            builder.OpenElement(1, "div");
            builder.AddAttribute(2, "class", "profile-container");
            // Blazor renders once while OnInitializedAsync is still awaiting and again when it
            // finishes. The first pass therefore shows the loading text. It also stays on that
            // text if no authenticated member was found.
            if (currentUser != null)
            {
                RenderProfileHeader(builder);
                RenderBio(builder);

                // The posts, groups and events sections sit inside this wrapper in that order. The
                // markup at 145 and 176 is only whitespace between them.
                builder.OpenElement(43, "div");
                builder.AddAttribute(44, "class", "profile-content");
                RenderPostsSection(builder);
                builder.AddMarkupContent(145, "\r\n\r\n            ");
                RenderGroupsSection(builder);
                builder.AddMarkupContent(176, "\r\n\r\n            ");
                RenderEventsSection(builder);
                builder.CloseElement();
            }
            else
            {
                builder.AddMarkupContent(220, "<p>Loading profile...</p>");
            }
            builder.CloseElement();

            // The modal is emitted after the profile container closes, as a sibling, so its
            // full-screen overlay does not sit inside the profile layout.
            if (showEditProfileModal && editUser != null)
            {
                RenderEditProfileModal(builder);
            }
        }

        /// <summary>
        /// Uses sequence numbers 3–37. It shows the picture or an initial, the name, email, phone
        /// and birthday lines, and the button that opens the edit modal.
        /// </summary>
        private void RenderProfileHeader(RenderTreeBuilder builder)
        {
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "profile-header");

            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "profile-image");
            if (!string.IsNullOrEmpty(currentUser?.ProfileImage))
            {
                builder.OpenElement(7, "img");
                builder.AddAttribute(8, "src", currentUser.ProfileImage);
                builder.AddAttribute(9, "alt", "Profile");
                builder.AddAttribute(10, "class", "profile-picture");
                // With these two attributes the browser sends no Referer header and no credentials
                // when it fetches the image URL, which may point at another host.
                builder.AddAttribute(11, "referrerpolicy", "no-referrer");
                builder.AddAttribute(12, "crossorigin", "anonymous");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(13, "div");
                builder.AddAttribute(14, "class", "default-avatar");
                // The avatar falls back to the first character of the name, upper-cased: "zed"
                // shows "Z". An empty or null name shows "?".
                builder.AddContent(15, currentUser?.FullName?.Length > 0 ? currentUser.FullName.Substring(0, 1).ToUpper() : "?");
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.AddMarkupContent(16, "\r\n            ");
            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "profile-info");
            builder.OpenElement(19, "h2");
            builder.AddContent(20, currentUser!.FullName);
            builder.CloseElement();
            builder.AddMarkupContent(21, "\r\n                ");
            builder.OpenElement(22, "p");
            builder.AddMarkupContent(23, "<i class=\"fas fa-envelope\"></i> ");
            builder.AddContent(24, currentUser.Email);
            builder.CloseElement();
            builder.AddMarkupContent(25, "\r\n                ");
            builder.OpenElement(26, "p");
            builder.AddMarkupContent(27, "<i class=\"fas fa-phone\"></i> ");
            builder.AddContent(28, string.IsNullOrEmpty(currentUser.PhoneNumber) ? "No phone number" : currentUser.PhoneNumber);
            builder.CloseElement();
            builder.AddMarkupContent(29, "\r\n                ");
            builder.OpenElement(30, "p");
            builder.AddMarkupContent(31, "<i class=\"fas fa-birthday-cake\"></i> ");
            // No format provider is passed, so the month name comes from the current culture. Post
            // and event times below use the invariant culture instead.
            builder.AddContent(32, currentUser.Birthday.HasValue ? currentUser.Birthday.Value.ToString("MMMM d, yyyy") : "No birthday set");
            builder.CloseElement();
            builder.AddMarkupContent(33, "\r\n                ");
            builder.OpenElement(34, "button");
            builder.AddAttribute(35, "class", "edit-profile-button");
            // Creating the callback with this as the receiver makes Blazor re-render this
            // component after OpenEditProfileModal returns, which is what makes the modal appear.
            builder.AddAttribute(36, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenEditProfileModal));
            builder.AddMarkupContent(37, "<i class=\"fas fa-edit\"></i> Edit Profile\r\n                ");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        /// <summary>
        /// Uses sequence numbers 38–42. It shows the bio paragraph, or placeholder text when the
        /// bio is null or empty.
        /// </summary>
        private void RenderBio(RenderTreeBuilder builder)
        {
            builder.OpenElement(38, "div");
            builder.AddAttribute(39, "class", "profile-bio");
            builder.AddMarkupContent(40, "<h3>Something about me</h3>\r\n            ");
            builder.OpenElement(41, "p");
            builder.AddContent(42, string.IsNullOrEmpty(currentUser.Bio) ? "No bio added yet" : currentUser.Bio);
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Owns 45–61 and 140–144. The 62–139 range between them is used by RenderPost and
        /// RenderQuestionnaire once for every post in the list.
        /// </summary>
        private void RenderPostsSection(RenderTreeBuilder builder)
        {
            builder.OpenElement(45, "div");
            builder.AddAttribute(46, "class", "profile-section");
            builder.AddMarkupContent(47, "<h3>Posts</h3>\r\n                ");

            builder.OpenElement(48, "div");
            builder.AddAttribute(49, "class", "post-tabs");
            builder.OpenElement(50, "div");
            // The class ends up as "tab active" for the selected tab and "tab " for the other, so
            // CSS can style the selected one.
            builder.AddAttribute(51, "class", "tab " + (activeTab == "post" ? "active" : ""));
            // SetPostTab and SetQuestionnaireTab change activeTab and then reload all user data.
            // That is how clicking a tab swaps which posts are listed.
            builder.AddAttribute(52, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SetPostTab));
            builder.AddMarkupContent(53, "<i class=\"bi bi-file-text\"></i> Post\r\n                    ");
            builder.CloseElement();
            builder.AddMarkupContent(54, "\r\n                    ");
            builder.OpenElement(55, "div");
            builder.AddAttribute(56, "class", "tab " + (activeTab == "questionnaire" ? "active" : ""));
            builder.AddAttribute(57, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SetQuestionnaireTab));
            builder.AddMarkupContent(58, "<i class=\"bi bi-list-ul\"></i> Questionnaire\r\n                    ");
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(59, "\r\n                ");
            builder.OpenElement(60, "div");
            builder.AddAttribute(61, "class", "posts-container");
            if (userPosts != null && userPosts.Any())
            {
                // Every post repeats the same sequence numbers 62–139. No key is set, so Blazor
                // matches post cards between renders by their position in the list.
                foreach (var post in userPosts)
                {
                    RenderPost(builder, post);
                }

                // Calls LoadMorePosts, which raises the post cap by 5 and re-filters for the
                // current tab.
                builder.OpenElement(140, "button");
                builder.AddAttribute(141, "class", "load-more-button");
                builder.AddAttribute(142, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadMorePosts));
                builder.AddMarkupContent(143, "<i class=\"fas fa-sync\"></i> Load more...\r\n                        ");
                builder.CloseElement();
            }
            else
            {
                builder.AddMarkupContent(144, "<p>No posts yet</p>");
            }
            builder.CloseElement();

            builder.CloseElement();
        }

        /// <summary>
        /// Renders one card: the author's image or initial, the author's name, the group label, the
        /// time, the text, any media, and any questionnaire.
        /// </summary>
        private void RenderPost(RenderTreeBuilder builder, Post post)
        {
            builder.OpenElement(62, "div");
            builder.AddAttribute(63, "class", "post-card");

            builder.OpenElement(64, "div");
            builder.AddAttribute(65, "class", "post-header");
            if (!string.IsNullOrEmpty(post.User?.ProfileImage))
            {
                builder.OpenElement(66, "img");
                builder.AddAttribute(67, "src", post.User.ProfileImage);
                builder.AddAttribute(68, "alt", "Profile");
                builder.AddAttribute(69, "referrerpolicy", "no-referrer");
                builder.AddAttribute(70, "crossorigin", "anonymous");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(71, "div");
                builder.AddAttribute(72, "class", "post-avatar");
                builder.AddContent(73, post.User?.FullName?.Length > 0 ? post.User.FullName.Substring(0, 1).ToUpper() : "?");
                builder.CloseElement();
            }
            builder.OpenElement(74, "div");
            builder.AddAttribute(75, "class", "post-meta");
            builder.OpenElement(76, "span");
            builder.AddAttribute(77, "class", "post-author");
            builder.AddContent(78, post.User!.FullName);
            builder.CloseElement();
            builder.AddMarkupContent(79, "\r\n                                        ");
            builder.OpenElement(80, "span");
            builder.AddAttribute(81, "class", "post-group");
            // A post with a GroupId shows "in " plus the group's name; a post without one is
            // labelled "Public".
            builder.AddContent(82, post.GroupId.HasValue ? "in " + post.Group.Name : "Public");
            builder.CloseElement();
            builder.AddMarkupContent(83, "\r\n                                        ");
            builder.OpenElement(84, "span");
            builder.AddAttribute(85, "class", "post-time");
            // The invariant culture fixes the AM/PM text, so a post made at 14:05 shows "2:05 PM"
            // whatever the server culture is.
            builder.AddContent(86, post.CreatedAt.ToString("MMM d, yyyy h:mm tt", CultureInfo.InvariantCulture));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(87, "\r\n                                ");
            builder.OpenElement(88, "div");
            builder.AddAttribute(89, "class", "post-content");
            builder.AddContent(90, post.Text);
            builder.CloseElement();

            // MediaData goes straight into src. A MediaType of "image" gives an img, "video" gives
            // a video with a source, and any other value leaves the post-media div empty.
            if (!string.IsNullOrEmpty(post.MediaData))
            {
                builder.OpenElement(91, "div");
                builder.AddAttribute(92, "class", "post-media");
                if (post.MediaType == "image")
                {
                    builder.OpenElement(93, "img");
                    builder.AddAttribute(94, "src", post.MediaData);
                    builder.AddAttribute(95, "alt", "Post image");
                    builder.AddAttribute(96, "class", "post-image");
                    builder.CloseElement();
                }
                else if (post.MediaType == "video")
                {
                    builder.OpenElement(97, "video");
                    // This overload adds a bare attribute with no value, so the controls attribute
                    // is simply present and the browser shows its playback controls.
                    builder.AddAttribute(98, "controls");
                    builder.AddAttribute(99, "class", "post-video");
                    builder.OpenElement(100, "source");
                    builder.AddAttribute(101, "src", post.MediaData);
                    builder.CloseElement();
                    builder.AddMarkupContent(102, "\r\n                                                Your browser does not support the video tag.\r\n                                            ");
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            if (post.Questionnaire != null)
            {
                RenderQuestionnaire(builder, post.Questionnaire);
            }

            builder.CloseElement();
        }

        /// <summary>
        /// Uses 103–139. If the questionnaire has options, it draws one row per option with its
        /// count, percentage, progress bar and vote button, then the total. If it has none, only
        /// the title is shown.
        /// </summary>
        private void RenderQuestionnaire(RenderTreeBuilder builder, Questionnaire questionnaire)
        {
            builder.OpenElement(103, "div");
            builder.AddAttribute(104, "class", "questionnaire-container");
            builder.OpenElement(105, "h4");
            builder.AddAttribute(106, "class", "questionnaire-title");
            builder.AddContent(107, questionnaire.Title);
            builder.CloseElement();

            if (questionnaire.Options != null && questionnaire.Options.Any())
            {
                builder.OpenElement(108, "div");
                builder.AddAttribute(109, "class", "questionnaire-options-display");

                // The total is added up once and used by every row. With two options at 3 and 1
                // votes it is 4, and VotePercentage receives that 4 for each option.
                int totalVotes = questionnaire.Options.Sum(o => o.VoteCount);
                bool hasVotedInQuestionnaire = questionnaire.Options.Any(o => o.Votes.Any(v => v.UserId == currentUser.Id));

                foreach (var option in questionnaire.Options)
                {
                    double percentage = option.VotePercentage(totalVotes);
                    // True when this option's Votes include one by the current member. It picks
                    // the "voted"/"active" classes and switches the button label to "Voted".
                    bool isVoted = option.Votes.Any(v => v.UserId == currentUser.Id);

                    builder.OpenElement(110, "div");
                    builder.AddAttribute(111, "class", "questionnaire-option " + (isVoted ? "voted" : ""));

                    builder.OpenElement(112, "div");
                    builder.AddAttribute(113, "class", "option-info");
                    builder.OpenElement(114, "span");
                    builder.AddAttribute(115, "class", "option-text");
                    builder.AddContent(116, option.Text);
                    builder.CloseElement();
                    builder.AddMarkupContent(117, "\r\n                                                            ");
                    builder.OpenElement(118, "span");
                    builder.AddAttribute(119, "class", "vote-count");
                    builder.AddContent(120, option.VoteCount);
                    builder.AddContent(121, " votes (");
                    builder.AddContent(122, percentage);
                    builder.AddContent(123, "%)");
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.AddMarkupContent(124, "\r\n                                                        \r\n                                                        ");
                    builder.OpenElement(125, "div");
                    builder.AddAttribute(126, "class", "progress");
                    builder.OpenElement(127, "div");
                    builder.AddAttribute(128, "class", "progress-bar");
                    // The bar's width uses the same percentage value that is shown in the text
                    // above it.
                    builder.AddAttribute(129, "style", "width: " + percentage.ToString() + "%");
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.AddMarkupContent(130, "\r\n                                                        \r\n                                                        ");
                    builder.OpenElement(131, "button");
                    // Since C# 5 the foreach variable is new on each pass, so each button's lambda
                    // captures its own option and votes for that option's Id.
                    builder.AddAttribute(132, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => VoteForOption(option.Id)));
                    builder.AddAttribute(133, "class", "vote-button " + (isVoted ? "active" : ""));
                    if (isVoted)
                    {
                        builder.AddMarkupContent(134, "<span><i class=\"bi bi-check\"></i> Voted</span>");
                    }
                    else
                    {
                        builder.AddMarkupContent(135, "<span>Vote</span>");
                    }
                    builder.CloseElement();

                    builder.CloseElement();
                }

                // This footer shows the same totalVotes that the percentages were computed from.
                builder.OpenElement(136, "div");
                builder.AddAttribute(137, "class", "total-votes");
                builder.AddMarkupContent(138, "\r\n                                                    Total votes: ");
                builder.AddContent(139, totalVotes);
                builder.CloseElement();

                builder.CloseElement();
            }

            builder.CloseElement();
        }

        /// <summary>
        /// Uses 146–175. It shows one clickable card per group, with an image or an initial, the
        /// name, and Private or Public, followed by a "Load more" button.
        /// </summary>
        private void RenderGroupsSection(RenderTreeBuilder builder)
        {
            builder.OpenElement(146, "div");
            builder.AddAttribute(147, "class", "profile-section");
            builder.AddMarkupContent(148, "<h3>Groups</h3>\r\n                ");
            builder.OpenElement(149, "div");
            builder.AddAttribute(150, "class", "groups-container");
            if (userGroups != null && userGroups.Any())
            {
                foreach (var group in userGroups)
                {
                    builder.OpenElement(151, "div");
                    builder.AddAttribute(152, "class", "group-card");
                    // Clicking anywhere on the card goes to that group. As with the vote buttons,
                    // each card's lambda captures its own group.
                    builder.AddAttribute(153, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => NavigateToGroup(group.Id)));

                    builder.OpenElement(154, "div");
                    builder.AddAttribute(155, "class", "group-image");
                    if (!string.IsNullOrEmpty(group.ImageData))
                    {
                        builder.OpenElement(156, "img");
                        builder.AddAttribute(157, "src", group.ImageData);
                        builder.AddAttribute(158, "alt", group.Name);
                        // If the group's image fails to load, the browser error event calls
                        // HandleImageError with that card's group.
                        builder.AddAttribute(159, "onerror", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.ErrorEventArgs>(this, () => HandleImageError(group)));
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.OpenElement(160, "span");
                        builder.AddAttribute(161, "class", "group-initial");
                        // Without an image, the card shows the first letter of the group name,
                        // upper-cased, or "G" when the name is null or empty.
                        builder.AddContent(162, group.Name?.Length > 0 ? group.Name.Substring(0, 1).ToUpper() : "G");
                        builder.CloseElement();
                    }
                    builder.CloseElement();

                    builder.AddMarkupContent(163, "\r\n                                ");
                    builder.OpenElement(164, "div");
                    builder.AddAttribute(165, "class", "group-info");
                    builder.OpenElement(166, "h4");
                    builder.AddContent(167, group.Name);
                    builder.CloseElement();
                    builder.AddMarkupContent(168, "\r\n                                    ");
                    builder.OpenElement(169, "p");
                    builder.AddContent(170, group.IsPrivate ? "Private" : "Public");
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.CloseElement();
                }

                builder.OpenElement(171, "button");
                builder.AddAttribute(172, "class", "load-more-button");
                builder.AddAttribute(173, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadMoreGroups));
                builder.AddMarkupContent(174, "<i class=\"fas fa-sync\"></i> Load more...\r\n                        ");
                builder.CloseElement();
            }
            else
            {
                builder.AddMarkupContent(175, "<p>Not a member of any groups yet</p>");
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Uses 177–219. It shows one card per event in userEvents; LoadUserData has already
        /// filtered that list to events the member attends or created, sorted by date.
        /// </summary>
        private void RenderEventsSection(RenderTreeBuilder builder)
        {
            builder.OpenElement(177, "div");
            builder.AddAttribute(178, "class", "profile-section");
            builder.AddMarkupContent(179, "<h3>Upcoming Events</h3>\r\n                ");
            builder.OpenElement(180, "div");
            builder.AddAttribute(181, "class", "events-container");
            if (userEvents != null && userEvents.Any())
            {
                foreach (var eventItem in userEvents)
                {
                    builder.OpenElement(182, "div");
                    builder.AddAttribute(183, "class", "event-card");
                    // Clicking the card goes to the event's group page and passes the event id in
                    // the query string, as NavigateToGroupEvent builds it.
                    builder.AddAttribute(184, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => NavigateToGroupEvent(eventItem.GroupId, eventItem.Id)));

                    builder.OpenElement(185, "div");
                    builder.AddAttribute(186, "class", "event-header");

                    builder.OpenElement(187, "div");
                    builder.AddAttribute(188, "class", "event-image");
                    if (!string.IsNullOrEmpty(eventItem.ImageData))
                    {
                        builder.OpenElement(189, "img");
                        builder.AddAttribute(190, "src", eventItem.ImageData);
                        builder.AddAttribute(191, "alt", eventItem.Title);
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.AddMarkupContent(192, "<div class=\"event-image-placeholder\"><i class=\"bi bi-calendar-event\"></i></div>");
                    }
                    builder.CloseElement();

                    builder.AddMarkupContent(193, "\r\n                                    ");
                    builder.OpenElement(194, "div");
                    builder.AddAttribute(195, "class", "event-meta");
                    builder.OpenElement(196, "h4");
                    builder.AddAttribute(197, "class", "event-title");
                    builder.AddContent(198, eventItem.Title);
                    builder.CloseElement();
                    builder.AddMarkupContent(199, "\r\n                                        ");
                    builder.OpenElement(200, "div");
                    builder.AddAttribute(201, "class", "event-group");
                    builder.AddContent(202, "in ");
                    builder.AddContent(203, eventItem.Group.Name);
                    builder.CloseElement();
                    builder.AddMarkupContent(204, "\r\n                                        ");
                    builder.OpenElement(205, "div");
                    builder.AddAttribute(206, "class", "event-date");
                    builder.AddMarkupContent(207, "<i class=\"bi bi-clock\"></i> \r\n                                            ");
                    // The invariant culture and "HH" give an English weekday and a 24-hour clock,
                    // so an event at 14:05 shows "14:05", not "2:05 PM".
                    builder.AddContent(208, eventItem.EventDate.ToString("dddd, MMM d • HH:mm", CultureInfo.InvariantCulture));
                    builder.CloseElement();
                    builder.AddMarkupContent(209, "\r\n                                        ");
                    builder.OpenElement(210, "div");
                    builder.AddAttribute(211, "class", "event-attendees");
                    builder.AddMarkupContent(212, "<i class=\"bi bi-people\"></i> \r\n                                            ");
                    // The attendee count is the number of attendee records loaded with the event.
                    builder.AddContent(213, eventItem.Attendees.Count);
                    builder.AddMarkupContent(214, " attending\r\n                                        ");
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.CloseElement();
                    builder.CloseElement();
                }

                builder.OpenElement(215, "button");
                builder.AddAttribute(216, "class", "load-more-button");
                builder.AddAttribute(217, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadMoreEvents));
                builder.AddMarkupContent(218, "<i class=\"fas fa-sync\"></i> Load more...\r\n                        ");
                builder.CloseElement();
            }
            else
            {
                builder.AddMarkupContent(219, "<p>No upcoming events</p>");
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        private void RenderEditProfileModal(RenderTreeBuilder builder)
        {
            // Uses 221–245 for the overlay, the dialog frame and the header. The form inside draws
            // from 246–330.
            builder.OpenElement(221, "div");
            builder.AddAttribute(222, "class", "modal fade show");
            // The inline display: block is what makes the dialog visible; nothing else toggles it.
            // The semi-transparent background darkens the page behind it.
            builder.AddAttribute(223, "style", "display: block; background-color: rgba(0,0,0,0.7);");
            builder.AddAttribute(224, "aria-modal", "true");
            builder.AddAttribute(225, "role", "dialog");
            builder.OpenElement(226, "div");
            builder.AddAttribute(227, "class", "modal-dialog modal-dialog-centered");
            builder.OpenElement(228, "div");
            builder.AddAttribute(229, "class", "modal-content");
            builder.AddAttribute(230, "style", "background-color: #2d2d2d; color: white;");

            builder.OpenElement(231, "div");
            builder.AddAttribute(232, "class", "modal-header");
            builder.AddAttribute(233, "style", "border-color: #444;");
            builder.AddMarkupContent(234, "<h5 class=\"modal-title\">Edit Profile</h5>\r\n                    ");
            builder.OpenElement(235, "button");
            builder.AddAttribute(236, "type", "button");
            builder.AddAttribute(237, "class", "btn-close btn-close-white");
            builder.AddAttribute(238, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseEditProfileModal));
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(239, "\r\n                ");
            builder.OpenElement(240, "div");
            builder.AddAttribute(241, "class", "modal-body");
            // EditForm builds an EditContext around editUser. It calls HandleValidSubmit only when
            // a submit passes the validators placed inside it.
            builder.OpenComponent<EditForm>(242);
            // The cast to object picks the AddAttribute overload that passes the model as a
            // component parameter.
            builder.AddAttribute(243, "Model", (object)editUser);
            builder.AddAttribute(244, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, HandleValidSubmit));
            // The EditContext argument is not used. The form body renders into the builder
            // EditForm passes in, using its own sequence slice 246–330.
            builder.AddAttribute(245, "ChildContent", (RenderFragment<EditContext>)(context => formBuilder => RenderEditForm(formBuilder)));
            builder.CloseComponent();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Runs inside EditForm's child content, so the validator, the summary and every input
        /// attach to that form's EditContext and editUser.
        /// </summary>
        private void RenderEditForm(RenderTreeBuilder builder)
        {
            // Without this component, the data annotations on the model would never be checked,
            // and every submit would count as valid.
            builder.OpenComponent<DataAnnotationsValidator>(246);
            builder.CloseComponent();
            builder.AddMarkupContent(247, "\r\n                        ");
            builder.OpenComponent<ValidationSummary>(248);
            builder.CloseComponent();

            builder.AddMarkupContent(249, "\r\n                        \r\n                        ");
            builder.OpenElement(250, "div");
            builder.AddAttribute(251, "class", "form-group mb-3");
            builder.AddMarkupContent(252, "<label for=\"fullName\" class=\"form-label\">Full Name</label>\r\n                            ");
            builder.OpenComponent<InputText>(253);
            builder.AddAttribute(254, "id", "fullName");
            builder.AddAttribute(255, "class", "form-control");
            builder.AddAttribute(256, "style", InputStyle);
            // Value, ValueChanged and ValueExpression are the three parameters that @bind-Value
            // would produce. ValueExpression tells validation which field of editUser the input
            // stands for.
            builder.AddAttribute(257, "Value", (object?)editUser.FullName);
            builder.AddAttribute(258, "ValueChanged", EventCallback.Factory.Create<string>(this, value => editUser.FullName = value));
            builder.AddAttribute(259, "ValueExpression", (Expression<Func<string>>)(() => editUser.FullName));
            builder.CloseComponent();
            builder.CloseElement();

            builder.AddMarkupContent(260, "\r\n                        \r\n                        ");
            builder.OpenElement(261, "div");
            builder.AddAttribute(262, "class", "form-group mb-3");
            builder.AddMarkupContent(263, "<label for=\"email\" class=\"form-label\">Email</label>\r\n                            ");
            builder.OpenComponent<InputText>(264);
            builder.AddAttribute(265, "id", "email");
            builder.AddAttribute(266, "class", "form-control");
            // The email input is disabled, and HandleValidSubmit never copies Email back onto
            // currentUser, so the stored email cannot change from this form.
            builder.AddAttribute(267, "disabled", (object)true);
            builder.AddAttribute(268, "style", InputStyle);
            builder.AddAttribute(269, "Value", (object?)editUser.Email);
            builder.AddAttribute(270, "ValueChanged", EventCallback.Factory.Create<string>(this, value => editUser.Email = value));
            builder.AddAttribute(271, "ValueExpression", (Expression<Func<string>>)(() => editUser.Email!));
            builder.CloseComponent();
            builder.AddMarkupContent(272, "\r\n                            ");
            builder.AddMarkupContent(273, "<small class=\"form-text text-muted\">Email cannot be changed</small>");
            builder.CloseElement();

            builder.AddMarkupContent(274, "\r\n                        \r\n                        ");
            builder.OpenElement(275, "div");
            builder.AddAttribute(276, "class", "form-group mb-3");
            builder.AddMarkupContent(277, "<label for=\"phoneNumber\" class=\"form-label\">Phone Number</label>\r\n                            ");
            builder.OpenComponent<InputText>(278);
            builder.AddAttribute(279, "id", "phoneNumber");
            builder.AddAttribute(280, "class", "form-control");
            builder.AddAttribute(281, "style", InputStyle);
            builder.AddAttribute(282, "Value", (object?)editUser.PhoneNumber);
            builder.AddAttribute(283, "ValueChanged", EventCallback.Factory.Create<string>(this, value => editUser.PhoneNumber = value));
            builder.AddAttribute(284, "ValueExpression", (Expression<Func<string>>)(() => editUser.PhoneNumber!));
            builder.CloseComponent();
            builder.CloseElement();

            builder.AddMarkupContent(285, "\r\n                        \r\n                        ");
            builder.OpenElement(286, "div");
            builder.AddAttribute(287, "class", "form-group mb-3");
            builder.AddMarkupContent(288, "<label for=\"birthday\" class=\"form-label\">Birthday</label>\r\n                            ");
            // Using DateTime? lets the member clear the date field, which stores null and makes
            // the header show "No birthday set".
            builder.OpenComponent<InputDate<DateTime?>>(289);
            builder.AddAttribute(290, "id", "birthday");
            builder.AddAttribute(291, "class", "form-control");
            builder.AddAttribute(292, "style", InputStyle);
            builder.AddAttribute(293, "Value", (object?)editUser.Birthday);
            builder.AddAttribute(294, "ValueChanged", EventCallback.Factory.Create<DateTime?>(this, value => editUser.Birthday = value));
            builder.AddAttribute(295, "ValueExpression", (Expression<Func<DateTime?>>)(() => editUser.Birthday));
            builder.CloseComponent();
            builder.CloseElement();

            builder.AddMarkupContent(296, "\r\n                        \r\n                        ");
            builder.OpenElement(297, "div");
            builder.AddAttribute(298, "class", "form-group mb-3");
            builder.AddMarkupContent(299, "<label for=\"profileImage\" class=\"form-label\">Profile Image URL</label>\r\n                            ");
            builder.OpenComponent<InputText>(300);
            builder.AddAttribute(301, "id", "profileImage");
            builder.AddAttribute(302, "class", "form-control");
            builder.AddAttribute(303, "style", InputStyle);
            builder.AddAttribute(304, "Value", (object?)editUser.ProfileImage);
            builder.AddAttribute(305, "ValueChanged", EventCallback.Factory.Create<string>(this, value => editUser.ProfileImage = value));
            builder.AddAttribute(306, "ValueExpression", (Expression<Func<string>>)(() => editUser.ProfileImage!));
            builder.CloseComponent();
            builder.CloseElement();

            builder.AddMarkupContent(307, "\r\n                        \r\n                        ");
            builder.OpenElement(308, "div");
            builder.AddAttribute(309, "class", "form-group mb-3");
            builder.AddMarkupContent(310, "<label for=\"bio\" class=\"form-label\">Bio</label>\r\n                            ");
            builder.OpenComponent<InputTextArea>(311);
            builder.AddAttribute(312, "id", "bio");
            builder.AddAttribute(313, "class", "form-control");
            builder.AddAttribute(314, "rows", "5");
            builder.AddAttribute(315, "style", InputStyle);
            builder.AddAttribute(316, "Value", (object?)editUser.Bio);
            builder.AddAttribute(317, "ValueChanged", EventCallback.Factory.Create<string>(this, value => editUser.Bio = value));
            builder.AddAttribute(318, "ValueExpression", (Expression<Func<string>>)(() => editUser.Bio!));
            builder.CloseComponent();
            builder.CloseElement();

            builder.AddMarkupContent(319, "\r\n                        \r\n                        ");
            builder.OpenElement(320, "div");
            builder.AddAttribute(321, "class", "form-group mt-4");
            // The submit button triggers EditForm's validation. Cancel is type "button", so it
            // closes the modal without submitting.
            builder.AddMarkupContent(322, "<button type=\"submit\" class=\"btn btn-primary\">Save Changes</button>\r\n                            ");
            builder.OpenElement(323, "button");
            builder.AddAttribute(324, "type", "button");
            builder.AddAttribute(325, "class", "btn btn-secondary ms-2");
            builder.AddAttribute(326, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseEditProfileModal));
            builder.AddContent(327, "Cancel");
            builder.CloseElement();
            builder.CloseElement();
            // Only HandleValidSubmit sets this message when saving fails. OpenEditProfileModal
            // clears it, so an old error does not reappear when the modal is opened again.
            if (message != null)
            {
                builder.OpenElement(328, "div");
                builder.AddAttribute(329, "class", "alert alert-danger mt-3");
                builder.AddContent(330, message);
                builder.CloseElement();
            }
        }
        
        /// <summary>
        /// Reads the current principal. If the user is authenticated, it looks them up and loads
        /// their posts, groups and events. An anonymous user, or one with no match, leaves
        /// currentUser null.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            var authState = await AuthenticationStateProvider.GetAuthenticationStateAsync();
            var user = authState.User;
            
            if (user.Identity!.IsAuthenticated)
            {
                // Identity.Name is passed to a lookup by email, so this only finds the member when
                // the name claim holds their email address.
                currentUser = await UserService.GetUserByEmailAsync(user.Identity.Name!);
                if (currentUser != null)
                {
                    await LoadUserData();
                }
            }
        }
        
        /// <summary>
        /// Calls the post, group and event services one after another, for the member's Id. Each
        /// call re-reads the full list and then applies the current cap.
        /// </summary>
        private async Task LoadUserData()
        {
            // Load posts based on active tab
            var allPosts = await PostService.GetPostsByUserIdAsync(currentUser!.Id);
            // The tab filters posts by whether they carry a questionnaire. With 8 posts, 3 of them
            // questionnaires, the "questionnaire" tab shows 3. Any other activeTab value leaves
            // userPosts as it was.
            if (activeTab == "post")
            {
                userPosts = allPosts.Where(p => p.Questionnaire == null).Take(postsToShow);
            }
            else if (activeTab == "questionnaire")
            {
                userPosts = allPosts.Where(p => p.Questionnaire != null).Take(postsToShow);
            }
            
            // Load groups
            var allGroups = await GroupService.GetUserGroupsAsync(currentUser!.Id);
            userGroups = allGroups.Take(groupsToShow);
            
            // Load events
            var allEvents = await EventService.GetUpcomingEventsByUserGroupsAsync(currentUser!.Id);
            // Keeps events the member attends or created, sorts them by date with the earliest
            // first, then caps them. With 7 matches and a cap of 5, the 5 earliest are shown.
            userEvents = allEvents
                .Where(e => e.Attendees.Any(a => a.UserId == currentUser!.Id) || e.CreatorId == currentUser!.Id)
                .OrderBy(e => e.EventDate)
                .Take(eventsToShow);
        }
        
        /// <summary>
        /// Repeats the post part of LoadUserData after raising the cap, so the current tab's filter
        /// still applies.
        /// </summary>
        private async Task LoadMorePosts()
        {
            postsToShow += 5;
            var allPosts = await PostService.GetPostsByUserIdAsync(currentUser!.Id);
            if (activeTab == "post")
            {
                userPosts = allPosts.Where(p => p.Questionnaire == null).Take(postsToShow);
            }
            else if (activeTab == "questionnaire")
            {
                userPosts = allPosts.Where(p => p.Questionnaire != null).Take(postsToShow);
            }
        }
        
        /// <summary>
        /// Raises the cap and re-takes from a fresh group list. No other section is reloaded.
        /// </summary>
        private async Task LoadMoreGroups()
        {
            groupsToShow += 5;
            var allGroups = await GroupService.GetUserGroupsAsync(currentUser!.Id);
            userGroups = allGroups.Take(groupsToShow);
        }
        
        /// <summary>
        /// Uses the same attending-or-creator filter and date order as LoadUserData, so the first
        /// items stay the same as the list grows.
        /// </summary>
        private async Task LoadMoreEvents()
        {
            eventsToShow += 5;
            var allEvents = await EventService.GetUpcomingEventsByUserGroupsAsync(currentUser!.Id);
            userEvents = allEvents
                .Where(e => e.Attendees.Any(a => a.UserId == currentUser!.Id) || e.CreatorId == currentUser!.Id)
                .OrderBy(e => e.EventDate)
                .Take(eventsToShow);
        }
        
        /// <summary>
        /// The path has no leading slash, so NavigationManager resolves it against the app's base
        /// URI.
        /// </summary>
        private void NavigateToGroup(int groupId)
        {
            NavigationManager.NavigateTo($"group/{groupId}");
        }
        
        private void NavigateToGroupEvent(int groupId, int eventId)
        {
            NavigationManager.NavigateTo($"group/{groupId}?event={eventId}");
        }
        
        private void OpenEditProfileModal()
        {
            // Copies only the fields the form shows, plus Id and UserName, into a new object.
            // Edits in the form stay off currentUser and the header until the form is submitted.
            editUser = new ApplicationUser
            {
                Id = currentUser!.Id,
                FullName = currentUser.FullName,
                Email = currentUser.Email!,
                PhoneNumber = currentUser.PhoneNumber,
                ProfileImage = currentUser.ProfileImage,
                Bio = currentUser.Bio,
                Birthday = currentUser.Birthday,
                UserName = currentUser.UserName
            };
            
            // Clearing the message and then setting the flag opens the modal without an earlier
            // failure text.
            message = null;
            showEditProfileModal = true;
        }
        
        /// <summary>
        /// Only hides the modal and leaves editUser as it is. The next open replaces it with a
        /// fresh copy, so unsaved edits are lost.
        /// </summary>
        private void CloseEditProfileModal()
        {
            showEditProfileModal = false;
        }
        
        /// <summary>
        /// Copies the five editable fields onto currentUser and saves. On success the member is
        /// reloaded and the modal closes. On failure the old values are put back, the error is
        /// shown, and the modal stays open with editUser's values so the member can try again.
        /// </summary>
        private async Task HandleValidSubmit()
        {
            // The stored values come back if saving fails, so Cancel then leaves the header as
            // it was.
            var saved = (currentUser!.FullName, currentUser.PhoneNumber, currentUser.ProfileImage, currentUser.Bio, currentUser.Birthday);
            // Update the current user with the edit user's data
            currentUser.FullName = editUser!.FullName;
            currentUser.PhoneNumber = editUser.PhoneNumber;
            currentUser.ProfileImage = editUser.ProfileImage;
            currentUser.Bio = editUser.Bio;
            currentUser.Birthday = editUser.Birthday;
            
            bool result = await UserService!.UpdateUserAsync(currentUser);
            
            if (result)
            {
                // Refresh the user data
                currentUser = await UserService.GetUserByEmailAsync(currentUser.Email!);
                // Closing only after a successful save keeps the form open, with its values,
                // whenever the update fails.
                showEditProfileModal = false;
            }
            else
            {
                (currentUser.FullName, currentUser.PhoneNumber, currentUser.ProfileImage, currentUser.Bio, currentUser.Birthday) = saved;
                // The modal stays open, so RenderEditForm shows this text in the alert under the
                // buttons.
                message = "Failed to update profile. Please try again.";
            }
        }
        
        // Questionnaire voting logic
        private async Task<bool> HasUserVotedForQuestionnaire(int questionnaireId)
        {
            if (currentUser == null) return false;
            
            return await QuestionnaireService.HasUserVotedAsync(questionnaireId, currentUser.Id);
        }
        
        /// <summary>
        /// Records the vote and then reloads all user data, so the counts, percentages and "Voted"
        /// state in the list come from the service. A thrown exception is written to the console
        /// and leaves the shown data as it was.
        /// </summary>
        private async Task VoteForOption(int optionId)
        {
            if (currentUser == null) return;
            
            try
            {
                await QuestionnaireService.VoteForOptionAsync(optionId, currentUser.Id);
                // Reloading every section, not just posts, keeps all three lists consistent with
                // the current caps and tab after the vote.
                await LoadUserData();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error voting for option: " + ex.Message);
            }
        }
        
        private async Task LoadProfileData()
        {
            try
            {
                // Load posts for current user
                var allPosts = await PostService.GetPostsByUserIdAsync(currentUser!.Id);
                userPosts = allPosts.Take(postsToShow);
                
                // Load groups
                var allGroups = await GroupService.GetUserGroupsAsync(currentUser!.Id);
                userGroups = allGroups.Take(groupsToShow);
            }
            catch (Exception ex)
            {
                message = $"Error loading profile: {ex.Message}";
                Console.WriteLine(message);
            }
        }
        
        private void SetActiveTab(string tab)
        {
            activeTab = tab;
        }
        
        /// <summary>
        /// Changes the tab and reloads. postsToShow is not reset, so a cap raised on one tab
        /// carries over to the other.
        /// </summary>
        private async Task SetPostTab()
        {
            activeTab = "post";
            await LoadUserData();
        }
        
        /// <summary>
        /// Mirrors SetPostTab, so after switching tabs the list holds only posts that carry a
        /// questionnaire, still under the current cap.
        /// </summary>
        private async Task SetQuestionnaireTab()
        {
            activeTab = "questionnaire";
            await LoadUserData();
        }
        
        private void HandleImageError(Group group)
        {
            Console.WriteLine($"Failed to load image for group: {group.Name}");
        }
    }
}
