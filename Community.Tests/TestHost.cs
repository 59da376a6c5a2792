using System.Security.Claims;
using Bunit;
using Community.Models;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;

namespace Community.Tests;

[CollectionDefinition("app")]
public class AppCollection : ICollectionFixture<TestHost>
{
}

/// <summary>
/// The program as Program.cs registers it, on a throwaway SQLite database shared by the tests;
/// each test makes its own users.
/// </summary>
public sealed class TestHost : IDisposable
{
    private readonly string _databasePath = Path.Combine(Path.GetTempPath(), $"community-tests-{Guid.NewGuid():N}.db");

    public WebApplicationFactory<Program> Factory { get; }

    public TestHost()
    {
        Environment.SetEnvironmentVariable("ConnectionStrings__DefaultConnection", $"Data Source={_databasePath}");
        Factory = new WebApplicationFactory<Program>();
        _ = Factory.Server;
    }

    /// <summary>
    /// A scope standing for one circuit: the services in it share one ApplicationDbContext.
    /// </summary>
    public IServiceScope Circuit() => Factory.Services.CreateScope();

    public async Task<ApplicationUser> NewUserAsync(string fullName = "Test User")
    {
        using var scope = Circuit();
        var userManager = scope.ServiceProvider.GetRequiredService<UserManager<ApplicationUser>>();
        var email = $"{Guid.NewGuid():N}@example.test";
        var user = new ApplicationUser { UserName = email, Email = email, FullName = fullName };
        var result = await userManager.CreateAsync(user, "Passw0rd!");
        Assert.True(result.Succeeded, string.Join(", ", result.Errors.Select(e => e.Description)));
        return user;
    }

    /// <summary>
    /// A bUnit context signed in as user, whose services come from the given circuit.
    /// </summary>
    public BunitContext PageContext(IServiceScope circuit, ApplicationUser user)
    {
        var context = new BunitContext();
        context.Services.AddFallbackServiceProvider(circuit.ServiceProvider);
        var authorization = context.AddAuthorization();
        authorization.SetAuthorized(user.UserName!);
        authorization.SetClaims(new Claim(ClaimTypes.NameIdentifier, user.Id), new Claim(ClaimTypes.Name, user.UserName!));
        context.JSInterop.Mode = JSRuntimeMode.Loose;
        return context;
    }

    public void Dispose()
    {
        Factory.Dispose();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        File.Delete(_databasePath);
    }
}
