/*
 * Exercises the chat feature through the rendered Chat page, MainLayout, the chat service and the
 * SignalR hub. Each test makes fresh users through the shared host and opens one circuit per
 * simulated person. Service calls go through that circuit's provider, and pages are rendered in a
 * page context built from the circuit and the signed-in user. Page tests wait for the loading
 * render before they touch any element, because elements found earlier belong to an older render
 * tree. The live-delivery test also starts a Kestrel server, because the page reaches the hub by
 * URL.
 */
using Bunit;
using Community.Pages;
using Community.Services;
using Community.Models;
using Community.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;

namespace Community.Tests;

/// <summary>
/// Joining the "app" collection shares the TestHost fixture with the other test classes, and xUnit
/// runs the tests of one collection one after another, never in parallel.
/// </summary>
[Collection("app")]
public class ChatTests(TestHost host)
{
    /// <summary>
    /// Takes the first ten hex characters of a new GUID, such as "3f2a9c0b1d", so names built from
    /// it match only this test's users in the shared database.
    /// </summary>
    private static string Tag() => Guid.NewGuid().ToString("N")[..10];

    [Fact]
    public async Task UsersAreListedAndSearchedByNameOrEmailWithoutOneself()
    {
        var tag = Tag();
        var me = await host.NewUserAsync($"Me {tag}");
        var other = await host.NewUserAsync($"Other {tag}");
        using var circuit = host.Circuit();
        using var ctx = host.PageContext(circuit, me);
        var page = ctx.Render<Chat>();
        WaitUntilLoaded(page);
        // The list includes the other user but leaves out the signed-in one.
        Assert.Contains(other.Email!, page.Find(".user-list").TextContent);
        Assert.DoesNotContain(me.Email!, page.Find(".user-list").TextContent);

        // The uppercased tag checks that name search ignores case, because GUID hex is lowercase.
        // The first 12 characters of the other's email check that search also matches by email.
        foreach (var term in new[] { tag.ToUpper(), other.Email![..12] })
        {
            page.Find("input[placeholder='Search users...']").Input(term);
            // The search runs on a key-up of any key, after the input has set the bound value.
            page.Find("input[placeholder='Search users...']").KeyUp(new KeyboardEventArgs { Key = "a" });
            // Exactly one card must remain, and it must be the other user, never oneself.
            page.WaitForAssertion(() => Assert.Equal($"Other {tag}", Assert.Single(page.FindAll(".user-card h5")).TextContent));
        }

        // This time the term is submitted with the primary button instead of a key-up, and a term
        // that matches nobody shows the empty-result text.
        page.Find("input[placeholder='Search users...']").Input($"nobody-{tag}");
        await page.Find("button.btn-primary").ClickAsync(new());
        page.WaitForAssertion(() => Assert.Contains("No users found", page.Markup));
    }

    [Fact]
    public async Task AConversationIsTheSameOpenedTwiceFromEitherSideAndListedForBoth()
    {
        var a = await host.NewUserAsync("Ann");
        var b = await host.NewUserAsync("Ben");
        using var circuitA = host.Circuit();
        using var circuitB = host.Circuit();
        var chatsA = circuitA.ServiceProvider.GetRequiredService<IChatService>();
        var chatsB = circuitB.ServiceProvider.GetRequiredService<IChatService>();

        // Opening the chat twice from the same side, and once with the ids swapped, all return the
        // same id, so the order of participants never creates a second chat.
        var chat = await chatsA.GetOrCreateChatAsync(a.Id, b.Id);
        Assert.Equal(chat.Id, (await chatsA.GetOrCreateChatAsync(a.Id, b.Id)).Id);
        Assert.Equal(chat.Id, (await chatsB.GetOrCreateChatAsync(b.Id, a.Id)).Id);

        // From the second user's side, ApplicationUser is still the first user and
        // OtherParticipant the second. The two fields follow the order in which the chat was
        // created, not who is viewing it.
        var listed = Assert.Single(await chatsB.GetUserChatsAsync(b.Id));
        Assert.Equal((chat.Id, "Ann", "Ben"), (listed.Id, listed.ApplicationUser!.FullName, listed.OtherParticipant!.FullName));
        Assert.Equal(chat.Id, Assert.Single(await chatsA.GetUserChatsAsync(a.Id)).Id);
    }

