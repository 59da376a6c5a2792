/*
 * Drives the timeline page and the post, comment, reaction, group and questionnaire services
 * against the shared app host. Each test renders Pages.Index as a fresh user over a circuit whose
 * service provider the test also reads, so what the page writes can be checked through the
 * services. Texts are made unique or matched with the author's name, because the database is
 * shared by every test in the "app" collection. Assertions on the page use WaitForAssertion, since
 * re-renders after clicks arrive asynchronously.
 */
using Bunit;
using Community.Models;
using Community.Pages;
using Community.Services;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.Extensions.DependencyInjection;

namespace Community.Tests;

[Collection("app")]
public class TimelineTests(TestHost host)
{
    [Fact]
    public async Task WritingAPostShowsItAndBlankTextDoesNothing()
    {
        var user = await host.NewUserAsync("Poster");
        using var circuit = host.Circuit();
        using var ctx = host.PageContext(circuit, user);
        var page = ctx.Render<Pages.Index>();
        // The page loads its data asynchronously, so the form may not exist straight after Render.
        page.WaitForElement(".post-textarea");

        // Whitespace-only text must be rejected; the empty post list below proves nothing was
        // stored.
        page.Find(".post-textarea").Change("   ");
        await page.Find(".post-button").ClickAsync(new());
        var posts = await circuit.ServiceProvider.GetRequiredService<IPostService>().GetPostsByUserIdAsync(user.Id);
        Assert.Empty(posts);

        // The Guid makes the text unique among posts left by other tests.
        var text = $"Hello {Guid.NewGuid()}";
        page.Find(".post-textarea").Change(text);
        await page.Find(".post-button").ClickAsync(new());

        // Retries until the re-render after posting shows the new post.
        page.WaitForAssertion(() => Assert.Contains(text, page.Find(".posts-container").TextContent));
        Assert.Contains("Poster", page.Find(".post-card .user-name").TextContent);
    }

    [Fact]
    public async Task QuestionnairePostNeedsTwoOptionsAndVotesCanChange()
    {
        var user = await host.NewUserAsync("Pollster");
        using var circuit = host.Circuit();
        using var ctx = host.PageContext(circuit, user);
        var page = ctx.Render<Pages.Index>();
        page.WaitForElement(".post-textarea");
        // The second tab switches the composer to the questionnaire form.
        await page.FindAll(".tab")[1].ClickAsync(new());

        page.Find(".post-textarea").Change("Poll");
        page.Find(".questionnaire-title-input").Change("Colour?");
        // Only the first of the starting option inputs is filled, so the submit below must store
        // nothing.
        page.FindAll(".option-input")[0].Change("Red");
        await page.Find(".questionnaire-form .post-button").ClickAsync(new());
        var posts = circuit.ServiceProvider.GetRequiredService<IPostService>();
        Assert.Empty(await posts.GetPostsByUserIdAsync(user.Id));

        // Adding an option makes three inputs; filling Blue and Green and then removing the third
        // leaves Red and Blue, which the stored options must match in order.
        await page.Find(".add-option-btn").ClickAsync(new());
        page.FindAll(".option-input")[1].Change("Blue");
        page.FindAll(".option-input")[2].Change("Green");
        await page.FindAll(".remove-option-btn")[2].ClickAsync(new());
        await page.Find(".questionnaire-form .post-button").ClickAsync(new());
        var questionnaire = Assert.Single(await posts.GetPostsByUserIdAsync(user.Id)).Questionnaire!;
        Assert.Equal(new[] { "Red", "Blue" }, questionnaire.Options.Select(o => o.Text));

        page.WaitForAssertion(() => Assert.Equal(2, page.FindAll(".vote-button").Count));
        // A first vote on Red makes the total 1.
        await page.FindAll(".vote-button")[0].ClickAsync(new());
        page.WaitForAssertion(() => Assert.Contains("Total votes: 1", page.Find(".total-votes").TextContent));
        // Voting for Blue moves the vote rather than adding one: the total stays 1, so Red shows 0
        // votes (0%) and Blue 1 vote (100%).
        await page.FindAll(".vote-button")[1].ClickAsync(new());
        page.WaitForAssertion(() => Assert.Equal(new[] { "0 votes (0%)", "1 votes (100%)" },
            page.FindAll(".vote-count").Select(v => v.TextContent)));
    }

