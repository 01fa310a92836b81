/*
 * Exercises the Settings tab of Home as the signed-in Personal profile, with bUnit rendering
 * against the same data root the server test app uses. The one long test seeds a statement import,
 * a category, a merchant rule and a deleted row. It then walks each settings section and checks
 * the store after each change, finishing by restoring a backup downloaded from the live server.
 * The smaller tests call GroupOperations, DeletionOperations and BudgetStore.Restore directly on a
 * private root that Dispose removes.
 */
using System.IO.Compression;
using Bunit;
using HouseholdBudget.Domain;
using HouseholdBudget.Services;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using static HouseholdBudget.Tests.OutcomeTests;
using static HouseholdBudget.Tests.StatementTests;

namespace HouseholdBudget.Tests;

/// <summary>Settings in Home for the signed-in Personal profile, the /backup download, and the rules behind them.</summary>
public class SettingsTests : BunitContext
{
    /// <summary>
    /// Private data root for the store-only tests; deleted in Dispose.
    /// </summary>
    readonly string root = Path.Combine(Path.GetTempPath(), "hb-settings-" + Guid.NewGuid().ToString("N"));

    [Fact]
    public async Task SettingsTab()
    {
        using var app = new ServerApp();
        var client = app.CreateClient();
        await ServerApp.Setup(client);
        // Opens the profiles the server created during Setup, so the session below signs in as
        // that same Personal profile.
        var profiles = new LocalProfiles(app.Root, Path.Combine(app.Root, "App_Data"));
        var session = new ProfileSession(profiles, new HttpContextAccessor());
        // Authenticate must succeed here; its result is signed in and bound to the session Home
        // reads.
        session.Bind(profiles.SignIn(profiles.Authenticate("personal", ServerApp.Password)!));
        Services.AddSingleton(session);
        // The Personal profile keeps its data at the app root, so this store and the server's
        // /backup see the same budget.
        var store = new BudgetStore(app.Root);
        store.Import(store.AddStatement(StatementPdfs.Usaa(), "usaa.pdf").Id);
        Manual(store, "Corner cafe", 12, new(2026, 9, 3));
        // Seeds what the later sections act on: a Dining budget in group Fun, one merchant rule,
        // and a deleted Corner cafe row to restore.
        store.Update(s =>
        {
            s.Categories.Add(new Category { Name = "Dining", Group = "Fun" });
            s.MerchantRules.Add(new MerchantRule { Key = "BOOK NOOK", Name = "Books", OriginalName = "BOOK NOOK", Category = "Uncategorized" });
            DeletionOperations.Delete(s, [s.Transactions.Single(t => t.Merchant == "Corner cafe").Id]);
        });
        var home = RenderHome(this, store);
        // Clicks the settings navigation button whose text equals the name exactly.
        var section = (string name) => home.FindAll(".settings-nav button").Single(b => b.TextContent == name).Click();
        // Finds the first people row whose bold label starts with the text, then clicks its first
        // button whose label starts with the given word.
        var row = (string text, string button) => home.FindAll(".people-row").First(r => r.QuerySelector("strong")!.TextContent.StartsWith(text)).QuerySelectorAll("button").First(b => b.TextContent.StartsWith(button)).Click();
        var status = () => home.Find(".settings-content [role=status], .settings-content [role=alert]").TextContent;

        // The tutorial opens each tab in turn.
        Press(home, "07Settings");
        Press(home, "Start walkthrough");
        // Tab labels carry a number prefix, hence EndsWith. Next is pressed after steps 0 through
        // 5 only, because the seventh step ends with Finish.
        foreach (var (tab, step) in new[] { "Statements", "Transactions", "Budgets", "Outcome", "Income", "Accounts", "Settings" }.Select((t, i) => (t, i)))
        {
            Assert.EndsWith(tab, home.Find("nav.tabs button.active").TextContent.Trim());
            if (step < 6) home.Find("[aria-label='Next tutorial step']").Click();
        }
        Press(home, "Finish");
        Assert.Empty(home.FindAll(".tutorial-coach"));

        section("Appearance");
        // Sage is the theme chosen when none has been set.
        Assert.Equal("Sage", home.Find(".theme-choice[aria-pressed=true] strong").TextContent);
        Press(home, "Ocean");
        home.Find(".appearance-mode input").Change(true);
        Assert.True(home.Find(".app-shell").GetAttribute("data-theme") == "ocean" && home.Find(".app-shell").GetAttribute("data-mode") == "dark");

        section("People & accounts");
        home.Find(".people-add input").Change("Sam");
        Press(home, "Add member");
        row("Sam", "Rename");
        home.Find(".people-add input").Change("Samantha");
        Press(home, "Save name");
        row("Samantha", "Archive");
        home.Find(".people-account select").Change("Alex");
        var state = store.Read();
        // Archiving keeps the member in the list with Archived set. The account picker maps the
        // single account entry to Alex.
        Assert.True(state.Members.Single(m => m.Name == "Samantha").Archived && state.AccountBuyers.Values.Single() == "Alex");

        section("Budget groups");
        home.Find(".people-add input").Change("Kids");
        // A change from another window fails the first try only.
        store.Update(_ => { });
        Press(home, "Add group");
        Assert.Equal("The budget changed in another window. Refresh and try again.", home.Find(".people-settings [role=alert]").TextContent);
        Press(home, "Add group");
        row("Kids", "Rename");
        home.Find(".people-add input").Change("Children");
        Press(home, "Save name");
        row("Fun", "Remove");
        home.Find(".notice select").Change("Children");
        Press(home, "Move & remove");
        state = store.Read();
        // Dining moved with its group into Children, Fun is gone, and Kids no longer appears after
        // the rename.
        Assert.True(state.Categories.Single(c => c.Name == "Dining").Group == "Children" && !GroupOperations.Names(state).Contains("Fun") && !state.Groups.Contains("Kids"));

        section("Budget templates");
        foreach (var type in new[] { "personal", "business" })
        {
            home.Find(".settings-content select").Change(type);
            var boxes = () => home.FindAll(".settings-content input[type=checkbox]:not([disabled])");
            // The checkbox list is queried again on every pass because each Change re-renders the
            // section.
            for (var i = 0; i < boxes().Count; i++) boxes()[i].Change(true);
            Press(home, "Add ");
            // No enabled boxes remain once every template budget has been added.
            Assert.Empty(boxes());
        }
        // 3 + 1 + 8 + 7 = 19 categories are expected after both templates.
        Assert.Equal(3 + 1 + 8 + 7, store.Read().Categories.Count);

        section("Saved rules");
        Press(home, "Edit");
        home.Find(".rule-edit input").Input("Book shop");
        Press(home, "Save rule");
        Assert.Equal("Book shop", store.Read().MerchantRules.Single().Name);
        Press(home, "Remove");
        Assert.Empty(store.Read().MerchantRules);

        section("Deleted transactions");
        Press(home, "Restore");
        Assert.Contains(store.Read().Transactions, t => t.Merchant == "Corner cafe");
        home.Find(".retention-form input").Change("0");
        home.Find(".retention-form button").Click();
        // Zero is outside the accepted range of 1 to 3650 days, and the value is not saved.
        Assert.Equal("Deleted transaction retention must be between 1 and 3650 days.", status());
        home.Find(".retention-form input").Change("30");
        home.Find(".retention-form button").Click();
        Assert.Equal(30, store.Read().CustomRetentionDays);

        // Download /backup, change something, then restore the download with Replace ticked.
        var backup = await client.GetByteArrayAsync("/backup");
        store.Update(s => s.Categories.RemoveAll(c => c.Name == "Payroll"));
        section("Backup & restore");
        home.Find("details.restore input[type=checkbox]").Change(true);
        home.FindComponent<InputFile>().UploadFiles(InputFileContent.CreateFromBinary(backup, "backup.zip"));
        // The upload completes asynchronously, so the status is polled until the restore message
        // appears.
        home.WaitForAssertion(() => Assert.Equal("Backup restored. A recovery copy was saved first.", status()));
        Assert.Contains(store.Read().Categories, c => c.Name == "Payroll");
    }

