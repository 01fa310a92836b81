/*
 * Produces chart points pairing the budgeted target with net spending for monthly categories in
 * one group or in all groups. Daily mode gives one point per day of the chosen month, with
 * spending summed up to that day; otherwise each point is one month of a trailing window ending at
 * the chosen month.
 */
using HouseholdBudget.Domain;
namespace HouseholdBudget.Services;
public record OutcomePoint(DateOnly Date, decimal Budget, decimal Spent);
public static class OutcomeSeries
{
    public static List<OutcomePoint> Build(BudgetState s, DateOnly month, string group, bool daily, int months = 6)
    {
        var categories = s.Categories.Where(c => !c.IgnoreInOutcome && !c.MinimumGoal && BudgetMath.Monthly(c) && (group == "All groups" || c.Group == group)).ToList();
        var names = categories.Select(c => c.Name).ToHashSet();
        var start = new DateOnly(month.Year, month.Month, 1);
        // The plan is looked up by the date's year-month, so every daily point in one month shows
        // the same budget.
        decimal Budget(DateOnly date) { var plan = BudgetMath.Plan(s, date.ToString("yyyy-MM")); return categories.Sum(c => BudgetMath.Target(plan, c)); }
        decimal Spent(DateOnly date, bool cumulative) => s.Transactions.Where(t => t.Kind == TransactionKind.Expense && names.Contains(t.Category) && t.Month == date.ToString("yyyy-MM") && (!cumulative || t.Date <= date)).Sum(t => t.Amount - BudgetMath.Refunded(s, t));
        // No month comes before January of year 1, which a cleared or half-typed month picker gives.
        months = Math.Min(months, (start.Year - 1) * 12 + start.Month);
        // For months = 6 and October, i runs from 0 to 5 and the offsets run from -5 to 0, giving
        // May through October, oldest first.
        return daily ? Enumerable.Range(1, DateTime.DaysInMonth(month.Year, month.Month)).Select(day => { var date = start.AddDays(day - 1); return new OutcomePoint(date, Budget(date), Spent(date, true)); }).ToList()
            : Enumerable.Range(0, months).Select(i => { var date = start.AddMonths(i - months + 1); return new OutcomePoint(date, Budget(date), Spent(date, false)); }).ToList();
    }
}