    [Fact]
    public async Task AttachingMediaTakesImagesAndVideosOnly()
    {
        var user = await host.NewUserAsync();
        using var circuit = host.Circuit();
        using var ctx = host.PageContext(circuit, user);
        var page = ctx.Render<Pages.Index>();
        page.WaitForElement(".post-textarea");

        // A text file is not image or video, so no preview appears.
        page.FindComponent<InputFile>().UploadFiles(InputFileContent.CreateFromText("hi", "notes.txt", contentType: "text/plain"));
        Assert.Empty(page.FindAll(".media-preview"));
        // One byte over 10 MiB is rejected even with an image type.
        page.FindComponent<InputFile>().UploadFiles(InputFileContent.CreateFromBinary(new byte[10 * 1024 * 1024 + 1], "big.png", contentType: "image/png"));
        Assert.Empty(page.FindAll(".media-preview"));

        // The three bytes 1, 2, 3 encode to the base64 text AQID. The post stores them as a data
        // URL with media type "image", and the page uses that URL as the image source.
        page.FindComponent<InputFile>().UploadFiles(InputFileContent.CreateFromBinary(new byte[] { 1, 2, 3 }, "a.png", contentType: "image/png"));
        page.WaitForElement(".media-preview img");
        page.Find(".post-textarea").Change("With a picture");
        await page.Find(".post-button").ClickAsync(new());

        var post = Assert.Single(await circuit.ServiceProvider.GetRequiredService<IPostService>().GetPostsByUserIdAsync(user.Id));
        Assert.Equal(("image", "data:image/png;base64,AQID"), (post.MediaType, post.MediaData));
        page.WaitForAssertion(() => Assert.Equal("data:image/png;base64,AQID", page.Find(".post-image").GetAttribute("src")));
    }

    [Fact]
    public async Task CommentNotifiesThePostAuthorButNotOnOwnPost()
    {
        var author = await host.NewUserAsync("Author");
        var reader = await host.NewUserAsync("Reader");
        using var circuit = host.Circuit();
        var services = circuit.ServiceProvider;
        // The post is made through the service, so only the reader's actions go through the page.
        var post = await services.GetRequiredService<IPostService>().CreatePostAsync(new Post { Text = "Hi", UserId = author.Id, CreatedAt = DateTime.UtcNow });
        using var ctx = host.PageContext(circuit, reader);
        var page = ctx.Render<Pages.Index>();
        page.WaitForElement(".post-textarea");
        // Re-queried on every use, because a re-render replaces the elements. The card is matched
        // by text and author name to pick this test's post out of the shared data.
        var card = () => page.FindAll(".post-card").Single(c => c.QuerySelector(".post-content")!.TextContent.Trim() == "Hi" && c.TextContent.Contains("Author"));

        await card().QuerySelector(".comment-toggle-button")!.ClickAsync(new());
        // A blank comment is ignored. The count of 2 at the end, "Well said" plus "Thanks",
        // confirms it was not stored.
        card().QuerySelector(".comment-textarea")!.Change(" ");
        await card().QuerySelector(".comment-button")!.ClickAsync(new());
        card().QuerySelector(".comment-textarea")!.Change("Well said");
        await card().QuerySelector(".comment-button")!.ClickAsync(new());
        page.WaitForAssertion(() => Assert.Contains("Well said", card().QuerySelector(".comments-list")!.TextContent));

        var comments = services.GetRequiredService<ICommentService>();
        // The author commenting on their own post must add no notification, so the single unread
        // one is the reader's.
        await comments.CreateCommentAsync(new Comment { Text = "Thanks", PostId = post.Id, UserId = author.Id, CreatedAt = DateTime.UtcNow });
        var notifications = await services.GetRequiredService<INotificationService>().GetUnreadNotificationsAsync(author.Id);
        var notification = Assert.Single(notifications);
        Assert.Equal((NotificationType.CommentAdded, post.Id, "Reader commented on your post"), (notification.Type, notification.PostId!.Value, notification.Message));
        Assert.Equal(2, (await comments.GetCommentsByPostIdAsync(post.Id)).Count());
    }

