/*
 * Imports a sample statement, then adds a second member, a Dining category in group Fun, a
 * September plan and two manual transactions. It checks the Outcome tab's stats, per-member
 * totals, the pie legend under each filter, and the chart by group, monthly and daily. Manual
 * saves a transaction through SaveEdit as the editor would, with Account set to Manual.
 */
using Bunit;
using HouseholdBudget.Domain;
using HouseholdBudget.Services;
using static HouseholdBudget.Tests.StatementTests;

namespace HouseholdBudget.Tests;

/// <summary>The Outcome tab of Home on an imported statement and manual transactions.</summary>
public class OutcomeTests : BunitContext
{
    readonly string root = Path.Combine(Path.GetTempPath(), "hb-outcome-" + Guid.NewGuid().ToString("N"));

    /// <summary>A transaction added by hand, as the editor saves it.</summary>
    internal static void Manual(BudgetStore store, string merchant, decimal amount, DateOnly date, TransactionKind kind = TransactionKind.Expense, string category = "Uncategorized", string buyer = "Alex") =>
        store.Update(s => BudgetOperations.SaveEdit(s, new Transaction { Merchant = merchant, Amount = amount, Date = date, Kind = kind, Category = category, Buyer = buyer, Account = "Manual" }, true, [], false));

    [Fact]
    public void OutcomeTab()
    {
        var store = new BudgetStore(root);
        // In September: 30.50 and 25.00 card purchases and an unlinked 5.00 return, all Alex's.
        store.Import(store.AddStatement(StatementPdfs.Usaa(), "usaa.pdf").Id);
        store.Update(s =>
        {
            PeopleOperations.SaveMember(s, "", "Sam");
            s.Categories.Add(new Category { Name = "Dining", Group = "Fun" });
            s.Plans.Add(new MonthPlan { Month = "2026-09", ExpectedIncome = 3000, Targets = new() { ["Dining"] = 100, ["Uncategorized"] = 200 } });
        });
        Manual(store, "Noodle Bar", 45, new(2026, 9, 12), category: "Dining", buyer: "Sam");
        Manual(store, "Payroll", 2000, new(2026, 9, 1), TransactionKind.Income);
        var home = RenderHome(this, store);
        home.Find("input[aria-label='Budget month']").Change("2026-09");
        Press(home, "04Outcome");
        // Collapses spaces and newlines inside each matched element and joins the elements with "
        // | ", so the assert doesn't depend on markup layout.
        string Text(string css) => string.Join(" | ", home.FindAll(css).Select(e => string.Join(" ", e.TextContent.Split((char[])[' ', '\n'], StringSplitOptions.RemoveEmptyEntries))));

        // Limits are the two targets, 100 + 200 = 300. Net spending, 100.50, equals the member
        // totals, 55.50 + 45.00, and 2,000 − 100.50 leaves 1,899.50.
        Assert.Equal("Spending limits$300.00 | Net spending$100.50 | Approved income$2,000.00 | Income less spending$1,899.50", Text(".outcome-stats > div"));
        // The headline is what the limits leave, 300 − 100.50 = 199.50.
        Assert.Contains("$199.50", home.Find(".hero-number").TextContent);
        Assert.Equal("AAlex$55.50 | SSam$45.00", Text(".contribution .buyer-total"));

        // The pie: received income, then filtered to one member and one group, then expected income.
        var pie = () => string.Join(" | ", home.FindAll(".pie-legend button").Select(b => b.Children[1].TextContent + " " + b.Children[2].TextContent.Replace("¤", "$")));
        Assert.Equal("Uncategorized $55.50 | Dining $45.00 | Remaining income $1,899.50", pie());
        home.FindAll(".pie-filters select")[1].Change("Sam");
        // Filtered to the second member, only Dining 45 counts, so 2,000 − 45 = 1,955 falls
        // outside.
        Assert.Equal("Dining $45.00 | Income outside this selection $1,955.00", pie());
        home.FindAll(".pie-filters select")[1].Change("");
        home.FindAll(".pie-filters select")[2].Change("Other");
        Assert.StartsWith("Uncategorized $55.50", pie());
        home.FindAll(".pie-filters select")[0].Change("expected");
        // Against the 3,000 expected income, the Other group's 55.50 leaves 2,944.50 outside the
        // selection.
        Assert.EndsWith("Income outside this selection $2,944.50", pie());

        // The chart by group, monthly and daily.
        var rows = () => home.FindAll("#outcome-chart tbody tr").Select(r => r.TextContent.Replace("¤", "$")).ToList();
        Assert.Equal("Sep 2026$300.00$100.50$199.50", rows()[^1]);
        home.FindAll("#outcome-chart .group-tabs button").Single(b => b.TextContent == "Fun").Click();
        // For the Fun group, Dining's 100 limit less 45 spent leaves 55.
        Assert.Equal("Sep 2026$100.00$45.00$55.00", rows()[^1]);
        Press(home, "Daily progress");
        Assert.Equal(30, rows().Count);
        // September has 30 days; rows 10 and 11 are Sep 11 with nothing spent and Sep 12 with the
        // 45 purchase.
        Assert.True(rows()[10] == "Sep 11$100.00$0.00$100.00" && rows()[11] == "Sep 12$100.00$45.00$55.00");
        // A cleared month picker gives January of year 1, which has no earlier months to chart.
        Press(home, "Monthly totals");
        home.Find("input[aria-label='Budget month']").Change("");
        Assert.Equal("Jan 0001", home.Find("#outcome-chart tbody tr td").TextContent);
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        try { Directory.Delete(root, true); } catch (IOException) { }
    }
}
