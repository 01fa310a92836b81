using System.Net;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;

namespace HouseholdBudget.Tests;

/// <summary>
/// The server as Program joins it, on a fresh data root, with a cookie-keeping client.
/// </summary>
public sealed class ServerApp : WebApplicationFactory<Program>
{
    public const string Password = "Test-only-password-123!";
    public string Root { get; } = Path.Combine(Path.GetTempPath(), "hb-tests-" + Guid.NewGuid().ToString("N"));

    protected override void ConfigureWebHost(IWebHostBuilder builder) => builder.UseSetting("BudgetRoot", Root);

    /// <summary>Reads the antiforgery field from the page at formPage, then posts the fields with it.</summary>
    public static async Task<string> Post(HttpClient client, string formPage, string action, params (string Name, string Value)[] fields)
    {
        var page = await client.GetStringAsync(formPage);
        var token = Regex.Match(page, "name=['\"](__RequestVerificationToken)['\"] value=['\"]([^'\"]+)");
        var form = fields.Select(f => new KeyValuePair<string, string>(f.Name, f.Value)).Append(new(token.Groups[1].Value, WebUtility.HtmlDecode(token.Groups[2].Value)));
        var response = await client.PostAsync(action, new FormUrlEncodedContent(form));
        return await response.Content.ReadAsStringAsync();
    }

    public static Task<string> SignIn(HttpClient client, string username, string password) =>
        Post(client, "/login", "/auth/login", ("username", username), ("password", password));

    /// <summary>First-run setup of the Personal profile; returns the recovery code page.</summary>
    public static Task<string> Setup(HttpClient client, string username = "personal") =>
        Post(client, "/login", "/auth/setup", ("name", "Personal"), ("username", username), ("password", Password), ("confirmation", Password));

    public static string RecoveryCode(string page) => Regex.Match(page, @"([0-9A-F]{8}-){7}[0-9A-F]{8}").Value;

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
