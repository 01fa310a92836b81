/*
 * Drives the Transactions tab of the Home page through bUnit against a BudgetStore in a temporary
 * folder, and also checks the CSV export endpoint, refund linking, bulk-edit undo and category
 * merging. TransactionsTab is one long scenario: each step's expected counts depend on what the
 * earlier steps left in the store. The later tests call BudgetOperations directly on an in-memory
 * BudgetState. Dispose removes the temporary folder.
 */
using Bunit;
using HouseholdBudget.Components.Pages;
using HouseholdBudget.Domain;
using HouseholdBudget.Services;
using static HouseholdBudget.Tests.StatementTests;

namespace HouseholdBudget.Tests;

/// <summary>The Transactions tab of Home on an imported generated statement, the CSV address, and the edit rules.</summary>
public class TransactionTests : BunitContext
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own folder.
    /// </summary>
    readonly string root = Path.Combine(Path.GetTempPath(), "hb-transactions-" + Guid.NewGuid().ToString("N"));

    [Fact]
    public void TransactionsTab()
    {
        var store = new BudgetStore(root);
        // Groceries has to exist before rendering so the edit modal and the bulk category list can
        // offer it.
        store.Update(s => s.Categories.Add(new Category { Name = "Groceries" }));
        // 34 rows in September 2026: 32 purchases (7 at Corner Market, 8 at Book Nook) and 2 deposits.
        store.Import(store.AddStatement(StatementPdfs.Macu(30), "macu.pdf").Id);
        // RenderHome and Press come from StatementTests through the using static directive.
        var home = RenderHome(this, store);
        Press(home, "02Transactions");
        // September 2026 is the month the generated statement's 34 rows fall in.
        home.Find("input[aria-label='Budget month']").Change("2026-09");
        // These lambdas query again on every call, so each assertion reads the markup after the
        // latest render.
        var matching = () => home.Find(".active-filters span").TextContent;
        var rows = () => home.FindAll("#transactions-panel tbody tr");
        Assert.Equal("34 matching transactions", matching());

        // Page, sort, search, a filter chip, the range warning and Clear filters.
        Press(home, "Next ›");
        // Two pages for 34 rows means a page holds at least 17 and fewer than 34 rows.
        Assert.Equal("Page 2 of 2", home.Find(".pager span").TextContent);
        Press(home, "Amount");
        // The currency symbol is swapped because the rendered text can carry the generic ¤ sign
        // instead of $.
        Assert.Contains("+$50.00", rows()[0].TextContent.Replace("¤", "$"));
        home.Find("input[aria-label='Search transactions']").Input("book nook");
        // The search ignores case: "book nook" matches all 8 Book Nook purchases.
        Assert.Equal("8 matching transactions", matching());
        home.Find("select[aria-label='Filter buyer']").Change("Alex");
        Press(home, "Alex ×");
        Assert.Equal("8 matching transactions", matching());
        var amounts = home.FindAll(".filter-grid input[type=number]");
        // The second input is looked up again because changing the first one re-rendered the grid.
        // A minimum of 5 above a maximum of 1 is an inverted range.
        amounts[0].Change("5"); home.FindAll(".filter-grid input[type=number]")[1].Change("1");
        Assert.Contains("The range starts above its ending value", home.Find("#transactions-panel .notice.error").TextContent);
        Press(home, "Clear filters");
        Assert.Empty(home.FindAll("#transactions-panel .notice.error"));
        Assert.Equal("34 matching transactions", matching());

        // A manual transaction needs a merchant; its kind follows the chosen direction.
        Press(home, "＋ Add transaction");
        // The button label counts the rows the save will write. Nothing is saved while the
        // merchant is empty.
        Press(home, "Save 1");
        Assert.Equal("Enter a merchant or income source.", home.Find(".transaction-modal [role=alert]").TextContent);
        home.Find(".transaction-modal input[maxlength='200']").Input("Farmers market");
        home.Find(".transaction-modal select[aria-label='Money direction']").Change("in");
        Press(home, "Save 1");
        // Choosing the "in" direction makes the row Income with MoneyIn set.
        Assert.Contains(store.Read().Transactions, t => t.Merchant == "Farmers market" && t.Kind == TransactionKind.Income && t.MoneyIn == true);

        // Edit one Corner Market purchase, remember it and apply it to the other six; then undo.
        home.Find("input[aria-label='Search transactions']").Input("Corner Market");
        rows()[0].QuerySelector("button")!.Click();
        home.FindAll(".transaction-modal label").First(l => l.TextContent.StartsWith("Budget category")).QuerySelector("select")!.Change("Groceries");
        home.FindAll(".transaction-modal label").First(l => l.TextContent.Contains("Remember this merchant")).QuerySelector("input")!.Change(true);
        // The edited row plus the six other unedited Corner Market rows gives the 7 in the next
        // button label.
        Press(home, "Select all unedited");
        Press(home, "Save 7");
        // Remembering the merchant adds exactly one merchant rule.
        Assert.True(store.Read().Transactions.Count(t => t.Category == "Groceries") == 7 && store.Read().MerchantRules.Count == 1);
        Press(home, "Undo latest bulk edit");
        // Undo reverts both the seven categories and the rule.
        Assert.True(store.Read().Transactions.All(t => t.Category != "Groceries") && store.Read().MerchantRules.Count == 0);

        // A subscription moves to a Subscriptions budget.
        home.Find("input[aria-label='Search transactions']").Input("Cafe Lumen");
        rows()[0].QuerySelector("button")!.Click();
        home.FindAll(".transaction-modal label").First(l => l.TextContent.Trim() == "Subscription").QuerySelector("input")!.Change(true);
        Press(home, "Save 1");
        // Ticking Subscription alone is enough to move the row into the Subscriptions category.
        Assert.Contains(store.Read().Transactions, t => t.Subscription && t.Category == "Subscriptions");

        // Selection: all filtered Book Nook purchases get a category, then the Fuel Stop ones go to Deleted.
        home.Find("input[aria-label='Search transactions']").Input("Book Nook");
        Press(home, "Select transactions");
        Press(home, "Select all filtered");
        home.Find("#bulk-category").Change("Groceries");
        Press(home, "Review category change");
        Press(home, "Apply category");
        // Exactly 8 rows are Groceries because the earlier Corner Market edit was undone.
        Assert.Equal(8, store.Read().Transactions.Count(t => t.Category == "Groceries"));
        home.Find("input[aria-label='Search transactions']").Input("Fuel Stop");
        Press(home, "Select transactions");
        Press(home, "Select all filtered");
        Press(home, "Delete selected");
        Press(home, "Move to Deleted");
        // Deleted holds the 8 Fuel Stop purchases.
        Assert.Equal(8, store.Read().Deleted.Count);

        Press(home, "Needs categorization");
        // The count is 32 purchases minus 8 Book Nook, 8 deleted and 1 subscription, which is 15.
        // The Farmers market row is income, so it is not counted.
        Assert.Equal("15 matching transactions", matching());
        Assert.Equal(15, store.Read().Transactions.Count(t => t.Kind == TransactionKind.Expense && t.Category == "Uncategorized"));

        // The purchases total leaves out a budget that is unticked.
        home.Find(".purchase-total-button").Click();
        home.FindAll("[aria-label='Budgets included in purchases'] label").First(l => l.TextContent.StartsWith("Groceries")).QuerySelector("input")!.Change(false);
        Press(home, "Save selection");
        // The unticked budget is saved to the store as false, not removed.
        Assert.False(store.Read().PurchaseTotalBudgets["Groceries"]);
        // $85.00 is the purchases total once the 8 Groceries rows are left out.
        Assert.Equal("$85.00", home.Find(".purchase-total-button strong").TextContent);

        Press(home, "Review summary duplicates");
        // None of this statement's rows count as confirmed summary copies.
        Assert.Contains("No confirmed unedited summary copies found.", home.Find("[aria-label='Review statement summary copies']").TextContent);
    }

    [Fact]
    public async Task ExportDownloadsTheTransactionsAsCsv()
    {
        using var app = new ServerApp();
        var client = app.CreateClient();
        await ServerApp.Setup(client);
        // This store opens the same root as the server, so the imported rows show up in /export.
        var store = new BudgetStore(app.Root);
        store.Import(store.AddStatement(StatementPdfs.Usaa(), "usaa.pdf").Id);
        var response = await client.GetAsync("/export");
        Assert.Equal("text/csv", response.Content.Headers.ContentType?.MediaType);
        // Rows end in CRLF, and empty entries are dropped, so a trailing line break adds nothing.
        var lines = (await response.Content.ReadAsStringAsync()).Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal("Date,Merchant,Category,Buyer,Type,Amount,Status,Source", lines[0]);
        // The header plus five rows.
        Assert.Equal(6, lines.Length);
        // Expenses are written as negative amounts. Text fields are quoted, and the type and
        // status are not.
        Assert.Contains("2026-08-25,\"CORNER MARKET\",\"Uncategorized\",\"Alex\",Expense,-40.00,Review,\"USAA Visa · 1234\"", lines);
        // A card payment comes out as a positive amount.
        Assert.Contains(lines, l => l.StartsWith("2026-08-28,\"PAYMENT THANK YOU\"") && l.Contains(",100.00,"));
    }

    [Fact]
    public void RefundLinksStayWithinThePurchase()
    {
        var store = new BudgetStore(root);
        store.Import(store.AddStatement(StatementPdfs.Usaa(), "usaa.pdf").Id);
        var state = store.Read();
        var purchase = state.Transactions.Single(t => t.Original == "BOOK NOOK");
        // The refund is copied so the change reaches the state only through SaveEdit.
        var refund = BudgetState.Copy(state.Transactions.Single(t => t.Kind == TransactionKind.Refund));
        refund.RefundFor = purchase.Id;
        store.Update(s => BudgetOperations.SaveEdit(s, refund, false, [], false));
        // August and September purchases together come to 90.50. The Book Nook purchase counts net
        // of its linked refund, 30.50 − 5 = 25.50.
        Assert.Equal(25.50m + 40 + 25, BudgetMath.Purchases(store.Read(), "2026-09") + BudgetMath.Purchases(store.Read(), "2026-08"));
        // 5 linked plus 26 by hand is more than the 30.50 paid.
        var manual = BudgetState.Copy(purchase);
        manual.ManualRefund = 26;
        var refused = Assert.Throws<InvalidOperationException>(() => store.Update(s => BudgetOperations.SaveEdit(s, manual, false, [], false)));
        Assert.StartsWith("Combined refunds exceed", refused.Message);
        // Deleting the purchase sends its refund back to review.
        store.Update(s => DeletionOperations.Delete(s, [purchase.Id]));
        var left = store.Read().Transactions.Single(t => t.Id == refund.Id);
        // Losing its purchase clears the refund's link and marks it unreviewed again.
        Assert.True(left.RefundFor == "" && !left.Reviewed);
    }

    [Fact]
    public void UndoIsRefusedAfterALaterEditOfAnAffectedRow()
    {
        var state = new BudgetState { Categories = [new() { Name = "Uncategorized" }, new() { Name = "Groceries" }] };
        // The rows differ in Original but share one MerchantKey, so a single merchant rule covers
        // all three.
        Transaction Row(int day) => new() { Date = new(2026, 9, day), Amount = 3, Original = $"Card Purchase Corner Market Terminal ID: {day}00", MerchantKey = "CARD PURCHASE CORNER MARKET", Merchant = "Corner Market" };
        state.Transactions.AddRange([Row(1), Row(2), Row(3)]);
        var edit = BudgetState.Copy(state.Transactions[0]);
        edit.Category = "Groceries";
        // Passing the other two ids, with the last argument true, makes this a bulk edit that also
        // records a rule.
        BudgetOperations.SaveEdit(state, edit, false, [state.Transactions[1].Id, state.Transactions[2].Id], true);
        var later = BudgetState.Copy(state.Transactions[2]);
        later.Notes = "newer note";
        BudgetOperations.SaveEdit(state, later, false, [], false);
        // The third row was edited again after the bulk edit, so UndoBulk refuses.
        Assert.Throws<InvalidOperationException>(() => BudgetOperations.UndoBulk(state));
        // The refused undo leaves the bulk categories, the rule and the later note all in place.
        Assert.True(state.Transactions.All(t => t.Category == "Groceries") && state.MerchantRules.Count == 1 && state.Transactions[2].Notes == "newer note");
    }

    [Fact]
    public void MergingACategoryMovesRowsRulesAndChosenBudgets()
    {
        var state = new BudgetState
        {
            Categories = [new() { Name = "Uncategorized" }, new() { Name = "Food", DefaultBudget = 100 }, new() { Name = "Gas", DefaultBudget = 50 }],
            Plans = [new() { Month = "2026-09", Targets = new() { ["Food"] = 120, ["Gas"] = 40 } }],
            Transactions = [new() { Date = new(2026, 9, 5), Amount = 20, Category = "Food", Merchant = "Shop" }],
            MerchantRules = [new() { Key = "SHOP", Name = "Shop", Category = "Food" }],
            LastBulkEdit = new()
        };
        // "gas" in lower case still resolves to the existing Gas category.
        BudgetOperations.ChangeCategory(state, "Food", "gas", merge: true, moveBudget: true);
        BudgetStore.Validate(state);
        // Merging adds the default budgets: 100 + 50 = 150.
        Assert.True(state.Categories.All(c => c.Name != "Food") && state.Categories.Single(c => c.Name == "Gas").DefaultBudget == 150);
        // The plan targets are added as well, 120 + 40 = 160, and the Food key is removed.
        Assert.True(state.Plans[0].Targets["Gas"] == 160 && !state.Plans[0].Targets.ContainsKey("Food"));
        // Merging marks moved rows as manually edited, retargets the rule and clears LastBulkEdit.
        Assert.True(state.Transactions[0] is { Category: "Gas", ManuallyEdited: true } && state.MerchantRules[0].Category == "Gas" && state.LastBulkEdit is null);
        // Uncategorized cannot be merged away.
        Assert.Throws<InvalidOperationException>(() => BudgetOperations.ChangeCategory(state, "Uncategorized", "Gas", merge: true));
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        // A test that never created the folder makes Delete throw DirectoryNotFoundException, an
        // IOException, which is ignored here.
        try { Directory.Delete(root, true); } catch (IOException) { }
    }
}
