/*
 * Configures and starts the Blazor Server app: registers a SQLite Entity Framework context and
 * context factory, Identity, SignalR with a custom user id provider and the community services,
 * then creates the database schema if it is missing and builds the request pipeline. Every
 * registration must come before Build, and routing must come before authentication and
 * authorization, which come before the endpoint mappings.
 */
using Community.Areas.Identity;
using Community.Data;
using Community.Hubs;
using Community.Models;
using Community.Services;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.FileProviders;

var builder = WebApplication.CreateBuilder(args);
// Serves the assets of the packages (Bootstrap from the Identity UI, blazor.server.js) from a build
// in every environment, not only in Development.
builder.WebHost.UseStaticWebAssets();

// Startup stops at once when the connection string is missing, instead of failing on first
// database use.
var connectionString = builder.Configuration.GetConnectionString("DefaultConnection")
    ?? throw new InvalidOperationException("Connection string 'DefaultConnection' not found.");
// Shared by both registrations so the context and the factory are configured alike; split queries
// load each included collection with its own SQL query instead of one large join.
void UseDatabase(DbContextOptionsBuilder options) =>
    options.UseSqlite(connectionString, o => o.UseQuerySplittingBehavior(QuerySplittingBehavior.SplitQuery));

// One context per circuit for the services that take ApplicationDbContext, and a factory for
// those that open their own.
builder.Services.AddDbContext<ApplicationDbContext>(UseDatabase, optionsLifetime: ServiceLifetime.Singleton);
// The factory is a singleton and needs singleton options, which is why the context registration
// above sets its options lifetime to Singleton.
builder.Services.AddDbContextFactory<ApplicationDbContext>(UseDatabase);

builder.Services.AddDefaultIdentity<ApplicationUser>(options => options.SignIn.RequireConfirmedAccount = false)
    .AddEntityFrameworkStores<ApplicationDbContext>();

builder.Services.AddRazorPages();
builder.Services.AddServerSideBlazor();
builder.Services.AddSignalR();
// SignalR takes the user identifier for each connection from UserIdProvider, one instance for the
// whole app.
builder.Services.AddSingleton<IUserIdProvider, UserIdProvider>();
// Each circuit gets the revalidating provider for ApplicationUser in place of the default
// authentication state provider.
builder.Services.AddScoped<AuthenticationStateProvider, RevalidatingIdentityAuthenticationStateProvider<ApplicationUser>>();

builder.Services.AddScoped<CommunityRepository>();
builder.Services.AddScoped<IApplicationUserService, ApplicationUserService>();
builder.Services.AddScoped<IPostService, PostService>();
builder.Services.AddScoped<ICommentService, CommentService>();
builder.Services.AddScoped<IReactionService, ReactionService>();
builder.Services.AddScoped<IQuestionnaireService, QuestionnaireService>();
builder.Services.AddScoped<INotificationService, NotificationService>();
builder.Services.AddScoped<IGroupService, GroupService>();
builder.Services.AddScoped<IEventService, EventService>();
builder.Services.AddScoped<IChatService, ChatService>();

var app = builder.Build();

// A scope is needed because the context is scoped and cannot come from the root provider;
// EnsureCreated builds the schema only when the database does not exist and applies no migrations.
using (var scope = app.Services.CreateScope())
{
    scope.ServiceProvider.GetRequiredService<ApplicationDbContext>().Database.EnsureCreated();
}

// Outside Development, unhandled exceptions are sent to the /Error page.
if (!app.Environment.IsDevelopment())
{
    app.UseExceptionHandler("/Error");
}

app.MapStaticAssets();
// The icon fonts' packages, which the build installs with npm into node_modules.
app.UseStaticFiles(new StaticFileOptions
{
    FileProvider = new PhysicalFileProvider(Path.Combine(app.Environment.ContentRootPath, "node_modules")),
    RequestPath = "/lib"
});
// Routing must precede authentication and authorization so they see the chosen endpoint.
app.UseRouting();
app.UseAuthentication();
app.UseAuthorization();

app.MapRazorPages();
app.MapBlazorHub();
app.MapHub<ChatHub>("/chathub");
// Requests no other endpoint matches are served by the _Host page.
app.MapFallbackToPage("/_Host");

app.Run();

public partial class Program { }
