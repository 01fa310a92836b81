/*
 * Code-behind for a component that manages categories flagged Special: it shows their spending
 * totals and lets the user create, edit or rename, archive, drag-reorder and delete them. It works
 * from a local BudgetState snapshot read from the injected BudgetStore. Each store change passes
 * the snapshot's Revision to Store.Update, then rereads the snapshot and raises Changed so the
 * parent can refresh. Any exception is caught and its message is kept in error for display.
 */
using HouseholdBudget.Domain;
using HouseholdBudget.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
namespace HouseholdBudget.Components;
public partial class SpecialBudgets
{
    [Parameter] public EventCallback Changed { get; set; }
    [Parameter] public long Revision { get; set; }
    [Inject] private BudgetStore Store { get; set; } = null!;
    /// <summary>
    /// edit holds a detached copy being edited, and original holds its name before editing, where
    /// "" means a new category. deleting names the category to remove, and destination names the
    /// category that receives its rows.
    /// </summary>
    private Category? edit; private string deleting = ""; private string original = ""; private string destination = "Uncategorized"; private string error = ""; private string draggedSpecial = ""; private bool showArchived; private BudgetState snapshot = new();
    /// <summary>
    /// Empty when nothing is being edited. Otherwise it merges the months that SelectionOperations
    /// returns with months that already have allocations, deduplicated and sorted.
    /// </summary>
    private IEnumerable<string> AllocationMonths => edit is null ? [] : SelectionOperations.Months(edit).Concat(edit.Allocations.Keys)
        .Distinct().Order();
    /// <summary>
    /// The empty initial snapshot forces a first read even when the revisions already match.
    /// </summary>
    protected override void OnParametersSet() { if (snapshot.Revision != Revision || snapshot.Categories.Count == 0) snapshot = Store.Read(); }
    /// <summary>
    /// Expenses count net of refunds. For MinimumGoal categories, savings contributions also count,
    /// at full amount. Example: an expense of 50 with 10 refunded plus a contribution of 20 gives
    /// 60.
    /// </summary>
    private decimal Total(Category c, string? buyer = null) => snapshot.Transactions.Where(t => t.Category == c.Name && (t.Kind == TransactionKind.Expense || (c.MinimumGoal && t.Kind == TransactionKind.SavingsContribution)) && (buyer is null || t.Buyer == buyer)).Sum(t => t.Amount - (t.Kind == TransactionKind.Expense ? BudgetMath.Refunded(snapshot, t) : 0m));
    /// <summary>
    /// A zero denominator gives 100 when n is positive and 0 otherwise. Example: n=30 and d=40
    /// gives "75".
    /// </summary>
    private string Pct(decimal n, decimal d) => Math.Clamp(d > 0 ? n / d * 100 : n > 0 ? 100 : 0, 0, 100).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
    private async Task DropSpecial(string target)
    {
        // The drag source is cleared first, so a later drop cannot reuse it.
        string source = draggedSpecial; draggedSpecial = "";
        if (source.Length == 0 || source == target) return;
        try { Store.Update(s => BudgetOrdering.MoveCategory(s, source, target), snapshot.Revision); snapshot = Store.Read(); await Changed.InvokeAsync(); }
        catch (Exception ex) { error = ex.Message; }
    }
    /// <summary>
    /// The group defaults to "Spending" if it exists, else to the first group, else to "Spending"
    /// anyway.
    /// </summary>
    private void New() { original = ""; edit = new() { Special = true, Group = GroupOperations.Names(snapshot).Contains("Spending") ? "Spending" : GroupOperations.Names(snapshot).FirstOrDefault() ?? "Spending" }; error = ""; }
    private void Edit(Category c) { original = c.Name; edit = BudgetState.Copy(c); error = ""; }
    /// <summary>
    /// The new value is the inverse of the Archived flag shown on screen. Single throws if the name
    /// is missing.
    /// </summary>
    private async Task Archive(Category c) { try { Store.Update(s => s.Categories.Single(x=>x.Name==c.Name).Archived = !c.Archived, snapshot.Revision); snapshot = Store.Read(); await Changed.InvokeAsync(); } catch (Exception ex) { error = ex.Message; } }
    private async Task Save()
    {
        try
        {
            var saved = BudgetState.Copy(edit!); saved.Name = saved.Name.Trim();
            // The length check applies after trimming.
            if (saved.Name.Length is < 1 or > 60) throw new InvalidOperationException("Enter a name of 1–60 characters.");
            // A rename rewrites the old name in live and deleted rows, the order list, merchant
            // rules and the purchases-total choice, then replaces the category. Plan targets under
            // the old name are dropped. The duplicate check ignores case, but keeping the original
            // exact name is allowed.
            Store.Update(s => { if (s.Categories.Any(c => c.Name.Equals(saved.Name, StringComparison.OrdinalIgnoreCase) && c.Name != original)) throw new InvalidOperationException("That category name already exists."); if (original != "") { foreach (var row in BudgetOperations.AllRows(s).Concat(s.Deleted.Select(d=>d.Row)).Where(t=>t.Category==original)) row.Category = saved.Name; s.CategoryOrder = s.CategoryOrder.Select(n=>n==original?saved.Name:n).ToList(); foreach (var rule in s.MerchantRules.Where(r=>r.Category==original)) rule.Category=saved.Name; if (s.PurchaseTotalBudgets.Remove(original, out var total)) s.PurchaseTotalBudgets[saved.Name] = total; foreach (var plan in s.Plans) plan.Targets.Remove(original); s.Categories.RemoveAll(c=>c.Name==original); } s.Categories.Add(saved); s.LastBulkEdit=null; }, snapshot.Revision); edit = null; snapshot = Store.Read(); await Changed.InvokeAsync(); }
        catch (Exception ex) { error = ex.Message; }
    }
    private async Task DeleteBudget()
    {
        // Rows go to destination before the name leaves the order list and the purchase-total map.
        try { Store.Update(s => { BudgetOperations.ChangeCategory(s, deleting, destination, true, false); s.CategoryOrder.Remove(deleting); s.PurchaseTotalBudgets.Remove(deleting); }, snapshot.Revision); deleting = ""; snapshot = Store.Read(); await Changed.InvokeAsync(); }
        catch (Exception ex) { error = ex.Message; }
    }
}
