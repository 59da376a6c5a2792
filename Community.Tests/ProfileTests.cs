/*
 * Checks the Profile page, the notification bell in MainLayout, NotificationModal and the error
 * page. Data is set up through services in a short setup circuit, then the page is rendered for
 * the user in a new circuit, so what it shows comes from storage. Each profile section shows five
 * items at a time and grows with a load-more button, and the tests count on that size. The
 * notification tests share LikeAndCommentAsync, which leaves the user exactly two unread
 * notifications.
 */
using Bunit;
using Community.Components;
using Community.Models;
using Community.Pages;
using Community.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.DependencyInjection;

namespace Community.Tests;

/// <summary>
/// Shares the TestHost fixture with the other "app" classes.
/// </summary>
[Collection("app")]
public class ProfileTests(TestHost host)
{
    [Fact]
    public async Task TheProfileShowsTheDetailsAndEditProfileSavesThem()
    {
        var user = await host.NewUserAsync("Pat");
        using var circuit = host.Circuit();
        using var ctx = host.PageContext(circuit, user);
        var page = ctx.Render<Profile>();
        page.WaitForElement(".profile-info");
        // Shows the heading and paragraphs in display order: name, email, then placeholders for
        // the missing phone and birthday.
        Assert.Equal(["Pat", user.Email, "No phone number", "No birthday set"],
            page.FindAll(".profile-info h2, .profile-info p").Select(e => e.TextContent.Trim()));
        // Without an image, the avatar shows the first letter of the full name.
        Assert.Equal("P", page.Find(".default-avatar").TextContent);
        Assert.Equal("No bio added yet", page.Find(".profile-bio p").TextContent);

        await page.Find(".edit-profile-button").ClickAsync(new());
        // The modal is shown by its inline style, which is compared exactly.
        Assert.Equal("display: block; background-color: rgba(0,0,0,0.7);", page.Find(".modal.show").GetAttribute("style"));
        // Each change event sets a bound field, and submitting the form saves the changes and
        // closes the modal.
        page.Find("#fullName").Change("Pat Doe");
        page.Find("#phoneNumber").Change("555-0100");
        page.Find("#birthday").Change("1990-05-17");
        page.Find("#profileImage").Change("https://example.test/pat.png");
        page.Find("#bio").Change("Likes chess");
        await page.Find("form").SubmitAsync();

        page.WaitForAssertion(() => Assert.Empty(page.FindAll(".modal")));
        // The birthday is shown as full month name, day and year.
        Assert.Equal(["Pat Doe", user.Email, "555-0100", "May 17, 1990"],
            page.FindAll(".profile-info h2, .profile-info p").Select(e => e.TextContent.Trim()));
        Assert.Equal("https://example.test/pat.png", page.Find(".profile-picture").GetAttribute("src"));
        Assert.Equal("Likes chess", page.Find(".profile-bio p").TextContent);
        using var other = host.Circuit();
        // Loading the user through UserManager in another circuit proves the values were stored,
        // not only shown. The birthday comes back as a midnight DateTime.
        var stored = await other.ServiceProvider.GetRequiredService<UserManager<ApplicationUser>>().FindByIdAsync(user.Id);
        Assert.Equal(("Pat Doe", "555-0100", new DateTime(1990, 5, 17), "https://example.test/pat.png", "Likes chess"),
            (stored!.FullName, stored.PhoneNumber, stored.Birthday, stored.ProfileImage, stored.Bio));
    }

