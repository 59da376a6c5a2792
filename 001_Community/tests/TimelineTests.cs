using Bunit;
using Community.Models;
using Community.Pages;
using Community.Services;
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
        page.WaitForElement(".post-textarea");

        page.Find(".post-textarea").Change("   ");
        await page.Find(".post-button").ClickAsync(new());
        var posts = await circuit.ServiceProvider.GetRequiredService<IPostService>().GetPostsByUserIdAsync(user.Id);
        Assert.Empty(posts);

        var text = $"Hello {Guid.NewGuid()}";
        page.Find(".post-textarea").Change(text);
        await page.Find(".post-button").ClickAsync(new());

        page.WaitForAssertion(() => Assert.Contains(text, page.Find(".posts-container").TextContent));
        Assert.Contains("Poster", page.Find(".post-card .user-name").TextContent);
    }
}
