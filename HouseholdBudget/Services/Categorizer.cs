using System.Text.RegularExpressions;
using HouseholdBudget.Domain;

namespace HouseholdBudget.Services;

/// <summary>
/// Applies saved merchant and deposit rules to imported rows. Rules are matched by a key made from
/// the statement's original description, so the same store matches across months and terminals,
/// while "Smith's Fuel" stays apart from plain "Smith's".
/// </summary>
public static class Categorizer
{
    /// <summary>
    /// The description up to its first reference detail (terminal or reference ids, or a run of
    /// four or more digits), with spaces folded.
    /// </summary>
    public static string StatementName(string original)
    {
        var name = Regex.Replace(original ?? "", @"\s+(?:Terminal ID|Ref:|Reference|Trace)\b.*$|\s+\S*\d{4,}.*$", "", RegexOptions.IgnoreCase);
        name = Regex.Replace(name, @"\s+", " ").Trim();
        return name.Length > 0 ? name : (original ?? "").Trim();
    }

    /// <summary>
    /// "Card Purchase Smith's Terminal ID: 123" gives "CARD PURCHASE SMITH'S".
    /// </summary>
    public static string Key(string original) =>
        Regex.Replace(Regex.Replace(StatementName(original).ToUpperInvariant(), @"[^A-Z0-9' ]", " "), @"\s+", " ").Trim();

    /// <summary>
    /// Rows edited by hand are left alone. Money coming in waits for approval as a Deposit unless
    /// a deposit rule classifies it; purchases and refunds take a saved merchant rule.
    /// </summary>
    public static void Apply(BudgetState s, Transaction t)
    {
        if (t.ManuallyEdited) return;
        if (t.MerchantKey.Length == 0) t.MerchantKey = Key(t.Original);
        t.UploadedKind ??= t.Kind == TransactionKind.Income ? TransactionKind.Deposit : t.Kind;
        if (t.Merchant.Length == 0) t.Merchant = StatementName(t.Original);
        if (!s.Categories.Any(c => c.Name == t.Category)) t.Category = "Uncategorized";
        if (t.Kind is TransactionKind.Income or TransactionKind.Deposit or TransactionKind.NonIncomeDeposit)
        {
            var rule = s.IncomeRules.FirstOrDefault(r => r.Key == t.MerchantKey);
            t.Kind = rule?.Kind ?? TransactionKind.Deposit;
            if (rule is not null && rule.Label.Length > 0) t.Merchant = rule.Label;
            t.Reviewed = rule is not null;
            t.Suggestion = rule is null ? "Approve or classify this deposit" : "Your deposit rule";
        }
        else if (t.Kind is TransactionKind.Expense or TransactionKind.Refund)
        {
            var rule = s.MerchantRules.FirstOrDefault(r => r.Key == t.MerchantKey && s.Categories.Any(c => c.Name == r.Category));
            if (rule is null) { t.Reviewed = false; t.Suggestion = "Review category"; return; }
            t.Merchant = rule.Name;
            t.Category = rule.Category;
            t.Reviewed = t.Kind == TransactionKind.Expense;
            t.Suggestion = "Your merchant rule";
        }
        else if (t.Kind is TransactionKind.Transfer or TransactionKind.CardPayment)
        {
            var category = t.Kind == TransactionKind.Transfer ? "Transfers" : "Credit card payments";
            if (s.Categories.Any(c => c.Name == category)) t.Category = category;
            t.Reviewed = true;
            t.Suggestion = "Excluded from spending";
        }
    }

    /// <summary>
    /// Saves (or replaces) the deposit rule for this row's statement name.
    /// </summary>
    public static void RememberIncome(BudgetState s, Transaction t)
    {
        s.IncomeRules.RemoveAll(r => r.Key == t.MerchantKey);
        s.IncomeRules.Add(new IncomeRule { Key = t.MerchantKey, Account = t.Account, Label = t.Merchant.Trim(), Kind = t.Kind, OriginalName = StatementName(t.Original) });
    }

    /// <summary>
    /// A recognised transfer leg pairs with an unclassified row of the same amount in the opposite
    /// direction on another account within three days; that row becomes a transfer too. Rows
    /// edited by hand are never changed.
    /// </summary>
    public static void MatchOwnTransfers(BudgetState s)
    {
        var rows = BudgetOperations.AllRows(s).Where(t => !t.Duplicate).ToList();
        bool Pair(Transaction a, Transaction b) => a != b && a.Amount == b.Amount && a.Account != b.Account &&
            Math.Abs(a.Date.DayNumber - b.Date.DayNumber) <= 3 && TransactionFlow.Incoming(a) is bool ai && TransactionFlow.Incoming(b) is bool bi && ai != bi;
        foreach (var leg in rows.Where(t => t.Kind == TransactionKind.Transfer))
        {
            if (rows.Any(o => o.Kind == TransactionKind.Transfer && Pair(leg, o))) continue;
            var other = rows.FirstOrDefault(o => !o.ManuallyEdited && o.Kind is TransactionKind.Deposit or TransactionKind.Expense && Pair(leg, o));
            if (other is null) continue;
            other.Kind = TransactionKind.Transfer;
            if (s.Categories.Any(c => c.Name == "Transfers")) other.Category = "Transfers";
            other.Reviewed = true;
            other.Suggestion = "Matched to your own transfer";
        }
    }
}