    [Fact]
    public void RemovingAGroupMovesItsBudgetsIntoTheDestination()
    {
        var state = new BudgetState { Categories = [new() { Name = "Dining", Group = "Fun", Color = "#2563EB" }, new() { Name = "Hobbies", Group = "Crafts" }] };
        // Removing a group into itself is refused, and so is a move to Nowhere, while Spending is
        // accepted below.
        Assert.Throws<InvalidOperationException>(() => GroupOperations.Remove(state, "Fun", "Fun"));
        Assert.Throws<InvalidOperationException>(() => GroupOperations.Remove(state, "Fun", "Nowhere"));
        GroupOperations.Remove(state, "Fun", "Spending");
        // A group known only from its budgets goes the same way.
        GroupOperations.Remove(state, "Crafts", "Spending");
        // Moving keeps each budget's other fields, such as its name and color.
        Assert.True(state.Categories.All(c => c.Group == "Spending") && state.Categories[0] is { Name: "Dining", Color: "#2563EB" });
        Assert.DoesNotContain(GroupOperations.Names(state), g => g is "Fun" or "Crafts");
    }

    [Fact]
    public void RestoringARefundWhosePurchaseIsGoneDropsTheLink()
    {
        var store = new BudgetStore(root);
        Manual(store, "Shoes", 80, new(2026, 9, 3));
        var purchase = store.Read().Transactions.Single();
        store.Update(s => BudgetOperations.SaveEdit(s, new Transaction { Merchant = "Shoes return", Amount = 30, Date = new(2026, 9, 9), Kind = TransactionKind.Refund, RefundFor = purchase.Id, Account = "Manual" }, true, [], false));
        var refund = store.Read().Transactions.Single(t => t.Kind == TransactionKind.Refund);
        store.Update(s => DeletionOperations.Delete(s, [purchase.Id, refund.Id]));
        store.Update(s => DeletionOperations.Restore(s, refund.Id));
        var restored = store.Read().Transactions.Single();
        // Restoring the refund alone clears its link to the deleted purchase and marks it
        // unreviewed, while it stays a refund.
        Assert.True(restored is { RefundFor: "", Reviewed: false, Kind: TransactionKind.Refund });
        store.Update(s => DeletionOperations.Restore(s, purchase.Id));
        // Spent for September equals the full 80 of the purchase; the unlinked refund no longer
        // reduces it.
        Assert.Equal(80, BudgetMath.Spent(store.Read(), "2026-09"));
    }

