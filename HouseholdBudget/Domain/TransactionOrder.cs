/*
 * Orders grid rows by the column named in the view's Sort, ascending or descending.
 */
namespace HouseholdBudget.Domain;

public static class TransactionOrder
{
    public static IEnumerable<Transaction> Sort(IEnumerable<Transaction> rows, GridState view)
    {
        // Any unlisted sort name falls back to date order; Status sorts by its label text.
        Func<Transaction, IComparable> key = view.Sort switch
        {
            nameof(Transaction.Merchant) => t => t.Merchant,
            nameof(Transaction.Amount) => t => t.Amount,
            nameof(Transaction.Category) => t => t.Category,
            nameof(Transaction.Buyer) => t => t.Buyer,
            "Status" => t => t.ManuallyEdited ? "Edited" : t.Reviewed ? "Reviewed" : "Review",
            "Source" => t => t.Account,
            _ => t => t.Date
        };
        // Ties are broken by Id, always ascending, so equal keys keep a fixed order.
        return (view.Descending ? rows.OrderByDescending(key) : rows.OrderBy(key)).ThenBy(t => t.Id);
    }
}