    [Fact]
    public async Task PostsAndQuestionnairesShowFiveAtATimeAndCanBeVotedOn()
    {
        var user = await host.NewUserAsync("Quinn");
        using (var setup = host.Circuit())
        {
            var posts = setup.ServiceProvider.GetRequiredService<IPostService>();
            var questionnaires = setup.ServiceProvider.GetRequiredService<IQuestionnaireService>();
            // Eleven plain posts and six polls are made, each i minutes older than the last, so
            // index 0 is the newest and the newest five are 0 to 4.
            for (var i = 0; i < 11; i++)
                await posts.CreatePostAsync(new Post { Text = $"post {i}", UserId = user.Id, CreatedAt = DateTime.UtcNow.AddMinutes(-i) });
            for (var i = 0; i < 6; i++)
            {
                var post = await posts.CreatePostAsync(new Post { Text = $"poll {i}", UserId = user.Id, CreatedAt = DateTime.UtcNow.AddMinutes(-i) });
                // Each poll is a post with a questionnaire that has two options.
                var questionnaire = await questionnaires.CreateQuestionnaireAsync(new Questionnaire { Title = $"Q{i}", PostId = post.Id });
                await questionnaires.AddOptionAsync(questionnaire.Id, "Yes");
                await questionnaires.AddOptionAsync(questionnaire.Id, "No");
            }
        }
        using var circuit = host.Circuit();
        using var ctx = host.PageContext(circuit, user);
        var page = ctx.Render<Profile>();
        page.WaitForElement(".post-card");
        IEnumerable<string> Shown() => page.FindAll(".posts-container .post-content").Select(e => e.TextContent);

        // The posts tab leaves out polls, and the second tab shows only polls. One load-more
        // raises the limit from 5 to 10 for both tabs: polls stop at the 6 that exist, and going
        // back to posts shows 10 of the 11.
        Assert.Equal(Enumerable.Range(0, 5).Select(i => $"post {i}"), Shown());
        await page.FindAll(".post-tabs .tab")[1].ClickAsync(new());
        Assert.Equal(Enumerable.Range(0, 5).Select(i => $"poll {i}"), Shown());
        await page.Find(".posts-container .load-more-button").ClickAsync(new());
        Assert.Equal(Enumerable.Range(0, 6).Select(i => $"poll {i}"), Shown());
        await page.FindAll(".post-tabs .tab")[0].ClickAsync(new());
        Assert.Equal(Enumerable.Range(0, 10).Select(i => $"post {i}"), Shown());

        // Voting on the first option of the first questionnaire marks it Voted. As the only vote,
        // it shows "1 votes (100%)" and a total of 1.
        await page.FindAll(".post-tabs .tab")[1].ClickAsync(new());
        await page.Find(".questionnaire-container .vote-button").ClickAsync(new());
        var first = page.Find(".questionnaire-container");
        Assert.Equal("Voted", first.QuerySelector(".questionnaire-option.voted .vote-button")!.TextContent.Trim());
        Assert.Equal("1 votes (100%)", first.QuerySelector(".questionnaire-option.voted .vote-count")!.TextContent);
        Assert.Equal("Total votes: 1", first.QuerySelector(".total-votes")!.TextContent.Trim());
    }

    [Fact]
    public async Task GroupsAndAttendedOrOwnEventsShowFiveAtATimeAndOpenTheirGroup()
    {
        var user = await host.NewUserAsync("Gail");
        var other = await host.NewUserAsync("Olaf");
        Group first;
        Event attended;
        using (var setup = host.Circuit())
        {
            var groups = setup.ServiceProvider.GetRequiredService<IGroupService>();
            var events = setup.ServiceProvider.GetRequiredService<IEventService>();
            // Six groups, G0 to G5, are owned by the user. All events go in the first group: five
            // of the user's own, 1 to 5 days ahead; one by the other user that is never attended;
            // and one by the other user 9 days ahead that the user attends.
            first = await groups.CreateGroupAsync(new Group { Name = "G0" }, user.Id);
            for (var i = 1; i < 6; i++) await groups.CreateGroupAsync(new Group { Name = $"G{i}" }, user.Id);
            Event NewEvent(string title, string creator, int days) =>
                new() { Title = title, GroupId = first.Id, CreatorId = creator, EventDate = DateTime.UtcNow.AddDays(days) };
            for (var i = 1; i <= 5; i++) await events.CreateEventAsync(NewEvent($"Own {i}", user.Id, i));
            await events.CreateEventAsync(NewEvent("Not mine", other.Id, 1));
            attended = await events.CreateEventAsync(NewEvent("Attended", other.Id, 9));
            await events.AttendEventAsync(attended.Id, user.Id);
        }
        using var circuit = host.Circuit();
        using var ctx = host.PageContext(circuit, user);
        var page = ctx.Render<Profile>();
        page.WaitForElement(".group-card");

        // Groups show 5 at first and 6 after one load-more.
        Assert.Equal(5, page.FindAll(".group-card").Count);
        await page.Find(".groups-container .load-more-button").ClickAsync(new());
        Assert.Equal(6, page.FindAll(".group-card").Count);
        // Events come soonest first: the five own events fill the first page. Load-more adds the
        // attended one at 9 days, for 6 in all, and the event that was neither created nor
        // attended never appears.
        Assert.Equal(Enumerable.Range(1, 5).Select(i => $"Own {i}"), page.FindAll(".event-title").Select(e => e.TextContent));
        await page.Find(".events-container .load-more-button").ClickAsync(new());
        Assert.Equal("Attended", page.FindAll(".event-title").Last().TextContent);
        Assert.Equal(6, page.FindAll(".event-card").Count);

        var navigation = ctx.Services.GetRequiredService<NavigationManager>();
        // A group card opens its group. An event card opens the event's group with ?event= set to
        // its id.
        await page.FindAll(".group-card").Single(c => c.TextContent.Contains("G0")).ClickAsync(new());
        Assert.EndsWith($"/group/{first.Id}", navigation.Uri);
        await page.FindAll(".event-card").Last().ClickAsync(new());
        Assert.EndsWith($"/group/{first.Id}?event={attended.Id}", navigation.Uri);
    }

