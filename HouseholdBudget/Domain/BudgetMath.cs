namespace HouseholdBudget.Domain;

public static class BudgetMath
{
    /// <summary>Savings transactions are balance transfers, not expenses. Here "expenses" means the household's own money, after third-party reimbursements are subtracted.</summary>
    public static decimal Purchases(BudgetState s, string month, string? buyer = null) =>
        s.Transactions.Where(t => t.Month == month && t.Kind == TransactionKind.Expense && (buyer is null || t.Buyer == buyer) && IncludeInPurchases(s, t.Category)).Sum(t => t.Amount - Refunded(s, t));

    /// <summary>
    /// An explicit PurchaseTotalBudgets entry decides either way. Otherwise a category is left out
    /// only when it is flagged IgnoreInOutcome, so unknown category names are counted.
    /// </summary>
    public static bool IncludeInPurchases(BudgetState s, string category) => s.PurchaseTotalBudgets.TryGetValue(category, out var value) ? value : !s.Categories.Any(c => c.Name == category && c.IgnoreInOutcome);

    /// <summary>
    /// For minimum-goal categories, savings contributions in the month count toward progress as
    /// well as spending.
    /// </summary>
    public static decimal Progress(BudgetState s, string month, Category c, string? buyer = null) =>
        Spent(s, month, c.Name, buyer) + (c.MinimumGoal ? s.Transactions.Where(t => t.Month == month && t.Category == c.Name && t.Kind == TransactionKind.SavingsContribution && (buyer is null || t.Buyer == buyer)).Sum(t => t.Amount) : 0);

    /// <summary>
    /// Minimum goals report a shortfall or excess, and limits report what is left or over. Spending
    /// exactly at a limit shows "$0.00 left".
    /// </summary>
    public static string GoalStatus(bool minimum, decimal target, decimal actual) =>
        minimum ? actual < target ? $"{target - actual:C2} still needed" : actual == target ? "Goal met" : $"{actual - target:C2} above goal" : actual <= target ? $"{target - actual:C2} left" : $"{actual - target:C2} over";

    /// <summary>
    /// Special categories count as monthly only when IncludeMonthly is set.
    /// </summary>
    public static bool Monthly(Category c) => !c.Special || c.IncludeMonthly;

    /// <summary>
    /// Capped at the amount, so net spend is never negative. For example, a 50 charge with 20
    /// manual and 40 linked refunds gives 50 refunded and 0 net.
    /// </summary>
    public static decimal Refunded(BudgetState s, Transaction t) => Math.Min(t.Amount, t.ManualRefund + s.Transactions.Where(r => r.Kind == TransactionKind.Refund && r.RefundFor == t.Id).Sum(r => r.Amount));

    /// <summary>Money actually spent by the household, or by one person, in the month. When outcome is true, categories ignored in
    /// outcome or not counted monthly are left out.</summary>
    public static decimal Spent(BudgetState s, string month, string? category = null, string? buyer = null, bool outcome = false) =>
        s.Transactions.Where(t => t.Month == month && t.Kind == TransactionKind.Expense && (category is null || t.Category == category) && (buyer is null || t.Buyer == buyer) && (!outcome || !s.Categories.Any(c => c.Name == t.Category && (c.IgnoreInOutcome || !Monthly(c))))).Sum(t => t.Amount - Refunded(s, t));

    /// <summary>A month's editable percentage, if any. Tithing uses its own percentage setting.</summary>
    public static decimal? IncomePercentage(MonthPlan p, Category c)
    {
        // Special categories are driven by allocations and never by a percentage.
        if (c.Special) return null;
        if (p.IncomePercentages.TryGetValue(c.Name, out var value)) return value;
        // A per-month percentage overrides the tithe setting. The tithe percentage applies only
        // when AutomaticTithe is on.
        return (c.UsesTitheFormula || c.Name == "Tithing") && p.AutomaticTithe ? p.TithePercent : null;
    }

    /// <summary>The target for this month: a special category's allocation, a share of expected income, or the saved target with the category default as fallback.</summary>
    public static decimal Target(MonthPlan p, Category c) =>
        c.Special ? c.Allocations.GetValueOrDefault(p.Month)
        : IncomePercentage(p, c) is { } percent ? decimal.Round(p.ExpectedIncome * percent / 100m, 2, MidpointRounding.AwayFromZero)
        : p.Targets.GetValueOrDefault(c.Name, c.DefaultBudget);

    public static MonthPlan Plan(BudgetState s, string month)
    {
        var saved = s.Plans.FirstOrDefault(p => p.Month == month);
        if (saved is not null) return BudgetState.Copy(saved);
        // Finds the latest earlier plan by ordinal comparison, so month keys must sort
        // chronologically as strings.
        var previous = s.Plans.Where(p => string.CompareOrdinal(p.Month, month) < 0).OrderByDescending(p => p.Month).FirstOrDefault();
        // With no earlier plan, targets start from each category's default budget.
        var plan = previous is not null ? BudgetState.Copy(previous)
            : new MonthPlan { Targets = s.Categories.ToDictionary(c => c.Name, c => c.DefaultBudget) };
        // The carried-forward plan is keyed to the requested month.
        plan.Month = month;
        return plan;
    }
}
