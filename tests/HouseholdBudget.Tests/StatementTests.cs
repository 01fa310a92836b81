using System.Net;
using Bunit;
using HouseholdBudget.Components.Pages;
using HouseholdBudget.Domain;
using HouseholdBudget.Services;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace HouseholdBudget.Tests;

/// <summary>The Statements tab of Home on generated statement PDFs, the stored PDF address, and the import rules.</summary>
public class StatementTests : BunitContext
{
    readonly string root = Path.Combine(Path.GetTempPath(), "hb-statements-" + Guid.NewGuid().ToString("N"));

    /// <summary>Home as the server gives it to a signed-in profile: its store, JS and the (disabled) bank service.</summary>
    internal static IRenderedComponent<Home> RenderHome(BunitContext context, BudgetStore store)
    {
        context.JSInterop.Mode = JSRuntimeMode.Loose;
        context.Services.AddSingleton(store);
        context.Services.AddSingleton(new PlaidSandboxService(new ConfigurationBuilder().Build(), store, new EphemeralDataProtectionProvider(), new HttpClient()));
        return context.Render<Home>();
    }

    internal static void Press(IRenderedComponent<Home> home, string label)
    {
        home.FindAll("button").First(b => b.TextContent.Trim().StartsWith(label, StringComparison.Ordinal)).Click();
        Settle(home);
    }

    /// <summary>Waits until the renderer has run everything queued so far: a click made while an upload's
    /// handler still holds the renderer is only queued.</summary>
    internal static void Settle(IRenderedComponent<Home> home) => home.InvokeAsync(() => { }).GetAwaiter().GetResult();

    internal static string Notice(IRenderedComponent<Home> home) => home.Find("[role=status].notice").TextContent;

    [Fact]
    public void StatementsTab()
    {
        Directory.CreateDirectory(Path.Combine(root, "Statements"));
        File.WriteAllBytes(Path.Combine(root, "Statements", "supplied.pdf"), StatementPdfs.Macu());
        var store = new BudgetStore(root);
        var home = RenderHome(this, store);
        void Upload(params (byte[] Bytes, string Name)[] files) =>
            home.FindComponent<InputFile>().UploadFiles([.. files.Select(f => InputFileContent.CreateFromBinary(f.Bytes, f.Name))]);

        // Several at once: the statement is drafted, the letter refused with the parser's message.
        var usaa = StatementPdfs.Usaa(false);
        Upload((usaa, "usaa.pdf"), (StatementPdfs.Letter(), "letter.pdf"));
        home.WaitForAssertion(() => Assert.Contains("1 upload(s) processed", Notice(home)));
        Settle(home);
        Assert.Contains("letter.pdf: This PDF is not a supported MACU, USAA, or American Express statement", Notice(home));
        Assert.Contains("Card purchases: statement movement", home.Find(".review-panel details").TextContent);

        // The unreconciled statement imports only after the tick; the excluded row stays out.
        var import = () => home.Find(".review-panel .import-footer button");
        Assert.True(import().HasAttribute("disabled"));
        home.Find(".review-panel input[aria-label='Import CORNER MARKET']").Change(false);
        home.Find(".review-panel .check-label input").Change(true);
        Assert.False(import().HasAttribute("disabled"));
        import().Click();
        Assert.Contains("Imported 4 transactions", Notice(home));

        // The same bytes under another name raise the conflict choice; Cancel keeps the library as it was.
        Upload((usaa, "renamed.pdf"));
        home.WaitForAssertion(() => Assert.Contains("Existing: usaa.pdf", home.Find("[aria-label='Replace existing PDF']").TextContent));
        Settle(home);
        Press(home, "Cancel upload");
        Assert.Empty(home.FindAll("[aria-label='Replace existing PDF']"));
        Assert.Single(store.Read().Statements);

        // The library lists the newest period first by its date, not its text.
        store.Update(s => s.Statements[0].Period = "January 2027");
        Press(home, "Load supplied statements");
        home.WaitForAssertion(() => Assert.Equal("supplied.pdf", home.Find(".review-panel h2").TextContent));
        Settle(home);
        Assert.Equal("usaa.pdf", home.Find("article.statement-card h3").TextContent);

        // Remove import: the rows go to Deleted and the draft comes back from the kept PDF.
        Press(home, "Remove import");
        Press(home, "Remove transactions, keep PDF");
        var state = store.Read();
        var removed = state.Statements.Single(s => s.FileName == "usaa.pdf");
        Assert.True(!removed.Imported && removed.Draft.Count == 5 && state.Transactions.Count == 0 && state.Deleted.Count == 4);

        // Remove PDF deletes the stored file for good.
        home.FindAll("article.statement-card").Single(a => a.TextContent.Contains("supplied.pdf")).QuerySelectorAll("button")
            .First(b => b.TextContent == "Remove PDF").Click();
        Press(home, "Permanently delete PDF");
        var supplied = store.Read().Statements.Single(s => s.FileName == "supplied.pdf");
        Assert.True(supplied.PdfDeleted && !File.Exists(store.StatementPath(supplied.Id)));
        Assert.Equal(1, home.FindAll("article.statement-card").Count);

        // The import moved the budget period to the month of the statement's first row.
        Press(home, "03Budgets");
        Assert.Equal("Aug 1, 2026 – Aug 31, 2026", home.Find(".period-navigation span").TextContent);
    }

