/*
 * Decides whether a transaction is money in or out and formats it for display. An explicit MoneyIn
 * wins; otherwise the uploaded kind, or else Kind, decides.
 */
namespace HouseholdBudget.Domain;

using System.Globalization;

public static class TransactionFlow
{
    /// <summary>
    /// Manual means the row has no statement id and its source key lacks the "plaid-" prefix.
    /// </summary>
    public static bool IsManual(Transaction t) => t.StatementId.Length == 0 && !t.SourceKey.StartsWith("plaid-", StringComparison.Ordinal);

    /// <summary>
    /// Kinds not listed, such as savings contributions, give null.
    /// </summary>
    public static bool? KindDirection(TransactionKind kind) => kind switch
    {
        TransactionKind.Deposit or TransactionKind.Income or TransactionKind.Refund or TransactionKind.NonIncomeDeposit => true,
        TransactionKind.Expense => false,
        _ => null
    };

    public static bool? Incoming(Transaction t) => t.MoneyIn ?? KindDirection(t.UploadedKind ?? t.Kind);

    public static string Label(Transaction t) => Incoming(t) switch { true => "Money in", false => "Money out", _ => "Direction unavailable" };

    /// <summary>
    /// A null direction prints the amount with no sign.
    /// </summary>
    public static string SignedAmount(Transaction t) => (Incoming(t) == true ? "+" : Incoming(t) == false ? "−" : "") + t.Amount.ToString("C2", CultureInfo.CurrentCulture);
}
