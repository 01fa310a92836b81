/*
 * Configures and starts the local budget web server. The data root and the optional listen address
 * come from configuration, and the data-protection keys and profile data are kept under that root.
 * The endpoints that take a BudgetStore get one per scope. Each store is built for the current
 * ProfileSession's profile, so every endpoint reads that profile's files. Each cookie is checked
 * against LocalProfiles on every validation, and only endpoints that opt into the "local-login"
 * policy are rate limited.
 */
using System.Globalization;
using System.Text;
using System.Threading.RateLimiting;
using HouseholdBudget.Components;
using HouseholdBudget.Domain;
using HouseholdBudget.Services;
using Microsoft.AspNetCore.DataProtection;

var builder = WebApplication.CreateBuilder(args);
// The statements are US bank statements: amounts show as dollars whatever the machine's locale.
CultureInfo.DefaultThreadCurrentCulture = CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.GetCultureInfo("en-US");
// --BudgetRoot holds the profiles and App_Data; --BudgetUrl is the one address the server listens on.
var root = Path.GetFullPath(builder.Configuration["BudgetRoot"] ?? builder.Environment.ContentRootPath);
if (builder.Configuration["BudgetUrl"] is { Length: > 0 } url) builder.WebHost.UseUrls(url);

builder.Services.AddRazorComponents().AddInteractiveServerComponents();
builder.Services.AddHttpContextAccessor();
builder.Services.AddDataProtection().PersistKeysToFileSystem(new DirectoryInfo(Path.Combine(root, "App_Data", "keys")));
builder.Services.AddSingleton(new LocalProfiles(root, Path.Combine(root, "App_Data")));
builder.Services.AddScoped<ProfileSession>();
// The store is rebuilt in each scope from whatever profile the session holds at that moment, and
// the session's EnsureAccess is handed to the store.
builder.Services.AddScoped(sp =>
{
    var profiles = sp.GetRequiredService<LocalProfiles>();
    var session = sp.GetRequiredService<ProfileSession>();
    var profile = session.Profile;
    return new BudgetStore(profiles.ProfileRoot(profile), profiles.ProfileData(profile), session.EnsureAccess);
});
builder.Services.AddHttpClient<PlaidSandboxService>();
builder.Services.AddAuthentication("Cookies").AddCookie("Cookies", options =>
{
    options.LoginPath = "/login";
    // A cookie counts only while its local session lives; sign-out, a password change or a restart end it.
    options.Events.OnValidatePrincipal = context =>
    {
        if (!context.HttpContext.RequestServices.GetRequiredService<LocalProfiles>().Valid(context.Principal!)) context.RejectPrincipal();
        return Task.CompletedTask;
    };
});
builder.Services.AddAuthorization();
builder.Services.AddCascadingAuthenticationState();
builder.Services.AddRateLimiter(options =>
{
    options.RejectionStatusCode = StatusCodes.Status429TooManyRequests;
    // Each remote IP gets its own fixed window of 20 requests per minute. Connections with no
    // known address all share the one empty-string partition.
    options.AddPolicy("local-login", context => RateLimitPartition.GetFixedWindowLimiter(context.Connection.RemoteIpAddress?.ToString() ?? "",
        _ => new FixedWindowRateLimiterOptions { PermitLimit = 20, Window = TimeSpan.FromMinutes(1) }));
});

var app = builder.Build();
// Authentication must run before authorization so the principal exists when RequireAuthorization
// checks it.
app.UseAuthentication();
app.UseAuthorization();
app.UseRateLimiter();
app.UseAntiforgery();

app.MapStaticAssets();
app.MapLocalProfiles();
app.MapRecovery();
// The PDF is read only when a matching statement exists and is not flagged PdfDeleted; otherwise
// the result is 404.
app.MapGet("/statements/{id}", (string id, BudgetStore store) =>
    store.Read().Statements.Any(s => s.Id == id && !s.PdfDeleted) ? Results.File(File.ReadAllBytes(store.StatementPath(id)), "application/pdf") : Results.NotFound())
    .RequireAuthorization();
app.MapGet("/export", (BudgetStore store) =>
{
    // The grid's columns, one row per transaction.
    static string Field(string value) => "\"" + value.Replace("\"", "\"\"") + "\"";
    var csv = new StringBuilder("Date,Merchant,Category,Buyer,Type,Amount,Status,Source\r\n");
    // A fresh GridState gives the grid's default order.
    foreach (var t in TransactionOrder.Sort(store.Read().Transactions, new GridState()))
        csv.AppendJoin(',', t.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), Field(t.Merchant), Field(t.Category), Field(t.Buyer), t.Kind,
            (TransactionFlow.Incoming(t) == false ? -t.Amount : t.Amount).ToString(CultureInfo.InvariantCulture),
            t.ManuallyEdited ? "Edited" : t.Reviewed ? "Reviewed" : "Review", Field(t.Account)).Append("\r\n");
    return Results.File(Encoding.UTF8.GetBytes(csv.ToString()), "text/csv", $"transactions-{DateTime.Now:yyyy-MM-dd}.csv");
}).RequireAuthorization();
app.MapGet("/backup", (BudgetStore store) => Results.File(store.Backup(), "application/zip", $"budget-backup-{DateTime.Now:yyyyMMdd-HHmmss}.zip"))
    .RequireAuthorization();
app.MapRazorComponents<App>().AddInteractiveServerRenderMode();

app.Run();

public partial class Program;
