/*
 * Tests the Budgets tab through a rendered Home, then the period and plan rules directly.
 * BudgetsTab drives one store through several steps: adding categories and setting plan values,
 * colour and reorder, the unsaved-edits confirm, rename and merge, the reset schedule and special
 * budgets. Each step asserts on notices, markup and what the store reads back, and each relies on
 * names and values the earlier steps left behind, so their order matters. The smaller tests call
 * BudgetPeriods, BudgetMath, BudgetStore.Validate and SelectionOperations.SuggestAllocations on
 * hand-built state with fixed dates.
 */
using System.Globalization;
using Bunit;
using HouseholdBudget.Components.Pages;
using HouseholdBudget.Domain;
using HouseholdBudget.Services;
using Microsoft.AspNetCore.Components.Web;
using static HouseholdBudget.Tests.StatementTests;

namespace HouseholdBudget.Tests;

/// <summary>The Budgets tab of Home, and the period and plan rules it rests on.</summary>
public class BudgetTests : BunitContext
{
    /// <summary>
    /// A GUID in the folder name gives each test instance its own store, since xUnit makes a new
    /// instance for each test.
    /// </summary>
    readonly string root = Path.Combine(Path.GetTempPath(), "hb-budgets-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Find throws when no element carries the label, so a renamed label fails the test here rather
    /// than at a later assert.
    /// </summary>
    internal static void Set(IRenderedComponent<Home> home, string label, string value) => home.Find($"[aria-label='{label}']").Change(value);

    [Fact]
    public void BudgetsTab()
    {
        var store = new BudgetStore(root);
        var home = RenderHome(this, store);
        // The confirm handler answers true until SetResult changes its answer further down.
        var leave = JSInterop.Setup<bool>("confirm", _ => true);
        Press(home, "03Budgets");
        // The lowercase "groceries" is refused as a duplicate of Groceries, which is the notice
        // asserted below.
        foreach (var name in new[] { "Groceries", "Rent", "Snacks", "groceries" })
        {
            home.Find("input[aria-label='New category name']").Input(name);
            Press(home, "Add category");
        }
        Assert.StartsWith("That category already exists.", Notice(home));

        // Expected income, a fixed amount, a share of income, goal, group and ignore; then Save budget.
        home.Find(".budget-settings input").Change("6000");
        Set(home, "Budget for Groceries", "400");
        Set(home, "Budget for Snacks", "50");
        // With 6,000 expected income, 25 percent gives Rent 1,500 per period, as the table and
        // BudgetMath.Target both show.
        Set(home, "Budget method for Rent", "percent");
        Set(home, "Income percentage for Rent", "25");
        Assert.Contains("$1,500.00 / period", home.Find(".budget-table").TextContent);
        Set(home, "Target direction for Groceries", "goal");
        Set(home, "Group for Rent", "Fixed");
        // The checkbox in the Snacks row is what sets IgnoreInOutcome on Snacks.
        home.FindAll(".budget-table tbody tr").Single(r => r.TextContent.Contains("Snacks")).QuerySelector("input[type=checkbox]")!.Change(true);
        Press(home, "Save budget");
        Assert.StartsWith("Budget saved for", Notice(home));
        // Plans are keyed by an invariant yyyy-MM month, so the plan saved here is this month's.
        var month = DateTime.Today.ToString("yyyy-MM", CultureInfo.InvariantCulture);
        var state = store.Read();
        var plan = state.Plans.Single(p => p.Month == month);
        Assert.True(plan.ExpectedIncome == 6000 && plan.Targets["Groceries"] == 400 && BudgetMath.Target(plan, state.Categories.Single(c => c.Name == "Rent")) == 1500);
        Assert.True(state.Categories.Single(c => c.Name == "Groceries").MinimumGoal && state.Categories.Single(c => c.Name == "Rent").Group == "Fixed" && state.Categories.Single(c => c.Name == "Snacks").IgnoreInOutcome);

        // Colour, then drag and keyboard reorder.
        home.Find("[aria-label='Use color #DC2626 for Groceries']").Click();
        // Snacks dropped on the first row moves to the top; ArrowUp then moves Rent one place up,
        // past Groceries, giving the order asserted below.
        home.Find("[aria-label='Reorder Snacks']").DragStart();
        home.FindAll(".budget-table tbody tr")[0].Drop();
        home.Find("[aria-label='Reorder Rent']").KeyDown(new KeyboardEventArgs { Key = "ArrowUp" });
        state = store.Read();
        Assert.Equal("#DC2626", state.Categories.Single(c => c.Name == "Groceries").Color);
        Assert.Equal(["Snacks", "Credit card payments", "Rent", "Groceries"], state.CategoryOrder.Take(4));

        // With unsaved edits, leaving asks first; a special budget added meanwhile keeps the edits.
        Set(home, "Budget for Groceries", "999");
        // With the confirm answering false, the tab change is refused and the Budgets view stays.
        leave.SetResult(false);
        Press(home, "04Outcome");
        Assert.Equal("A plan that’s ours.", home.Find("h1").TextContent);
        Press(home, "＋ New special budget");
        home.Find(".special-modal input[maxlength='60']").Input("Trip");
        home.Find(".special-modal input[type=number]").Change("300");
        home.FindAll(".special-modal label").First(l => l.TextContent.Contains("monthly overviews")).QuerySelector("input")!.Change(true);
        Press(home, "Suggest an even split");
        Press(home, "Save plan");
        // The special budget saved while an edit was pending leaves that edit in the form:
        // Groceries still shows 999, and Trip has its own budget row.
        Assert.True(home.Find("[aria-label='Budget for Groceries']").GetAttribute("value") == "999" && home.FindAll("[aria-label='Budget for Trip']").Count == 1);
        leave.SetResult(true);
        Press(home, "04Outcome");
        // Leaving with the confirm answering true drops the unsaved 999, so the store still holds
        // 400.
        Assert.Equal(400, store.Read().Plans.Single(p => p.Month == month).Targets["Groceries"]);
        Press(home, "03Budgets");

        // Manage: rename, then merge Snacks into it with its budget.
        home.Find("[aria-label='Manage category Groceries']").Click();
        home.Find(".modal input[maxlength='60']").Input("Food");
        Press(home, "Apply category change");
        home.Find("[aria-label='Manage category Snacks']").Click();
        home.Find(".modal select").Change("merge");
        home.FindAll(".modal select")[1].Change("Food");
        home.FindAll(".modal label").First(l => l.TextContent.Contains("Also move")).QuerySelector("input")!.Change(true);
        // Merging Snacks into Food with its budget adds the two targets: 400 + 50 = 450.
        Press(home, "Apply category change");
        Assert.Equal(450, store.Read().Plans.Single(p => p.Month == month).Targets["Food"]);

        // Reset schedule: a custom end before its start is refused; weekly periods step by seven days.
        Press(home, "Change reset schedule");
        home.Find(".shared-schedule-editor select").Change("custom");
        home.FindAll(".shared-schedule-editor input")[0].Change("2026-03-10");
        home.FindAll(".shared-schedule-editor input")[1].Change("2026-03-01");
        Press(home, "Save schedule");
        Assert.StartsWith("The period end must be on or after its start.", Notice(home));
        home.Find(".shared-schedule-editor select").Change("weekly");
        home.FindAll(".shared-schedule-editor input")[0].Change("2026-03-06");
        // Once the schedule is saved as weekly, the next-period button moves both ends of the
        // range by seven days.
        Press(home, "Save schedule");
        var week = BudgetPeriods.Range(store.Read().Schedule, DateOnly.FromDateTime(DateTime.Today));
        home.Find("[aria-label='Next budget period']").Click();
        Assert.Equal($"{week.Start.AddDays(7):MMM d, yyyy} – {week.End.AddDays(7):MMM d, yyyy}", home.Find(".period-navigation span").TextContent);
        // A share of income saved for a pay period goes with its category's rename.
        Press(home, "Save budget");
        home.Find("[aria-label='Manage category Rent']").Click();
        home.Find(".modal input[maxlength='60']").Input("Housing");
        Press(home, "Apply category change");
        // The 25 percent saved for a pay period follows the category from Rent to Housing.
        Assert.Equal("25", home.Find("[aria-label='Income percentage for Housing']").GetAttribute("value"));

        // Special budgets: edit (a rename keeps the purchases-total choice), reorder, archive.
        Press(home, "02Transactions");
        home.Find("[aria-label='Choose budgets included in purchases total']").Click();
        // Unticking Trip here is what lets the later rename show up as a false entry under Travel
        // in PurchaseTotalBudgets, with no Trip entry left.
        home.FindAll(".modal label.check-label").Single(l => l.TextContent.StartsWith("Trip")).QuerySelector("input")!.Change(false);
        Press(home, "Save selection");
        Press(home, "03Budgets");
        Press(home, "＋ New special budget");
        home.Find(".special-modal input[maxlength='60']").Input("Wedding");
        Press(home, "Save plan");
        home.Find("[aria-label='Edit special budget Trip']").Click();
        home.Find(".special-modal input[maxlength='60']").Input("Travel");
        home.Find(".special-modal input[type=number]").Change("360");
        Press(home, "Save plan");
        home.Find("#special-budgets [aria-label='Reorder Wedding']").DragStart();
        home.FindAll(".special-card")[0].Drop();
        // Wedding was dragged before Travel, so the first card is Wedding, and that is the one
        // archived.
        home.FindAll(".special-card")[0].QuerySelectorAll("button").First(b => b.TextContent == "Archive budget").Click();
        state = store.Read();
        Assert.True(state.Categories.Single(c => c.Name == "Travel").TotalTarget == 360 && state.Categories.Single(c => c.Name == "Wedding").Archived);
        Assert.True(!state.PurchaseTotalBudgets.ContainsKey("Trip") && !state.PurchaseTotalBudgets["Travel"]);
        Assert.True(state.CategoryOrder.IndexOf("Wedding") < state.CategoryOrder.IndexOf("Travel"));
    }

    [Fact]
    public void PeriodsClampMonthEndsAndCountBackFromTheAnchor()
    {
        // An anchor on Jan 31 clamps to Feb 28 in 2026, so March 15 falls in Feb 28 to Mar 30, and
        // April 1 in Mar 31 to Apr 29.
        var monthly = new BudgetSchedule { Frequency = "monthly", Anchor = new(2026, 1, 31) };
        Assert.Equal(new BudgetRange(new(2026, 2, 28), new(2026, 3, 30)), BudgetPeriods.Range(monthly, new(2026, 3, 15)));
        Assert.Equal(new BudgetRange(new(2026, 3, 31), new(2026, 4, 29)), BudgetPeriods.Range(monthly, new(2026, 4, 1)));
        var biweekly = new BudgetSchedule { Frequency = "biweekly", Anchor = new(2026, 1, 10) };
        // A date before the anchor counts back by fourteen days: Jan 5 lies in Dec 27 to Jan 9.
        Assert.Equal(new BudgetRange(new(2025, 12, 27), new(2026, 1, 9)), BudgetPeriods.Range(biweekly, new(2026, 1, 5)));
        // A custom period whose end is before its start makes Validate throw.
        Assert.Throws<InvalidOperationException>(() => BudgetStore.Validate(new BudgetState { Categories = [new()], Schedule = new() { Frequency = "custom", Anchor = new(2026, 3, 2), CustomEnd = new(2026, 3, 1) } }));
    }

    [Fact]
    public void PlansCarryForwardFromTheLatestEarlierPlan()
    {
        var state = new BudgetState { Categories = [new() { Name = "Food", DefaultBudget = 10 }] };
        state.Plans.Add(new() { Month = "2026-01", ExpectedIncome = 4000, Targets = new() { ["Food"] = 300 } });
        state.Plans.Add(new() { Month = "2026-03", ExpectedIncome = 4200, Targets = new() { ["Food"] = 350 } });
        // June has no plan of its own, so it copies March, the latest earlier plan, with income
        // 4,200 and Food 350.
        var june = BudgetMath.Plan(state, "2026-06");
        Assert.True(june is { Month: "2026-06", ExpectedIncome: 4200 } && june.Targets["Food"] == 350);
        // Changing the returned plan leaves the stored March plan at 350.
        june.Targets["Food"] = 1;
        Assert.Equal(350, state.Plans[1].Targets["Food"]);
        // December 2025 is before every plan, so Food falls back to its default budget of 10.
        Assert.Equal(10, BudgetMath.Plan(state, "2025-12").Targets["Food"]);
        // Pay periods copy the latest earlier period plan; a target set for the exact range wins.
        state.Schedule = new() { Frequency = "weekly", Anchor = new(2026, 3, 2) };
        state.PeriodPlans["2026-03-02/2026-03-08"] = new() { ExpectedIncome = 900, Targets = new() { ["Food"] = 70 } };
        var later = BudgetPeriods.Range(state.Schedule, new(2026, 3, 20));
        // Mar 20 lies in the week Mar 16 to 22, which has no plan, so the Mar 2 to 8 plan is
        // copied.
        Assert.True(BudgetPeriods.Plan(state, later) is { ExpectedIncome: 900 } p && p.Targets["Food"] == 70);
        state.Categories[0].PeriodTargets[later.Key] = 80;
        Assert.Equal(80, BudgetPeriods.Plan(state, later).Targets["Food"]);
    }

    [Fact]
    public void SuggestedAllocationsSumToTheTotalExactly()
    {
        var trip = new Category { Special = true, TotalTarget = 1000.01m, Starts = new(2026, 1, 15), Ends = new(2026, 7, 2) };
        // Jan 15 to Jul 2 spans seven months. 1,000.01 / 7 is about 142.858, so six months get
        // 142.85, rounded down. July takes the rest, 1,000.01 − 857.10 = 142.91, so the total is
        // exact.
        SelectionOperations.SuggestAllocations(trip);
        Assert.Equal(7, trip.Allocations.Count);
        Assert.Equal(1000.01m, trip.Allocations.Values.Sum());
        Assert.True(trip.Allocations.Values.SkipLast(1).All(v => v == 142.85m) && trip.Allocations["2026-07"] == 142.91m);
    }

    protected override void Dispose(bool disposing)
    {
        // bUnit's teardown runs first. The folder delete then ignores IOException, which also
        // covers a folder that was never created, so cleanup can't fail the test.
        base.Dispose(disposing);
        try { Directory.Delete(root, true); } catch (IOException) { }
    }
}
