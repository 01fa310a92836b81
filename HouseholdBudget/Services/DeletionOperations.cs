/*
 * Moves transactions between the live list and the deleted list of a budget state, checks a loaded
 * state before use, and trims old deleted entries. Delete snapshots the chosen rows into Deleted,
 * unlinks refunds that pointed at them, and then purges expired entries. Restore reverses this,
 * adjusting the copy so that its category and refund link stay consistent with the current state.
 */
using HouseholdBudget.Domain;
namespace HouseholdBudget.Services;
public static class DeletionOperations
{
 /// <summary>
 /// Removes deleted entries that are not from a statement and are at least the retention period
 /// old, and returns how many were removed; a retention of 0 still uses a one-day cutoff, while 30
 /// removes entries deleted 30 or more days before now.
 /// </summary>
 public static int PurgeExpired(BudgetState state,DateTimeOffset now){var cutoff=now.AddDays(-Math.Max(1,state.CustomRetentionDays));return state.Deleted.RemoveAll(d=> !d.FromStatement && d.DeletedAt<=cutoff);}
 public static void Validate(BudgetState state)
 {
  // Rejects the state on the first failed check; the last check applies the negative-allocation
  // test to every category, special or not, because && binds tighter than ||.
  if(state.Version!=3)throw new InvalidOperationException("This backup format is not supported."); if(state.CustomRetentionDays is<1 or>3650)throw new InvalidOperationException("Deleted transaction retention must be between 1 and 3650 days."); if(state.Deleted.Any(d=>d.Row.Id.Length==0))throw new InvalidOperationException("Deleted transactions need identifiers."); if(state.Categories.Any(c=>c.Special&&c.Ends<c.Starts))throw new InvalidOperationException("Special budget dates are out of order."); if(state.Categories.Any(c=>c.Special && c.TotalTarget<0 || c.Allocations.Values.Any(v=>v<0)))throw new InvalidOperationException("Special budget amounts cannot be negative.");
 }
 /// <summary>
 /// Every requested id must match a transaction (duplicate ids collapse in the set), or nothing
 /// changes. Any older deleted entry with the same id is replaced by a fresh snapshot, refunds
 /// linked to removed rows lose the link and return to unreviewed, and the bulk-edit undo is
 /// cleared.
 /// </summary>
 public static void Delete(BudgetState state,IEnumerable<string> ids){var wanted=ids.ToHashSet();var rows=state.Transactions.Where(t=>wanted.Contains(t.Id)).ToList();if(rows.Count!=wanted.Count||rows.Count==0)throw new InvalidOperationException("The selected transactions changed. Review your selection again.");foreach(var row in rows){state.Transactions.Remove(row);state.Deleted.RemoveAll(d=>d.Row.Id==row.Id);state.Deleted.Add(new(){Row=BudgetState.Copy(row),DeletedAt=DateTimeOffset.UtcNow,SuppressReimport=true});}foreach(var dependent in state.Transactions.Where(t=>wanted.Contains(t.RefundFor))){dependent.RefundFor="";dependent.Reviewed=false;}state.LastBulkEdit=null;PurgeExpired(state,DateTimeOffset.UtcNow);}
 public static void Restore(BudgetState state,string id)
 {
  var item=state.Deleted.FirstOrDefault(d=>d.Row.Id==id)??throw new InvalidOperationException("Deleted transaction was not found.");
  // A statement-sourced row also conflicts with any live row that has the same SourceKey, even
  // under a different id.
  if(state.Transactions.Any(t=>t.Id==id||(item.FromStatement&&t.SourceKey==item.Row.SourceKey)))throw new InvalidOperationException("A transaction with that identifier already exists.");
  var row=BudgetState.Copy(item.Row);
  // A category that no longer exists falls back to Uncategorized.
  if(!state.Categories.Any(c=>c.Name==row.Category))row.Category="Uncategorized";
  // The refund link survives only if its target is still a live expense; otherwise the row is
  // unlinked and marked unreviewed.
  if(row.RefundFor.Length>0&&!state.Transactions.Any(t=>t.Id==row.RefundFor&&t.Kind==TransactionKind.Expense))
   {row.RefundFor="";row.Reviewed=false;}
  if(row.Kind==TransactionKind.Refund&&row.RefundFor.Length>0)
  {
   var original=state.Transactions.Single(t=>t.Id==row.RefundFor);
   // Drops the link if restoring would push the total refunded above the original amount: 60
   // already refunded plus 50 against 100 unlinks.
   if(BudgetMath.Refunded(state,original)+row.Amount>original.Amount){row.RefundFor="";row.Reviewed=false;}
  }
  state.Transactions.Add(row);state.Deleted.Remove(item);
 }
}