    [Fact]
    public async Task TheBellCountsUnreadNotificationsListedNewestFirstAndMarkedRead()
    {
        var user = await host.NewUserAsync("Bea");
        var other = await host.NewUserAsync("Cal");
        await LikeAndCommentAsync(user, other);
        using var circuit = host.Circuit();
        using var ctx = host.PageContext(circuit, user);
        // Renders through the chat tests' helper, which supplies the chat service from an app
        // scope.
        var layout = ChatTests.RenderLayout(host, ctx);
        // The like and the comment give 2 unread.
        Assert.Equal("2", layout.Find("button[title=Notifications] .badge").TextContent);

        await layout.Find("button[title=Notifications]").ClickAsync(new());
        // Newest first, so the comment's notification comes before the like's.
        Assert.Equal(["New Comment", "Post Liked"], layout.FindAll(".dark-list-item .fw-bold").Select(e => e.TextContent));
        // Marking one as read removes it from the list, and closing the modal refreshes the badge
        // to 1.
        await layout.Find("button[title='Mark as read']").ClickAsync(new());
        Assert.Equal(["Post Liked"], layout.FindAll(".dark-list-item .fw-bold").Select(e => e.TextContent));
        await layout.Find(".modal-footer .btn-secondary").ClickAsync(new());
        layout.WaitForAssertion(() => Assert.Equal("1", layout.Find("button[title=Notifications] .badge").TextContent));
    }

    [Fact]
    public async Task APostsNotificationOpensItForCommentingAndAnEventsOpensTheGroup()
    {
        var user = await host.NewUserAsync("Dee");
        var other = await host.NewUserAsync("Eli");
        await LikeAndCommentAsync(user, other);
        int groupId;
        using (var setup = host.Circuit())
        {
            var groups = setup.ServiceProvider.GetRequiredService<IGroupService>();
            groupId = (await groups.CreateGroupAsync(new Group { Name = "Club" }, other.Id)).Id;
            await groups.JoinGroupAsync(groupId, user.Id);
            await setup.ServiceProvider.GetRequiredService<IEventService>().CreateEventAsync(
                new Event { Title = "Meetup", GroupId = groupId, CreatorId = other.Id, EventDate = DateTime.UtcNow.AddDays(1) });
        }
        using var circuit = host.Circuit();
        using var ctx = host.PageContext(circuit, user);
        var modal = ctx.Render<NotificationModal>();
        // Open is called on the renderer's dispatcher, because the modal is rendered on its own
        // without the bell.
        await modal.InvokeAsync(modal.Instance.Open);
        var items = modal.FindAll(".dark-list-item .me-auto");
        // The event was created last, so its notification comes first. The order is 0 for the
        // event, 1 for the comment and 2 for the like.
        Assert.Equal("New Event Created", items[0].QuerySelector(".fw-bold")!.TextContent);

        // Clicking the like's notification opens the post with its comments, shown newest first,
        // so the new comment appears above the earlier one.
        await items[2].ClickAsync(new());
        modal.WaitForAssertion(() => Assert.Contains($"{user.FullName}'s post", modal.Find(".dark-card").TextContent));
        Assert.Equal("Nice", modal.Find(".dark-card ~ .list-group .dark-list-item p").TextContent);
        modal.Find("#newComment").Input("Thanks");
        await modal.Find(".modal-body .btn-primary").ClickAsync(new());
        modal.WaitForAssertion(() => Assert.Equal(["Thanks", "Nice"],
            modal.FindAll(".dark-card ~ .list-group .dark-list-item p").Select(e => e.TextContent)));

        // The last secondary footer button leaves the post view. Clicking the first item, the
        // event, then navigates to its group.
        await modal.FindAll(".modal-footer .btn-secondary").Last().ClickAsync(new());
        await modal.Find(".dark-list-item .me-auto").ClickAsync(new());
        Assert.EndsWith($"/group/{groupId}", ctx.Services.GetRequiredService<NavigationManager>().Uri);
    }

    [Fact]
    public async Task TheErrorPageShowsTheRequestId()
    {
        // Fetches the error page over plain HTTP with no signed-in user. The pattern needs a
        // non-empty request id with no spaces or tags inside the code element.
        var response = await host.Factory.CreateClient().GetStringAsync("/Error");

        Assert.Matches(@"Request ID:</strong> <code>[^<\s]+</code>", response);
    }

    /// <summary>
    /// other likes, then comments on, a post of user's, which gives user two notifications.
    /// </summary>
    private async Task LikeAndCommentAsync(ApplicationUser user, ApplicationUser other)
    {
        using var circuit = host.Circuit();
        var post = await circuit.ServiceProvider.GetRequiredService<IPostService>().CreatePostAsync(
            new Post { Text = $"{user.FullName}'s post", UserId = user.Id, CreatedAt = DateTime.UtcNow });
        // Liking before commenting makes the comment's notification the newer one, and the
        // notification tests depend on that order.
        await circuit.ServiceProvider.GetRequiredService<IReactionService>().TogglePostReactionAsync(post.Id, other.Id, ReactionType.Like);
        await circuit.ServiceProvider.GetRequiredService<ICommentService>().CreateCommentAsync(
            new Comment { Text = "Nice", PostId = post.Id, UserId = other.Id, CreatedAt = DateTime.UtcNow });
    }
}