    [Fact]
    public async Task ReactingTogglesAndSwitchesOnPostsAndComments()
    {
        var author = await host.NewUserAsync("Author");
        var fan = await host.NewUserAsync("Fan");
        using var circuit = host.Circuit();
        var services = circuit.ServiceProvider;
        var post = await services.GetRequiredService<IPostService>().CreatePostAsync(new Post { Text = "React", UserId = author.Id, CreatedAt = DateTime.UtcNow });
        var comment = await services.GetRequiredService<ICommentService>().CreateCommentAsync(new Comment { Text = "c", PostId = post.Id, UserId = author.Id, CreatedAt = DateTime.UtcNow });
        using var ctx = host.PageContext(circuit, fan);
        var page = ctx.Render<Pages.Index>();
        page.WaitForElement(".post-textarea");
        var card = () => page.FindAll(".post-card").Single(c => c.QuerySelector(".post-content")!.TextContent.Trim() == "React");
        // Joins the trimmed button texts of the card, for example "1,0" for one like and no
        // dislikes.
        string Counts(string selector) => string.Join(",", card().QuerySelectorAll(selector).Select(b => b.TextContent.Trim()));

        // Each row is a click and the counts expected after it. A like then a dislike switches the
        // reaction, and a second dislike removes it, giving 0,0. The small buttons do the same for
        // the comment.
        foreach (var (selector, index, expected) in new[] { (".reaction-button", 0, "1,0"), (".reaction-button", 1, "0,1"), (".reaction-button", 1, "0,0"),
                                                            (".reaction-button-small", 0, "1,0"), (".reaction-button-small", 1, "0,1") })
        {
            await card().QuerySelectorAll(selector)[index].ClickAsync(new());
            page.WaitForAssertion(() => Assert.Equal(expected, Counts(selector)));
        }

        var reactions = services.GetRequiredService<IReactionService>();
        // The last comment click was a dislike, so that reaction remains.
        Assert.Equal(ReactionType.Dislike, (await reactions.GetCommentReactionAsync(comment.Id, fan.Id))!.Type);
        // Deleting returns true when a reaction was removed and false when none is left.
        Assert.True(await reactions.DeleteCommentReactionAsync(comment.Id, fan.Id));
        Assert.False(await reactions.DeleteCommentReactionAsync(comment.Id, fan.Id));
        // The post reaction was toggled off by the repeated dislike.
        Assert.Null(await reactions.GetPostReactionAsync(post.Id, fan.Id));
        Assert.False(await reactions.DeletePostReactionAsync(post.Id, fan.Id));
        var types = (await services.GetRequiredService<INotificationService>().GetUnreadNotificationsAsync(author.Id)).Select(n => n.Type);
        // Five clicks give four notifications, so removing the post dislike sent none. They come
        // back in reverse order of the clicks.
        Assert.Equal(new[] { NotificationType.CommentDisliked, NotificationType.CommentLiked, NotificationType.PostDisliked, NotificationType.PostLiked }, types);
    }

    [Fact]
    public async Task TimelineShowsOwnPublicAndMemberGroupPostsNewestFirst()
    {
        var me = await host.NewUserAsync();
        var other = await host.NewUserAsync();
        using var circuit = host.Circuit();
        var services = circuit.ServiceProvider;
        var groups = services.GetRequiredService<IGroupService>();
        var posts = services.GetRequiredService<IPostService>();
        // The private group is owned by the other user; joining it is what makes its posts visible
        // to me.
        var mine = await groups.CreateGroupAsync(new Group { Name = "Mine", IsPrivate = true }, other.Id);
        await groups.JoinGroupAsync(mine.Id, me.Id);
        var notMine = await groups.CreateGroupAsync(new Group { Name = "Not mine" }, other.Id);
        // Every text starts with the tag, so the timeline can be filtered to this test's posts and
        // the tag stripped again.
        var tag = Guid.NewGuid().ToString();
        var start = DateTime.UtcNow;
        // Minutes after start fix the creation order, from own (1) to other group (4).
        Post Make(string text, string userId, int? groupId, int minutes) =>
            new() { Text = tag + text, UserId = userId, GroupId = groupId, CreatedAt = start.AddMinutes(minutes) };
        await posts.CreatePostAsync(Make("own", me.Id, null, 1));
        await posts.CreatePostAsync(Make("public", other.Id, null, 2));
        // The group is given to CreateGroupPostAsync rather than set on the post.
        await posts.CreateGroupPostAsync(Make("member group", other.Id, null, 3), mine.Id);
        await posts.CreatePostAsync(Make("other group", other.Id, notMine.Id, 4));

        var timeline = (await posts.GetTimelinePostsForUserAsync(me.Id)).Where(p => p.Text.StartsWith(tag)).Select(p => p.Text[tag.Length..]);

        Assert.Equal(new[] { "member group", "public", "own" }, timeline);
    }

