using System.Net;

namespace Community.Tests;

[Collection("app")]
public class StartTests(TestHost host)
{
    [Theory]
    [InlineData("/")]
    [InlineData("/chat")]
    public async Task SignedOutVisitorIsSentToLogin(string path)
    {
        var client = host.Factory.CreateClient(new() { AllowAutoRedirect = false });

        var response = await client.GetAsync(path);

        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        Assert.Contains("/Identity/Account/Login", response.Headers.Location!.ToString());
    }
}
