/*
 * Runs the Income tab on three September deposits added by hand. One is classified as non-income
 * without a rule, and the two matching payroll deposits become income with a saved rule. Income is
 * then added by hand, and the checks cover the pending count and rows, the store's transactions
 * and rules, and the approved and non-income lists.
 */
using Bunit;
using HouseholdBudget.Domain;
using HouseholdBudget.Services;
using static HouseholdBudget.Tests.OutcomeTests;
using static HouseholdBudget.Tests.StatementTests;

namespace HouseholdBudget.Tests;

/// <summary>The Income tab of Home on deposits awaiting approval.</summary>
public class IncomeTests : BunitContext
{
    readonly string root = Path.Combine(Path.GetTempPath(), "hb-income-" + Guid.NewGuid().ToString("N"));

    [Fact]
    public void IncomeTab()
    {
        var store = new BudgetStore(root);
        Manual(store, "ACME PAYROLL", 2500, new(2026, 9, 1), TransactionKind.Deposit);
        Manual(store, "ACME PAYROLL", 2500, new(2026, 9, 15), TransactionKind.Deposit);
        Manual(store, "Gift from Mom", 200, new(2026, 9, 7), TransactionKind.Deposit);
        var home = RenderHome(this, store);
        // The deposits are dated September 2026, so the month picker must be moved there for them
        // to be listed.
        home.Find("input[aria-label='Budget month']").Change("2026-09");
        Press(home, "05Income");
        // The tab badge counts the three deposits awaiting approval.
        Assert.Equal("3", home.Find("nav.tabs .count").TextContent);
        Assert.Equal(3, home.FindAll(".income-row").Count);
        // These are functions, so each call searches the current render after earlier clicks
        // replace the rows.
        var row = (string merchant) => home.FindAll(".income-row").First(r => r.TextContent.Contains(merchant)).QuerySelectorAll("button");
        var editor = (string label) => home.FindAll(".transaction-modal label").First(l => l.TextContent.Trim().StartsWith(label)).QuerySelector("input, select")!;

        // Classify one deposit as non-income, without a rule.
        row("Gift from Mom")[0].Click();
        editor("Transaction type").Change("NonIncomeDeposit");
        // Unticking the remember box is why the store ends up with only the payroll rule.
        editor("Remember this deposit").Change(false);
        Press(home, "Save 1");
        // Classify & apply to matches: both payroll deposits become income and a rule is saved.
        row("ACME PAYROLL")[1].Click();
        Press(home, "Select all previously edited");
        Press(home, "Save 2");
        var state = store.Read();
        Assert.Equal(2, state.Transactions.Count(t => t.Merchant == "ACME PAYROLL" && t.Kind == TransactionKind.Income));
        Assert.True(state.IncomeRules.Single() is { Key: "ACME PAYROLL", Kind: TransactionKind.Income });
        // Once every deposit is classified, none is left awaiting approval.
        Assert.Empty(home.FindAll(".income-row"));

        // Add income by hand; the approved and non-income lists.
        Press(home, "＋ Add income manually");
        home.Find(".transaction-modal input[maxlength='200']").Input("Side gig");
        editor("Amount").Change("300");
        Press(home, "Save 1");
        var lists = home.FindAll(".transaction-grid");
        Assert.Equal(4, lists[0].QuerySelectorAll("tbody tr").Length);
        Assert.Contains("Side gig", lists[0].TextContent);
        Assert.Equal("Gift from Mom", lists[1].QuerySelector("tbody strong")!.TextContent);
        Assert.Contains("$5,500.00", home.Find(".stat-strip").TextContent);
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        try { Directory.Delete(root, true); } catch (IOException) { }
    }
}