    [Fact]
    public async Task PostServiceUpdatesSoftDeletesAndListsAll()
    {
        var user = await host.NewUserAsync();
        using var circuit = host.Circuit();
        var posts = circuit.ServiceProvider.GetRequiredService<IPostService>();
        var post = await posts.CreatePostAsync(new Post { Text = "Draft", UserId = user.Id, CreatedAt = DateTime.UtcNow });

        // Deletion is soft: the post can still be read, flagged with a time, but leaves the
        // timeline.
        await posts.DeletePostAsync(post.Id);
        var deleted = await posts.GetPostByIdAsync(post.Id);
        Assert.True(deleted.IsDeleted);
        Assert.NotNull(deleted.DeletedAt);
        Assert.DoesNotContain(await posts.GetTimelinePostsForUserAsync(user.Id), p => p.Id == post.Id);

        // Updating copies text and media, and the result is no longer deleted.
        var updated = await posts.UpdatePostAsync(new Post { Id = post.Id, Text = "Final", MediaType = "image", MediaData = "data:x" });
        Assert.Equal(("Final", "image", "data:x", false), (updated.Text, updated.MediaType, updated.MediaData, updated.IsDeleted));
        // An id with no post gives null.
        Assert.Null(await posts.UpdatePostAsync(new Post { Id = -1 }));
        Assert.Contains(await posts.GetAllPostsAsync(), p => p.Id == post.Id && p.Text == "Final");
    }

    [Fact]
    public async Task CommentServiceReadsUpdatesAndDeletes()
    {
        var user = await host.NewUserAsync();
        using var circuit = host.Circuit();
        var services = circuit.ServiceProvider;
        var post = await services.GetRequiredService<IPostService>().CreatePostAsync(new Post { Text = "p", UserId = user.Id, CreatedAt = DateTime.UtcNow });
        var comments = services.GetRequiredService<ICommentService>();
        var comment = await comments.CreateCommentAsync(new Comment { Text = "first", PostId = post.Id, UserId = user.Id, CreatedAt = DateTime.UtcNow });
        // A reaction is added so the delete below has to remove a comment that still has
        // reactions.
        await services.GetRequiredService<IReactionService>().ToggleCommentReactionAsync(comment.Id, user.Id, ReactionType.Like);

        await comments.UpdateCommentAsync(new Comment { Id = comment.Id, Text = "edited" });
        Assert.Equal("edited", (await comments.GetCommentByIdAsync(comment.Id)).Text);

        await comments.DeleteCommentAsync(comment.Id);
        // Comment deletion is a hard delete, unlike posts.
        Assert.Null(await comments.GetCommentByIdAsync(comment.Id));
        Assert.Empty(await comments.GetCommentsByPostIdAsync(post.Id));
    }

    [Fact]
    public async Task QuestionnaireServiceReadsOptionsAndTotals()
    {
        var user = await host.NewUserAsync();
        using var circuit = host.Circuit();
        var services = circuit.ServiceProvider;
        var post = await services.GetRequiredService<IPostService>().CreatePostAsync(new Post { Text = "q", UserId = user.Id, CreatedAt = DateTime.UtcNow });
        var questionnaires = services.GetRequiredService<IQuestionnaireService>();
        var questionnaire = await questionnaires.CreateQuestionnaireAsync(new Questionnaire { Title = "T", PostId = post.Id });
        var yes = await questionnaires.AddOptionAsync(questionnaire.Id, "Yes");
        await questionnaires.AddOptionAsync(questionnaire.Id, "No");
        Assert.False(await questionnaires.HasUserVotedAsync(questionnaire.Id, user.Id));

        await questionnaires.VoteForOptionAsync(yes.Id, user.Id);

        Assert.True(await questionnaires.HasUserVotedAsync(questionnaire.Id, user.Id));
        Assert.Equal(1, await questionnaires.GetTotalVotesAsync(questionnaire.Id));
        // One vote out of a total of 1 gives 100 percent.
        Assert.Equal(100, (await questionnaires.GetOptionByIdAsync(yes.Id))!.VotePercentage(1));
        Assert.Equal(2, (await questionnaires.GetQuestionnaireByIdAsync(questionnaire.Id))!.Options.Count);
        // Votes are loaded with their user.
        Assert.Equal(user.Id, (await questionnaires.GetQuestionnaireByPostIdAsync(post.Id))!.Options.First().Votes.Single().User!.Id);
        // An option id with no option throws ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => questionnaires.VoteForOptionAsync(-1, user.Id));
    }
}
