using HouseholdBudget.Domain;

namespace HouseholdBudget.Services;

/// <summary>
/// A statement row and a bank-synced row with the same date and amount may be one purchase seen
/// twice. Such rows are held back from import (not marked duplicate), and the user may include
/// them.
/// </summary>
public static class ImportOverlap
{
    public static bool Overlaps(BudgetState s, DateOnly date, decimal amount, bool againstBankRows) =>
        s.Transactions.Any(t => t.Date == date && t.Amount == amount && (againstBankRows ? t.SourceKey.StartsWith("plaid-", StringComparison.Ordinal) : t.StatementId.Length > 0));

    public static void FlagStatement(BudgetState s, Statement statement)
    {
        var held = 0;
        foreach (var row in statement.Draft.Where(r => !r.Duplicate && Overlaps(s, r.Date, r.Amount, true)))
        {
            row.ExcludeFromImport = true;
            row.Reviewed = false;
            row.Suggestion = "Possible bank-sync overlap — include to import anyway";
            held++;
        }
        if (held > 0) statement.Warnings.Add($"{held} row(s) match bank-synced transactions on date and amount and are held. Include them to import anyway.");
    }
}