    [Fact]
    public async Task StoredPdfIsServedAtItsAddress()
    {
        using var app = new ServerApp();
        var client = app.CreateClient();
        await ServerApp.Setup(client);
        var bytes = StatementPdfs.Amex();
        // The Personal profile keeps the data already under the root.
        var statement = new BudgetStore(app.Root).AddStatement(bytes, "amex.pdf");
        var response = await client.GetAsync("/statements/" + statement.Id);
        Assert.Equal("application/pdf", response.Content.Headers.ContentType?.MediaType);
        Assert.Equal(bytes, await response.Content.ReadAsByteArrayAsync());
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/statements/" + Guid.NewGuid().ToString("N"))).StatusCode);
        var stranger = app.CreateClient(new() { AllowAutoRedirect = false });
        Assert.StartsWith("/login", (await stranger.GetAsync("/statements/" + statement.Id)).Headers.Location?.AbsolutePath);
    }

    [Fact]
    public void ReimportSkipsRowsAlreadyImportedOrDeleted()
    {
        var store = new BudgetStore(root);
        var first = store.AddStatement(StatementPdfs.Usaa(), "usaa.pdf");
        Assert.Equal(5, store.Import(first.Id));
        // Other bytes with the same rows: every row is a duplicate and none is added again.
        var again = store.AddStatement(StatementPdfs.Usaa(false), "usaa-corrected.pdf");
        Assert.All(again.Draft, t => Assert.True(t.Duplicate));
        Assert.Equal(0, store.Import(again.Id, acceptWarnings: true));
        // A row deleted by hand stays out through Remove import and the next import.
        store.Update(s => DeletionOperations.Delete(s, [s.Transactions[0].Id]));
        store.RemoveImport(first.Id, store.Read().Revision);
        Assert.Equal(4, store.Import(first.Id));
        // Once its PDF is deleted for good, the import can still be removed.
        store.DeleteStatementPdf(first.Id, store.Read().Revision);
        Assert.Equal(4, store.RemoveImport(first.Id, store.Read().Revision));
    }

    [Fact]
    public void StatementRowMatchingABankRowIsHeld()
    {
        var store = new BudgetStore(root);
        store.Update(s => s.Transactions.Add(new Transaction { Date = new(2026, 9, 2), Amount = 30.50m, Merchant = "Book Nook", SourceKey = PlaidSandboxService.SourceKey("item", "row"), MoneyIn = false }));
        var statement = store.AddStatement(StatementPdfs.Usaa(), "usaa.pdf");
        var held = statement.Draft.Single(t => t.ExcludeFromImport);
        Assert.True(held.Original == "BOOK NOOK" && !held.Duplicate && !held.Reviewed);
        Assert.Contains(statement.Warnings, w => w.Contains("1 row(s) match bank-synced transactions"));
        // Held rows stay out of the import until included.
        Assert.Equal(4, store.Import(statement.Id));
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        try { Directory.Delete(root, true); } catch (IOException) { }
    }
}
