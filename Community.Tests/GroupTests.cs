/*
 * Covers groups through the Groups and GroupDetail pages, the moderator modal and the group and
 * event services. Test data is created through services in short-lived circuits, and each page is
 * rendered in a per-user page context. Outcomes are then checked through Fresh, which reads in a
 * new circuit, so the check sees stored state instead of what the page holds. The UI helpers do
 * each find-and-act inside the renderer's dispatcher and wait with WaitForAssertion, because the
 * pages load and update asynchronously after a click.
 */
using AngleSharp.Dom;
using Bunit;
using Community.Components;
using Community.Models;
using Community.Pages;
using Community.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;

namespace Community.Tests;

/// <summary>
/// Shares the TestHost fixture and runs one at a time with the other "app" classes.
/// </summary>
[Collection("app")]
public class GroupTests(TestHost host)
{
    /// <summary>
    /// Creates a group owned by the given owner, with a GUID-based unique name, then joins each
    /// member in turn. The returned group carries the Id and JoinCode that later assertions compare
    /// against.
    /// </summary>
    private async Task<Group> NewGroupAsync(ApplicationUser owner, bool isPrivate, params ApplicationUser[] members)
    {
        using var circuit = host.Circuit();
        var groups = circuit.ServiceProvider.GetRequiredService<IGroupService>();
        var group = await groups.CreateGroupAsync(new Group { Name = $"Group {Guid.NewGuid():N}", IsPrivate = isPrivate }, owner.Id);
        foreach (var member in members)
            await groups.JoinGroupAsync(group.Id, member.Id);
        return group;
    }

    /// <summary>
    /// Runs the read against the services of a new circuit and disposes that circuit once the task
    /// completes.
    /// </summary>
    private async Task<T> Fresh<T>(Func<IServiceProvider, Task<T>> read)
    {
        using var circuit = host.Circuit();
        return await read(circuit.ServiceProvider);
    }

    /// <summary>
    /// Waits for the header, which appears only after the group has loaded.
    /// </summary>
    private static IRenderedComponent<GroupDetail> OpenGroup(BunitContext ctx, int groupId)
    {
        var page = ctx.Render<GroupDetail>(p => p.Add(x => x.GroupId, groupId));
        page.WaitForElement(".group-header");
        return page;
    }

    // Groups loads its list after the first render and renders again when done.
    private static IRenderedComponent<Groups> OpenGroups(BunitContext ctx)
    {
        var page = ctx.Render<Groups>();
        // Waiting for a second render makes sure the list is present before any lookup.
        page.WaitForState(() => page.RenderCount > 1);
        return page;
    }

    // Each finds and acts in one step on the renderer's thread, so no render in between can stale the element.
    private static Task Click<T>(IRenderedComponent<T> page, string text) where T : IComponent =>
        page.InvokeAsync(() => page.FindAll("button").First(b => b.TextContent.Trim() == text).ClickAsync(new()));

    private static Task ClickOn<T>(IRenderedComponent<T> page, string selector) where T : IComponent =>
        page.InvokeAsync(() => page.Find(selector).ClickAsync(new()));

    /// <summary>
    /// Raises a change event with the given value, which is a bool for checkboxes and a string
    /// otherwise.
    /// </summary>
    private static Task Change<T>(IRenderedComponent<T> page, string selector, object value) where T : IComponent =>
        page.InvokeAsync(() => page.Find(selector).Change(value));

    /// <summary>
    /// Polls the whole markup until the text appears or the wait times out.
    /// </summary>
    private static void Sees<T>(IRenderedComponent<T> page, string text) where T : IComponent =>
        page.WaitForAssertion(() => Assert.Contains(text, page.Markup));

    [Fact]
    public async Task GroupsListsPublicGroupsWithMembershipJoinsAndOpens()
    {
        var owner = await host.NewUserAsync("List Owner");
        var user = await host.NewUserAsync();
        // One public group and one private group from the same owner. Only the public one may
        // appear in the list.
        var group = await NewGroupAsync(owner, false);
        var hidden = await NewGroupAsync(owner, true);
        using var circuit = host.Circuit();
        using var ctx = host.PageContext(circuit, user);
        var page = OpenGroups(ctx);
        // Finds the row again on each call, because a re-render replaces the elements.
        IElement Item() => page.FindAll(".group-item").Single(i => i.TextContent.Contains(group.Name));
        page.WaitForAssertion(() => Assert.Contains("owned by List Owner", Item().TextContent));
        Assert.DoesNotContain(hidden.Name, page.Markup);

        // The row's button joins the group, and after success its label changes to "Already a
        // Member".
        await page.InvokeAsync(() => Item().QuerySelector("button")!.ClickAsync(new()));
        Sees(page, "You have joined the group successfully!");
        Assert.Equal("Already a Member", Item().QuerySelector("button")!.TextContent);

        // Clicking the row itself, not its button, navigates to that group's page.
        await page.InvokeAsync(() => Item().ClickAsync(new()));
        Assert.EndsWith($"/group/{group.Id}", ctx.Services.GetRequiredService<NavigationManager>().Uri);
    }