    [Fact]
    public async Task SentMessagesAreStoredWithTheirSenderOldestFirstAndOpeningMarksThemRead()
    {
        var a = await host.NewUserAsync("Ann");
        var b = await host.NewUserAsync("Ben");
        using var circuitA = host.Circuit();
        using var ctxA = host.PageContext(circuitA, a);
        var pageA = ctxA.Render<Chat>();
        WaitUntilLoaded(pageA);
        // Clicking the other user's card opens the conversation, and the messages container
        // appears only once it is open.
        await pageA.FindAll(".user-card").Single(c => c.TextContent.Contains(b.Email!)).ClickAsync(new());
        pageA.WaitForElement("#chatMessagesContainer");

        // The surrounding spaces are trimmed before storing, so "  first  " is shown as "first".
        // This message is sent with Enter and the next with the footer button, so both ways of
        // sending are covered.
        pageA.Find("input[placeholder='Type a message...']").Input("  first  ");
        await pageA.Find("input[placeholder='Type a message...']").KeyDownAsync(new KeyboardEventArgs { Key = "Enter" });
        pageA.Find("input[placeholder='Type a message...']").Input("second");
        await pageA.Find(".modal-footer button").ClickAsync(new());
        // The sender's own messages render on the right, in the order they were sent.
        pageA.WaitForAssertion(() => Assert.Equal(["first", "second"],
            pageA.FindAll(".message-right .message-text").Select(m => m.TextContent)));

        // The data is read back through a second circuit. Messages come oldest first with their
        // sender loaded, the recipient has 2 unread, and the sender has 0, because one's own
        // messages don't count.
        using var circuitB = host.Circuit();
        var chatsB = circuitB.ServiceProvider.GetRequiredService<IChatService>();
        var chat = await chatsB.GetOrCreateChatAsync(b.Id, a.Id);
        var stored = await chatsB.GetChatMessagesAsync(chat.Id);
        Assert.Equal([("first", "Ann"), ("second", "Ann")], stored.Select(m => (m.Content, m.Sender!.FullName)));
        Assert.Equal(2, await chatsB.GetUnreadMessageCountAsync(b.Id));
        Assert.Equal(0, await chatsB.GetUnreadMessageCountAsync(a.Id));

        using var ctxB = host.PageContext(circuitB, b);
        var layout = RenderLayout(host, ctxB);
        // Before the page is opened, the nav badge shows the recipient's unread count.
        Assert.Equal("2", layout.Find("a[href='chat'] .badge").TextContent);
        var pageB = ctxB.Render<Chat>();
        WaitUntilLoaded(pageB);
        // The recipient sees the messages on the left, with the sender's name as the avatar alt
        // text. Opening the conversation marks them read, so the count drops from 2 to 0.
        await pageB.FindAll(".user-card").Single(c => c.TextContent.Contains(a.Email!)).ClickAsync(new());
        pageB.WaitForAssertion(() => Assert.Equal(["first", "second"],
            pageB.FindAll(".message-left .message-text").Select(m => m.TextContent)));
        Assert.All(pageB.FindAll(".message-left img"), img => Assert.Equal("Ann", img.GetAttribute("alt")));
        Assert.Equal(0, await chatsB.GetUnreadMessageCountAsync(b.Id));
        // Navigating makes the layout read the count again, and with nothing unread the badge
        // disappears instead of showing 0.
        ctxB.Services.GetRequiredService<NavigationManager>().NavigateTo("chat");
        layout.WaitForAssertion(() => Assert.Empty(layout.FindAll("a[href='chat'] .badge")));
    }

    [Fact]
    public async Task TheHubDeliversToTheOtherMemberInTheChatAndNotBackToTheSender()
    {
        // Stores what each named connection receives as "content|senderName|senderId". The lock is
        // needed because hub callbacks run off the test's thread.
        var received = new Dictionary<string, List<string>>();
        async Task<HubConnection> Connect(string name)
        {
            // Reaches the hub through the in-memory test server's handler. The transport is forced
            // to long polling so that every request goes through that handler.
            var connection = new HubConnectionBuilder()
                .WithUrl(new Uri(host.Factory.Server.BaseAddress, "chathub"), o =>
                {
                    o.HttpMessageHandlerFactory = _ => host.Factory.Server.CreateHandler();
                    o.Transports = HttpTransportType.LongPolling;
                })
                .Build();
            // The list is created before StartAsync, so a callback never looks up a missing key.
            received[name] = new();
            connection.On<string, string, string>("ReceiveChatMessage", (content, senderName, senderId) =>
            {
                lock (received) received[name].Add($"{content}|{senderName}|{senderId}");
            });
            await connection.StartAsync();
            return connection;
        }

        await using var ann = await Connect("ann");
        await using var ben = await Connect("ben");
        await using var outsider = await Connect("outsider");
        // The first two connections join one chat id and the outsider joins a different one.
        await ann.InvokeAsync("JoinChat", 9001);
        await ben.InvokeAsync("JoinChat", 9001);
        await outsider.InvokeAsync("JoinChat", 9002);

        // The arguments are chat id, recipient id, content, sender name and sender id, and the
        // receiver gets back the name and id exactly as sent.
        await ann.InvokeAsync("SendChatMessage", 9001, "ben-id", "hi", "Ann", "ann-id");
        // Each send waits until it has been delivered before the next one starts, so the final
        // checks see a settled state.
        await WaitUntil(() => received["ben"].Count == 1);
        await ben.InvokeAsync("SendChatMessage", 9001, "ann-id", "hello", "Ben", "ben-id");
        await WaitUntil(() => received["ann"].Count == 1);

        // Each member got only the other's message and no echo of their own, and the outsider in
        // the other chat got nothing.
        Assert.Equal(["hi|Ann|ann-id"], received["ben"]);
        Assert.Equal(["hello|Ben|ben-id"], received["ann"]);
        Assert.Empty(received["outsider"]);
    }

