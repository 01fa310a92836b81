/*
 * Keeps a user-chosen display order of budget categories, in which moving one category rewrites
 * the saved order, and totals a month's deposits.
 */
using HouseholdBudget.Domain;

namespace HouseholdBudget.Services;

public static class BudgetOrdering
{
    /// <summary>
    /// Names missing from CategoryOrder get int.MaxValue, so they follow every listed category,
    /// sorted by name ignoring case.
    /// </summary>
    public static List<Category> Categories(BudgetState state) =>
        state.Categories.OrderBy(c => { int i = state.CategoryOrder.IndexOf(c.Name); return i >= 0 ? i : int.MaxValue; }).ThenBy(c => c.Name, StringComparer.OrdinalIgnoreCase).ToList();

    public static void Move(List<string> names, string source, string target)
    {
        int from = names.IndexOf(source), to = names.IndexOf(target);
        if (from < 0 || to < 0 || from == to) return;
        names.RemoveAt(from);
        // The source takes the target's original index: in [A,B,C], moving A onto C gives [B,C,A],
        // while moving C onto A gives [C,A,B].
        names.Insert(to, source);
    }

    public static void MoveCategory(BudgetState state, string source, string target)
    {
        // Starting from the full sorted list means unlisted categories also get fixed positions
        // once saved.
        var names = Categories(state).Select(c => c.Name).ToList();
        Move(names, source, target);
        state.CategoryOrder = names;
    }

    /// <summary>
    /// Sums only Income and NonIncomeDeposit amounts for the month, and returns 0 when none match.
    /// </summary>
    public static decimal ApprovedDeposits(BudgetState state, string month) =>
        state.Transactions.Where(t => t.Month == month && (t.Kind == TransactionKind.Income || t.Kind == TransactionKind.NonIncomeDeposit)).Sum(t => t.Amount);
}