    [Fact]
    public async Task JoiningByCodeNeedsTheRightCode()
    {
        var owner = await host.NewUserAsync();
        var user = await host.NewUserAsync();
        var group = await NewGroupAsync(owner, true);
        using var circuit = host.Circuit();
        using var ctx = host.PageContext(circuit, user);
        var page = OpenGroups(ctx);

        // An empty code, a wrong code and then the right code each show their own message, and
        // only the last one creates a membership.
        await Click(page, "Join Group");
        Sees(page, "Please enter a join code.");
        await Change(page, ".code-input", "NOT-A-CODE");
        await Click(page, "Join Group");
        Sees(page, "Invalid join code or you're already a member of this group.");
        await Change(page, ".code-input", group.JoinCode);
        await Click(page, "Join Group");
        Sees(page, "You have joined the group successfully!");
        Assert.True(await Fresh(s => s.GetRequiredService<IGroupService>().IsUserGroupMemberAsync(group.Id, user.Id)));
    }

    [Fact]
    public async Task CreatingAGroupNeedsANameAndGetsTheDefaultImage()
    {
        var owner = await host.NewUserAsync();
        using var circuit = host.Circuit();
        using var ctx = host.PageContext(circuit, owner);
        var page = OpenGroups(ctx);

        // Submitting with an empty name fails validation before anything is saved.
        await Click(page, "Create New Group");
        await Click(page, "Create Group");
        Sees(page, "Group name is required.");
        await Change(page, "#groupName", "Book club");
        await Change(page, "#isPrivate", true);
        await Click(page, "Create Group");
        Sees(page, "Group created successfully!");

        // Exactly one group for the owner proves the failed attempt stored nothing. The image
        // defaults to a PNG data URI and the join code is 32 characters long.
        var group = Assert.Single(await Fresh(s => s.GetRequiredService<IGroupService>().GetUserGroupsAsync(owner.Id)));
        Assert.Equal("Book club", group.Name);
        Assert.True(group.IsPrivate);
        Assert.StartsWith("data:image/png;base64,", group.ImageData);
        Assert.Equal(32, group.JoinCode.Length);
    }

    [Fact]
    public async Task MembersPostAndSeePostsWhileAPrivateGroupTellsOthersSo()
    {
        var owner = await host.NewUserAsync();
        var stranger = await host.NewUserAsync();
        var group = await NewGroupAsync(owner, true);
        var text = $"Members only {Guid.NewGuid()}";
        using (var circuit = host.Circuit())
        using (var ctx = host.PageContext(circuit, owner))
        {
            // The owner is a member, so the post is accepted and shown at the top of the posts.
            var page = OpenGroup(ctx, group.Id);
            await Change(page, ".post-textarea", text);
            await ClickOn(page, ".post-button");
            page.WaitForAssertion(() => Assert.Contains(text, page.Find(".post-card").TextContent));
        }
        using (var circuit = host.Circuit())
        using (var ctx = host.PageContext(circuit, stranger))
        {
            // A non-member sees the private notice in place of the posts, and the post text
            // appears nowhere in the markup.
            var page = OpenGroup(ctx, group.Id);
            Assert.Contains("This is a private group. You must be a member to view it.", page.Find(".posts-container").TextContent);
            Assert.DoesNotContain(text, page.Markup);
        }
    }

