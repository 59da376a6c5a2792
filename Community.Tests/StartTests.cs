/*
 * Checks the app's entry behaviour over HTTP through the shared host's factory. Signed-out
 * requests to the home and chat paths must be redirected to login. Every stylesheet the host page
 * links must be served as CSS.
 */
using System.Net;
using System.Text.RegularExpressions;

namespace Community.Tests;

[Collection("app")]
public class StartTests(TestHost host)
{
    [Theory]
    [InlineData("/")]
    [InlineData("/chat")]
    public async Task SignedOutVisitorIsSentToLogin(string path)
    {
        // Redirects are not followed, so the 302 itself is seen rather than the login page it
        // points to.
        var client = host.Factory.CreateClient(new() { AllowAutoRedirect = false });

        var response = await client.GetAsync(path);

        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        Assert.Contains("/Identity/Account/Login", response.Headers.Location!.ToString());
    }

    [Fact]
    public async Task EveryStylesheetTheHostPageLinksIsServed()
    {
        var client = host.Factory.CreateClient();

        // An unknown path still yields the host page markup; GetStringAsync throws unless the
        // status is a success.
        var page = await client.GetStringAsync("/no-such-page");
        // Captures only link tags written with rel exactly before href.
        var stylesheets = Regex.Matches(page, "<link rel=\"stylesheet\" href=\"([^\"]+)\"").Select(m => m.Groups[1].Value).ToList();

        Assert.Contains("lib/bootstrap-icons/font/bootstrap-icons.min.css", stylesheets);
        foreach (var href in stylesheets)
        {
            var response = await client.GetAsync("/" + href);
            Assert.True(response.IsSuccessStatusCode, href);
            Assert.Equal("text/css", response.Content.Headers.ContentType!.MediaType);
        }
    }
}