    [Fact]
    public async Task AMessageSeenLiveInTheOpenConversationIsStoredAsReadAndOneSentAfterClosingIsNot()
    {
        // The pages connect to the hub by URL, so it is served by Kestrel on the same database.
        using var live = new WebApplicationFactory<Program>();
        // Port 0 lets Kestrel choose a free port, and the real address is then read back from the
        // server's address feature.
        live.UseKestrel(0);
        live.StartServer();
        var address = live.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        var a = await host.NewUserAsync("Ann");
        var b = await host.NewUserAsync("Ben");
        using var circuitA = host.Circuit();
        using var circuitB = host.Circuit();
        using var ctxA = host.PageContext(circuitA, a);
        using var ctxB = host.PageContext(circuitB, b);
        async Task<IRenderedComponent<Chat>> OpenConversation(BunitContext ctx, ApplicationUser other)
        {
            // The NavigationManager is rooted at the Kestrel address so the hub URL the page
            // builds reaches that live server. The chat service comes from a new app scope, as in
            // RenderLayout.
            ctx.Services.AddSingleton<NavigationManager>(new LiveNavigation(address + "/"));
            ctx.Services.AddScoped(_ => host.Factory.Services.CreateScope().ServiceProvider.GetRequiredService<IChatService>());
            var page = ctx.Render<Chat>();
            WaitUntilLoaded(page);
            await page.FindAll(".user-card").Single(c => c.TextContent.Contains(other.Email!)).ClickAsync(new());
            page.WaitForElement("#chatMessagesContainer");
            return page;
        }
        var pageA = await OpenConversation(ctxA, b);
        var pageB = await OpenConversation(ctxB, a);
        async Task Send(string text)
        {
            pageA.Find("input[placeholder='Type a message...']").Input(text);
            await pageA.Find("input[placeholder='Type a message...']").KeyDownAsync(new KeyboardEventArgs { Key = "Enter" });
        }
        // Each call reads the count through a new circuit, disposed afterwards.
        async Task<int> UnreadOfBen()
        {
            using var scope = host.Circuit();
            return await scope.ServiceProvider.GetRequiredService<IChatService>().GetUnreadMessageCountAsync(b.Id);
        }

        // The receiver, with the conversation open, sees the message live. Marking it read is not
        // tied to that render, so the count is polled for up to 50 × 100 ms, about 5 s, before
        // zero is asserted.
        await Send("hi");
        pageB.WaitForAssertion(() => Assert.Equal("hi", pageB.Find(".message-left .message-text").TextContent));
        for (var i = 0; i < 50 && await UnreadOfBen() != 0; i++) await Task.Delay(100);
        Assert.Equal(0, await UnreadOfBen());

        // Once the conversation is closed, a new message is not seen live and stays unread, which
        // gives a count of 1.
        await pageB.Find(".btn-close").ClickAsync(new());
        await Send("later");
        // Waiting for the sender's second bubble makes sure the send has finished before the count
        // is read.
        pageA.WaitForAssertion(() => Assert.Equal(2, pageA.FindAll(".message-right").Count));
        Assert.Equal(1, await UnreadOfBen());
    }

    private sealed class LiveNavigation : NavigationManager
    {
        /// <summary>
        /// A NavigationManager must be initialized before its Uri can be read, so both the base URI
        /// and the current URI are set to the live address.
        /// </summary>
        public LiveNavigation(string baseUri) => Initialize(baseUri, baseUri);
    }

    /// <summary>
    /// The page renders again once its hub connection attempt ends, which renews its handlers.
    /// </summary>
    private static void WaitUntilLoaded(IRenderedComponent<Chat> page) =>
        page.WaitForState(() => page.RenderCount > 1 && page.FindAll(".user-card").Count > 0);

    /// <summary>
    /// MainLayout reads the chat count through a scope of its own; bUnit's scopes don't reach the
    /// app's services, so the chat service comes from a new app scope.
    /// </summary>
    internal static IRenderedComponent<MainLayout> RenderLayout(TestHost host, BunitContext ctx)
    {
        ctx.Services.AddScoped(_ => host.Factory.Services.CreateScope().ServiceProvider.GetRequiredService<IChatService>());
        return ctx.Render<MainLayout>(p => p.Add(l => l.Body, (RenderFragment)(_ => { })));
    }

    /// <summary>
    /// Polls up to 100 times at 100 ms, about 10 s, then asserts once more, so a timeout fails on
    /// the condition itself.
    /// </summary>
    private static async Task WaitUntil(Func<bool> condition)
    {
        for (var i = 0; i < 100 && !condition(); i++) await Task.Delay(100);
        Assert.True(condition());
    }
}