    [Fact]
    public async Task EditingTheGroupNeedsAName()
    {
        var owner = await host.NewUserAsync();
        var group = await NewGroupAsync(owner, false);
        using var circuit = host.Circuit();
        using var ctx = host.PageContext(circuit, owner);
        var page = OpenGroup(ctx, group.Id);

        await Click(page, "Edit Group");
        // A name of a single space is rejected like an empty one, and the modal stays open showing
        // the error.
        await Change(page, "#editGroupName", " ");
        await Click(page, "Save");
        Assert.Equal("Group name is required.", page.Find(".modal .alert-danger").TextContent);
        await Change(page, "#editGroupName", "Renamed group");
        await Change(page, "#editGroupPrivate", true);
        await Click(page, "Save");
        // A valid save updates the header and closes the modal.
        page.WaitForAssertion(() => Assert.Equal("Renamed group", page.Find(".group-header h2").TextContent));
        Assert.Empty(page.FindAll(".modal"));

        // Reading through Fresh confirms the privacy flag was stored.
        var saved = await Fresh(s => s.GetRequiredService<IGroupService>().GetGroupByIdAsync(group.Id));
        Assert.True(saved.IsPrivate);
    }

    [Fact]
    public async Task InviteShowsTheJoinCodeAndRegeneratesIt()
    {
        var owner = await host.NewUserAsync();
        var group = await NewGroupAsync(owner, true);
        using var circuit = host.Circuit();
        using var ctx = host.PageContext(circuit, owner);
        var page = OpenGroup(ctx, group.Id);

        await Click(page, "Invite Members");
        // The invite modal shows the current code as the input's value.
        Assert.Equal(group.JoinCode, page.Find(".join-code").GetAttribute("value"));
        // Regenerating replaces the code with a different 32-character code, and that same code is
        // the one stored.
        await Click(page, "Regenerate Code");
        var code = page.Find(".join-code").GetAttribute("value")!;
        Assert.NotEqual(group.JoinCode, code);
        Assert.Equal(32, code.Length);
        Assert.Equal(code, (await Fresh(s => s.GetRequiredService<IGroupService>().GetGroupByIdAsync(group.Id))).JoinCode);
    }

    [Fact]
    public async Task OwnerAddsAndRemovesModeratorsButCannotBeRemoved()
    {
        var owner = await host.NewUserAsync("Mod Owner");
        var member = await host.NewUserAsync("Mod Member");
        var group = await NewGroupAsync(owner, false, member);
        // Each check reads in a new circuit, so it reflects stored state.
        Task<bool> IsModerator(string userId) => Fresh(s => s.GetRequiredService<IGroupService>().IsUserModeratorAsync(group.Id, userId));
        using var circuit = host.Circuit();
        using var ctx = host.PageContext(circuit, owner);
        var page = OpenGroup(ctx, group.Id);

        await Click(page, "Manage Moderators");
        // The owner's row has the Owner badge and no button, so the owner cannot be removed from
        // this list. The owner already counts as a moderator.
        var ownerRow = page.FindAll(".list-group-item").Single(r => r.TextContent.Contains("Mod Owner"));
        Assert.Contains("Owner", ownerRow.QuerySelector(".badge")!.TextContent);
        Assert.Null(ownerRow.QuerySelector("button"));
        Assert.True(await IsModerator(owner.Id));
        Assert.False(await IsModerator(member.Id));

        // The first "Add" button belongs to the only member who is not yet a moderator.
        await Click(page, "Add");
        Sees(page, "Moderator added successfully.");
        Assert.True(await IsModerator(member.Id));

        // A separate render of the modal in another circuit lists the member, so the addition
        // outlives the page that made it.
        using (var routeCircuit = host.Circuit())
        using (var routeCtx = host.PageContext(routeCircuit, owner))
        {
            var route = routeCtx.Render<ModeratorManagementModal>(p => p.Add(x => x.GroupId, group.Id));
            route.WaitForAssertion(() => Assert.Contains("Mod Member", route.Find(".list-group-item").TextContent));
        }

        await Click(page, "Remove");
        Sees(page, "Moderator removed successfully.");
        Assert.False(await IsModerator(member.Id));
        // The owner is still present after the member's removal. Calling the service directly to
        // remove the owner returns false.
        Assert.False(await Fresh(s => s.GetRequiredService<IGroupService>().RemoveModeratorAsync(group.Id, owner.Id)));
    }

