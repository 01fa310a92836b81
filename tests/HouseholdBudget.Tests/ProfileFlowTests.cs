/*
 * Drives the real server through ServerApp with a cookie-keeping client, one fresh data root per
 * test. Each test walks the profile lifecycle through form posts: first-run setup, sign-in and
 * lockout, a second profile, and password change and recovery. Every post first fetches its form
 * page for the antiforgery token. The tests then read the returned HTML for the expected messages.
 */
using System.Net;

namespace HouseholdBudget.Tests;

/// <summary>Start, first-run setup, sign in and out, another profile, password and recovery.</summary>
public class ProfileFlowTests
{
    [Fact]
    public async Task StartServesTheSetupPageAndSendsVisitorsToIt()
    {
        using var app = new ServerApp();
        var client = app.CreateClient();
        var login = await client.GetStringAsync("/login");
        Assert.Contains("Tallywoven", login);
        Assert.Contains("Set up Personal", login);
        var home = await client.GetAsync("/");
        // The client follows redirects, so the final request URI shows where an anonymous visit to
        // the home page ends up.
        Assert.Equal("/login", home.RequestMessage!.RequestUri!.AbsolutePath);
    }

    [Fact]
    public async Task SetupMakesPersonalOverTheExistingDataAndShowsARecoveryCode()
    {
        using var app = new ServerApp();
        var client = app.CreateClient();
        var page = await ServerApp.Setup(client);
        Assert.Contains("Save your recovery code", page);
        Assert.NotEmpty(ServerApp.RecoveryCode(page));
        var home = await client.GetStringAsync("/");
        // Setup creates the database file under App_Data in the data root.
        Assert.True(File.Exists(Path.Combine(app.Root, "App_Data", "budget.db")));
        foreach (var tab in new[] { "Statements", "Transactions", "Budgets", "Outcome", "Income", "Accounts", "Settings" }) Assert.Contains(tab, home);
        // After setup, the login page switches from the setup form to the sign-in prompt.
        Assert.Contains("Sign in to your Personal or Business profile", await client.GetStringAsync("/login"));
    }

    [Fact]
    public async Task WrongPasswordsAreRefusedFiveLockTheNameAndSignOutEndsTheSession()
    {
        using var app = new ServerApp();
        var client = app.CreateClient();
        await ServerApp.Setup(client);
        await ServerApp.Post(client, "/login", "/auth/logout");
        Assert.Equal("/login", (await client.GetAsync("/")).RequestMessage!.RequestUri!.AbsolutePath);
        Assert.Contains("Unable to sign in", await ServerApp.SignIn(client, "personal", "wrong-password-123"));
        // A single wrong password does not block the correct one.
        Assert.DoesNotContain("Unable to sign in", await ServerApp.SignIn(client, "personal", ServerApp.Password));
        await ServerApp.Post(client, "/login", "/auth/logout");
        // Five failures in a row lock the name, so even the correct password is then refused.
        for (var i = 0; i < 5; i++) await ServerApp.SignIn(client, "personal", "wrong-password-123");
        Assert.Contains("Unable to sign in", await ServerApp.SignIn(client, "personal", ServerApp.Password));
    }

    [Fact]
    public async Task AnotherProfileSeesOnlyItsOwnBudget()
    {
        using var app = new ServerApp();
        var client = app.CreateClient();
        await ServerApp.Setup(client);
        // Before the new profile exists, the Personal profile's page shows an Alex entry, so the
        // later absence of Alex shows the data is separate.
        Assert.Contains("title=\"Alex\"", await client.GetStringAsync("/"));
        // Creating a profile while signed in returns its recovery code page, and the home page
        // then belongs to the new profile.
        var page = await ServerApp.Post(client, "/profiles/new", "/auth/create", ("name", "Business"), ("username", "business"), ("password", ServerApp.Password), ("confirmation", ServerApp.Password));
        Assert.Contains("Save your recovery code", page);
        var business = await client.GetStringAsync("/");
        Assert.Contains("title=\"Business\"", business);
        Assert.DoesNotContain("title=\"Alex\"", business);
        // The second profile's data lives under App_Data/profiles.
        Assert.True(Directory.Exists(Path.Combine(app.Root, "App_Data", "profiles")));
    }

    [Fact]
    public async Task PasswordChangesAndARecoveryCodeResetsIt()
    {
        using var app = new ServerApp();
        var client = app.CreateClient();
        // RecoveryCode pulls out a code of eight hyphen-joined groups of eight uppercase hex
        // digits.
        var code = ServerApp.RecoveryCode(await ServerApp.Setup(client));
        const string changed = "Changed-password-456!";
        Assert.Contains("Password changed", await ServerApp.Post(client, "/profiles/security", "/auth/password", ("current", ServerApp.Password), ("password", changed), ("confirmation", changed)));
        Assert.Contains("Unable to sign in", await ServerApp.SignIn(client, "personal", ServerApp.Password));
        Assert.DoesNotContain("Unable to sign in", await ServerApp.SignIn(client, "personal", changed));
        await ServerApp.Post(client, "/login", "/auth/logout");
        const string reset = "Reset-password-789!";
        var next = await ServerApp.Post(client, "/forgot-password", "/auth/reset", ("username", "personal"), ("recovery", code), ("password", reset), ("confirmation", reset));
        // A successful reset issues a new recovery code.
        Assert.NotEqual(code, ServerApp.RecoveryCode(next));
        // The old code is refused on reuse, so each recovery code works once.
        Assert.Contains("Unable to reset", await ServerApp.Post(client, "/forgot-password", "/auth/reset", ("username", "personal"), ("recovery", code), ("password", reset), ("confirmation", reset)));
        Assert.DoesNotContain("Unable to sign in", await ServerApp.SignIn(client, "personal", reset));
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/backup")).StatusCode);
    }
}