    [Fact]
    public void RestoreRefusesABackupWithADamagedPdf()
    {
        var store = new BudgetStore(root);
        var bytes = StatementPdfs.Usaa();
        var statement = store.AddStatement(bytes, "usaa.pdf");
        var backup = new MemoryStream();
        backup.Write(store.Backup());
        // leaveOpen keeps the backup stream usable after the archive is rewritten.
        using (var zip = new ZipArchive(backup, ZipArchiveMode.Update, true))
        {
            using var pdf = zip.GetEntry($"statements/{statement.Id}.pdf")!.Open();
            pdf.Position = 20;
            var b = pdf.ReadByte();
            pdf.Position = 20;
            // XOR with 0xFF flips every bit of the byte, so the PDF entry is certain to differ.
            pdf.WriteByte((byte)(b ^ 0xFF));
        }
        store.Update(s => s.Members.Add(new BudgetMember { Name = "Sam" }));
        // The restore is refused as a whole: the member added after the backup is kept, and the
        // stored PDF keeps its original bytes.
        var refused = Assert.Throws<InvalidOperationException>(() => store.Restore(backup.ToArray()));
        Assert.Equal("A statement in this backup is damaged.", refused.Message);
        Assert.Contains(store.Read().Members, m => m.Name == "Sam");
        Assert.Equal(bytes, File.ReadAllBytes(store.StatementPath(statement.Id)));
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        // A failed cleanup is ignored so it cannot fail a test that passed.
        try { Directory.Delete(root, true); } catch (IOException) { }
    }
}