    [Fact]
    public async Task EventsAreCreatedNotifiedOpenedAttendedAndDeleted()
    {
        var owner = await host.NewUserAsync();
        var member = await host.NewUserAsync("Event Member");
        var group = await NewGroupAsync(owner, false, member);
        var title = $"Picnic {Guid.NewGuid():N}";
        using var ownerCircuit = host.Circuit();
        using var ownerCtx = host.PageContext(ownerCircuit, owner);
        var page = OpenGroup(ownerCtx, group.Id);

        // Creates the event through the modal, with the date given in datetime-local form. The
        // list then shows it as abbreviated month, day and 24-hour time.
        await ClickOn(page, ".create-event-btn");
        await Change(page, "#eventTitle", title);
        await Change(page, "#eventDate", "2030-06-01T18:30:00");
        await ClickOn(page, ".modal-footer .btn-primary");
        page.WaitForAssertion(() => Assert.Contains(title, page.Find(".event-item").TextContent));
        Assert.Contains("Jun 01, 18:30", page.Find(".event-item").TextContent);

        // The member gets exactly one unread EventCreated notification, and its event id is used
        // for the rest of the test.
        var notification = Assert.Single(await Fresh(s => s.GetRequiredService<INotificationService>().GetUnreadNotificationsAsync(member.Id)));
        Assert.Equal(NotificationType.EventCreated, notification.Type);
        var eventId = notification.EventId!.Value;

        // This group belongs to the member and not to the event. Opening it with that event's id
        // in ?event= must show no modal.
        var elsewhere = await NewGroupAsync(member, false);
        using (var memberCircuit = host.Circuit())
        using (var memberCtx = host.PageContext(memberCircuit, member))
        {
            memberCtx.Services.GetRequiredService<NavigationManager>().NavigateTo($"/group/{elsewhere.Id}?event={eventId}");
            var other = OpenGroup(memberCtx, elsewhere.Id);
            // The third render comes once the page has loaded and looked at ?event=.
            other.WaitForState(() => other.RenderCount > 2);
            Assert.Empty(other.FindAll(".modal"));

            // Navigating before rendering lets the page read ?event= while it loads. The modal
            // shows the event title and its group's name, and offers no Delete to a member who did
            // not create the event.
            memberCtx.Services.GetRequiredService<NavigationManager>().NavigateTo($"/group/{group.Id}?event={eventId}");
            var details = memberCtx.Render<GroupDetail>(p => p.Add(x => x.GroupId, group.Id));
            details.WaitForAssertion(() => Assert.Equal(title, details.Find(".modal-title").TextContent));
            Assert.Contains(group.Name, details.Find(".event-group-name").TextContent);
            Assert.DoesNotContain(details.FindAll(".modal button"), b => b.TextContent == "Delete");

            // Attend puts the member in the attendee list. Withdraw empties the list and brings
            // the Attend button back.
            await Click(details, "Attend");
            details.WaitForAssertion(() => Assert.Equal("Event Member", details.Find(".attendee-list li").TextContent));
            await Click(details, "Withdraw");
            details.WaitForAssertion(() => Assert.Empty(details.FindAll(".attendee-list li")));
            Assert.Contains(details.FindAll(".modal button"), b => b.TextContent == "Attend");
        }

        // Back on the owner's page, opening the event offers Delete, and afterwards the service
        // returns null for that event id.
        await ClickOn(page, ".event-item");
        await Click(page, "Delete");
        page.WaitForAssertion(() => Assert.Empty(page.FindAll(".event-item")));
        Assert.Null(await Fresh(s => s.GetRequiredService<IEventService>().GetEventByIdAsync(eventId)));
    }

    [Fact]
    public async Task UpcomingEventsLeaveOutPastOnesAndUpdatesAreSaved()
    {
        var owner = await host.NewUserAsync();
        var group = await NewGroupAsync(owner, false);
        using var circuit = host.Circuit();
        var events = circuit.ServiceProvider.GetRequiredService<IEventService>();
        // One event two days ahead and one two days back, both in UTC.
        var coming = await events.CreateEventAsync(new Event { Title = "Coming", EventDate = DateTime.UtcNow.AddDays(2), GroupId = group.Id, CreatorId = owner.Id });
        var past = await events.CreateEventAsync(new Event { Title = "Past", EventDate = DateTime.UtcNow.AddDays(-2), GroupId = group.Id, CreatorId = owner.Id });

        // Other tests' events may also be upcoming, so only the presence of one event and the
        // absence of the other are checked.
        var upcoming = await events.GetUpcomingEventsAsync();
        Assert.Contains(upcoming, e => e.Id == coming.Id);
        Assert.DoesNotContain(upcoming, e => e.Id == past.Id);

        coming.Title = "Moved";
        // The changed title, read back in another circuit, shows that the update was saved.
        await events.UpdateEventAsync(coming);
        Assert.Equal("Moved", (await Fresh(s => s.GetRequiredService<IEventService>().GetEventByIdAsync(coming.Id)))!.Title);
    }
}
