/*
 * Runs the Accounts tab of a rendered Home against a store in its own temp folder. It imports a
 * sample statement and checks one card per balance. It then makes both members owners of the
 * account whose balance is 25, filters by one member and saves a balance goal, checking each step
 * in the markup and in the state the store reads back.
 */
using Bunit;
using HouseholdBudget.Services;
using static HouseholdBudget.Tests.StatementTests;

namespace HouseholdBudget.Tests;

/// <summary>The Accounts tab of Home on an imported statement.</summary>
public class AccountTests : BunitContext
{
    readonly string root = Path.Combine(Path.GetTempPath(), "hb-accounts-" + Guid.NewGuid().ToString("N"));

    [Fact]
    public void AccountsTab()
    {
        var store = new BudgetStore(root);
        store.Update(s => PeopleOperations.SaveMember(s, "", "Sam"));
        store.Import(store.AddStatement(StatementPdfs.Macu(), "macu.pdf").Id);
        var home = RenderHome(this, store);
        Press(home, "06Accounts");
        var balances = store.Read().Statements.Single().Balances;
        // Single throws unless exactly one imported balance is 25, so this also fixes which card
        // the rest of the test works on.
        var savings = balances.Single(b => b.Current == 25);
        Assert.Equal(balances.Select(b => b.AccountName).Order(), home.FindAll(".account-card h3").Select(h => h.TextContent).Order());
        // A function, not a value, so each use finds the card again in the latest render after a
        // change.
        var card = () => home.FindAll(".account-card").Single(c => c.QuerySelector("h3")!.TextContent == savings.AccountName);
        Assert.Contains("25.00 USD", card().QuerySelector(".pie-totals")!.TextContent);

        // Owners: both members own the savings account; the filter shows it for either.
        foreach (var member in new[] { "Alex", "Sam" })
            card().QuerySelectorAll("fieldset label").Single(l => l.TextContent == member).QuerySelector("input")!.Change(true);
        Assert.Equal(["Alex", "Sam"], store.Read().Accounts.Single(a => a.Key == savings.AccountKey).Owners);
        home.Find(".account-overview select").Change("Sam");
        Assert.Equal(savings.AccountName, home.Find(".account-card h3").TextContent);

        // A balance goal: 1,225 in a year, from 25 today.
        var today = DateOnly.FromDateTime(DateTime.Today);
        var goal = card().QuerySelectorAll(".account-goal input");
        // Only the amount is entered; the saved date checked below shows the goal date defaults to
        // a year from today.
        goal[0].Change("1225");
        Press(home, "Save goal");
        // From 25 to 1,225 the account must gain 1,200. The expected text comes from
        // AccountGoalMath.Monthly itself, so this checks that the card shows that figure with two
        // decimals.
        Assert.Contains(AccountGoalMath.Monthly(1225, 25, today, today.AddYears(1)).ToString("N2") + " USD per month", card().TextContent);
        Assert.True(store.Read().Accounts.Single(a => a.Key == savings.AccountKey) is { GoalAmount: 1225 } saved && saved.GoalDate == today.AddYears(1));
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        try { Directory.Delete(root, true); } catch (IOException) { }
    }
}
