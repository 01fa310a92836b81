/*
 * Backs the Home page's event handlers and the lists and totals it shows, all read from the loaded
 * budget state. Most handlers write through Store.Update with the current state.Revision, then
 * call Refresh, which rereads the store, reorders categories and rebuilds the month plan. Notify
 * sets the single status message. Uploads that clash with an existing statement wait in
 * uploadConflicts until the user skips or replaces them, oldest first. Changing tab or opening a
 * category first waits on CanLeaveBudget.
 */
using Microsoft.AspNetCore.Components;
using HouseholdBudget.Domain;
using HouseholdBudget.Services;
using Microsoft.AspNetCore.Components.Forms;
using System.Globalization;

namespace HouseholdBudget.Components.Pages;

public partial class Home : ComponentBase
{
    /// <summary>
    /// Recomputed on every read from whatever state the last Refresh loaded.
    /// </summary>
    private List<Transaction> MonthTransactions => state.Transactions.Where(t => t.Month == Month).ToList();
    /// <summary>
    /// Deposits of the viewed month, newest first.
    /// </summary>
    private List<Transaction> PendingIncome => MonthTransactions.Where(t => t.Kind == TransactionKind.Deposit).OrderByDescending(t => t.Date).ToList();
    private List<Transaction> FilteredTransactions
    {
        get
        {
            // Setting allMonths or either date bound searches every transaction, so a date range
            // can reach outside the viewed month.
            var rows = allMonths || dateFrom.HasValue || dateTo.HasValue ? state.Transactions : MonthTransactions;
            // Each test passes when its filter is empty or null. Search joins merchant, original
            // text, notes and account with spaces and matches a case-insensitive substring.
            // sourceFilter "manual" matches rows with no StatementId. editFilter "edited" keeps
            // edited rows, and any other non-empty value keeps unedited ones. needsCategory keeps
            // uncategorized expenses. reviewOnly keeps unreviewed expense, income and refund rows.
            return rows.Where(t => (search.Length == 0 || $"{t.Merchant} {t.Original} {t.Notes} {t.Account}".Contains(search, StringComparison.OrdinalIgnoreCase)) && (buyerFilter == "" || t.Buyer == buyerFilter) && (categoryFilter == "" || t.Category == categoryFilter) && (kindFilter == "" || t.Kind.ToString() == kindFilter) && (!minimumAmount.HasValue || t.Amount >= minimumAmount) && (!maximumAmount.HasValue || t.Amount <= maximumAmount) && (!dateFrom.HasValue || t.Date >= dateFrom.Value) && (!dateTo.HasValue || t.Date <= dateTo.Value) && (accountFilter == "" || t.Account == accountFilter) && (sourceFilter == "" || t.StatementId == sourceFilter || sourceFilter == "manual" && t.StatementId == "") && (editFilter == "" || t.ManuallyEdited == (editFilter == "edited")) && (!needsCategory || (t.Kind == TransactionKind.Expense && t.Category == "Uncategorized")) && (!reviewOnly || (!t.Reviewed && (t.Kind is TransactionKind.Expense or TransactionKind.Income or TransactionKind.Refund))))
                .ToList();
        }
    }
    private decimal Spend => BudgetMath.Purchases(state, Month);
    private decimal OutcomeSpend => BudgetMath.Spent(state, Month, outcome: true);
    /// <summary>
    /// Categories count when they are not ignored in the outcome, are not minimum goals, and
    /// BudgetMath.Monthly accepts them. OutcomeRemaining repeats this filter, so the two must
    /// change together.
    /// </summary>
    private decimal OutcomeBudget => state.Categories.Where(c => !c.IgnoreInOutcome && !c.MinimumGoal && BudgetMath.Monthly(c)).Sum(c => BudgetMath.Target(plan, c));
    /// <summary>
    /// Negative when spending in these categories passes their summed targets.
    /// </summary>
    private decimal OutcomeRemaining => OutcomeBudget - state.Categories.Where(c => !c.IgnoreInOutcome && !c.MinimumGoal && BudgetMath.Monthly(c)).Sum(c => BudgetMath.Spent(state, Month, c.Name));
    private decimal ApprovedDepositTotal => BudgetOrdering.ApprovedDeposits(state, Month);
    private decimal IncomeTotal => MonthTransactions.Where(t => t.Kind == TransactionKind.Income).Sum(t => t.Amount);

    /// <summary>
    /// Only PDFs directly in the Statements folder under the store root; empty when that folder
    /// does not exist.
    /// </summary>
    private IEnumerable<string> ReferenceFiles => Directory.Exists(Path.Combine(Store.Root, "Statements"))
        ? Directory.GetFiles(Path.Combine(Store.Root, "Statements"), "*.pdf") : [];

    /// <summary>
    /// The fixed en-US culture keeps dollar formatting whatever the server culture is, e.g. 1234.5
    /// gives "$1,234.50".
    /// </summary>
    private static string Money(decimal value) => value.ToString("C2", CultureInfo.GetCultureInfo("en-US"));
    /// <summary>
    /// Clamped to 0–100: 30 of 200 gives "15", 250 of 200 gives "100". With a zero total, any
    /// positive value counts as 100 and anything else as 0. One third prints as "33.33".
    /// </summary>
    private static string Percent(decimal value, decimal total) => Math.Clamp(total > 0 ? value / total * 100 : value > 0 ? 100 : 0, 0, 100).ToString("0.##", CultureInfo.InvariantCulture);
    /// <summary>
    /// Kinds not listed fall back to their enum name.
    /// </summary>
    private static string KindLabel(TransactionKind k) => k switch { TransactionKind.SavingsContribution => "Savings contribution (goal only)", TransactionKind.NonIncomeDeposit => "Non-income deposit (excluded)", TransactionKind.Deposit => "Deposit — awaiting approval", TransactionKind.CardPayment => "Credit card payment (excluded)", TransactionKind.Transfer => "Transfer (excluded)", _ => k.ToString() };

    protected override void OnInitialized() => Refresh();

    private void Refresh()
    {
        // Replaces the whole in-memory state, so anything changed on the page but not stored is
        // discarded.
        state = Store.Read();
        state.Categories = BudgetOrdering.Categories(state);
        plan = BudgetMath.Plan(state, Month);
        // On the Budgets tab the plan comes from LoadBudgetPlan, and its fingerprint is kept as
        // budgetBaseline. On other tabs, special categories take this month's allocation (zero
        // when none), and other categories get their default budget only when the plan has no
        // target yet.
        if (activeTab == "Budgets")
        {
            LoadBudgetPlan();
            budgetBaseline = BudgetFingerprint();
        }
        else foreach (var c in state.Categories)
            if (c.Special)
                plan.Targets[c.Name] = c.Allocations.GetValueOrDefault(Month);
            else
                plan.Targets.TryAdd(c.Name, c.DefaultBudget);
    }
    /// <summary>
    /// When CanLeaveBudget returns false, the tab does not change.
    /// </summary>
    private async Task ChangeTab(string tab)
    {
        if (!await CanLeaveBudget()) return;
        activeTab = tab;
        Refresh();
    }
    private async Task ShiftMonth(int delta) => await SetMonth(monthInput.AddMonths(delta));
    /// <summary>
    /// Clears any custom period view so the period follows the chosen month again.
    /// </summary>
    private void MonthChanged()
    {
        periodReference = DateOnly.FromDateTime(monthInput);
        customView = null;
        Refresh();
    }
    private void Notify(string text, bool error = false) { message = text; isError = error; }
    /// <summary>
    /// Runs the action, reloads and reports success. An exception's message is shown as an error
    /// instead, and the reload is skipped.
    /// </summary>
    private void Act(Action action, string success)
    {
        try { action(); Refresh(); Notify(success, false); }
        catch (Exception ex) { Notify(ex.Message, true); }
    }
    /// <summary>
    /// Accepts up to 20 files of at most 30 MiB each, each read fully into memory. A file that
    /// fails is listed with its name while the others continue. busy is reset in finally.
    /// </summary>
    private async Task Upload(InputFileChangeEventArgs e)
    {
        busy = true;
        try
        {
            var errors = new List<string>();
            int count = 0;
            foreach (var file in e.GetMultipleFiles(20))
                try
                {
                    using var ms = new MemoryStream();
                    await file.OpenReadStream(30 * 1024 * 1024).CopyToAsync(ms);
                    await AddUploadedPdf(ms.ToArray(), file.Name);
                    count++;
                }
                catch (Exception ex) { errors.Add(file.Name + ": " + ex.Message); }
            Refresh();
            // count includes files that were queued as conflicts, because AddUploadedPdf catches
            // those. The message is an error only when some file failed.
            Notify($"{count} upload(s) processed. Any matching PDFs need your choice below. " + string.Join(" ", errors), errors.Count > 0);
        }
        catch (Exception ex) { Notify(ex.Message, true); }
        finally { busy = false; }
    }
    private async Task LoadReferences()
    {
        // Yielding lets the busy state render before the first PDF is processed.
        busy = true; await Task.Yield();
        var errors = new List<string>(); int count = 0;
        // PDF extraction can take noticeable time for larger statements. Add
        // each result separately so a later failure cannot discard earlier work.
        foreach (var path in ReferenceFiles)
            try { await AddUploadedPdf(File.ReadAllBytes(path), Path.GetFileName(path)); count++; }
            catch (Exception ex) { errors.Add(ex.Message); }
        busy = false;
        Refresh();
        Notify($"{count} upload(s) processed. Any matching PDFs need your choice below. " + string.Join(" ", errors), errors.Count > 0);
    }
    /// <summary>
    /// Resets acceptWarnings so an acceptance given for one statement does not carry over to
    /// another.
    /// </summary>
    private void SelectStatement(string id) { selectedStatementId = id; acceptWarnings = false; }
    /// <summary>
    /// Flips the stored draft row's exclusion and stamps it as manually edited at UTC now. Single
    /// throws if the statement or row is gone, and Act reports that.
    /// </summary>
    private void ToggleDraft(Transaction t) => Act(() => Store.Update(s => { var row = s.Statements.Single(x => x.Id == t.StatementId).Draft.Single(x => x.Id == t.Id); row.ExcludeFromImport = !row.ExcludeFromImport; row.ManuallyEdited = true; row.EditedAt = DateTimeOffset.UtcNow; }, state.Revision), "Import selection updated.");
    private void CommitImport()
    {
        try
        {
            // The earliest draft date is read before Import and before the selection is cleared,
            // so the view can then jump to that month.
            var first = SelectedStatement?.Draft.OrderBy(t => t.Date).FirstOrDefault()?.Date;
            int count = Store.Import(selectedStatementId, acceptWarnings);
            selectedStatementId = "";
            if (first.HasValue) { monthInput = new DateTime(first.Value.Year, first.Value.Month, 1); MonthChanged(); } else Refresh();
            Notify($"Imported {count} transactions. Open Transactions to review categories, and Income to approve deposits.");
        }
        catch (Exception ex) { Notify(ex.Message, true); }
    }
    private void EditTransaction(Transaction t) => OpenEditor(t, false);
    private void EditDraft(Transaction t) => OpenEditor(t, true);
    /// <summary>
    /// The editor works on a copy, so cancelling leaves state untouched. Manual rows with no
    /// MoneyIn take a direction from their kind. Income rules are remembered by default, merchant
    /// rules are not.
    /// </summary>
    private void OpenEditor(Transaction t, bool draft) { customSubscription = false; editing = BudgetState.Copy(t); if (TransactionFlow.IsManual(editing)) editing.MoneyIn ??= TransactionFlow.KindDirection(editing.Kind); isNew = false; isDraft = draft; rememberMerchant = false; rememberIncome = true; editError = ""; bulkSelected = []; }
    /// <summary>
    /// The buyer is the first non-archived member, or "Unassigned". The date is the viewed month's
    /// date, and a fresh 32-hex-digit SourceKey is set.
    /// </summary>
    private void NewTransaction() { customSubscription = false; editing = new Transaction { MoneyIn = false, Buyer = state.Members.FirstOrDefault(m => !m.Archived)?.Name ?? "Unassigned", Date = DateOnly.FromDateTime(monthInput), Account = "Manual", SourceKey = Guid.NewGuid().ToString("N") }; isNew = true; isDraft = false; editError = ""; rememberMerchant = rememberIncome = false; bulkSelected = []; }
    private void NewIncome() { NewTransaction(); editing!.Kind = TransactionKind.Income; editing.MoneyIn = true; }
    /// <summary>
    /// Bulk rows and rule remembering apply only to existing rows. The deposit check decides which
    /// remember flag is used. A failure goes to editError, so the editor stays open with the
    /// entered values.
    /// </summary>
    private void SaveTransaction()
    {
        if (editing is null) return;
        try
        {
            var edit = BudgetState.Copy(editing);
            var selected = CanBulk ? bulkSelected.ToArray() : [];
            bool remember = !isNew && (BudgetOperations.IsDeposit(edit) ? rememberIncome : rememberMerchant);
            // Both the edit and its optional rule/backfill commit in one state revision.
            Store.Update(s => { BudgetOperations.SaveEdit(s, edit, isNew, selected, remember); }, state.Revision);
            editing = null; bulkSelected.Clear();
            // The count is the bulk selection plus the edited row itself.
            Refresh(); Notify($"Saved {selected.Length + 1} transaction(s). Affected monthly budgets updated immediately.");
        }
        catch (Exception ex) { editError = ex.Message; }
    }
    /// <summary>
    /// Only prepares the editor as income; nothing is stored until SaveTransaction.
    /// </summary>
    private void ApproveIncome(Transaction t) { OpenEditor(t, false); editing!.Kind = TransactionKind.Income; editing.MoneyIn = true; }
    private void RemoveIncomeRule(IncomeRule rule) => Act(() => Store.Update(s => s.IncomeRules.RemoveAll(r => r.Key == rule.Key), state.Revision), "Default removed. Future matching deposits will need approval.");
    private void RemoveMerchantRule(MerchantRule rule) => Act(() => Store.Update(s => s.MerchantRules.RemoveAll(r => r.Key == rule.Key)), "Merchant preference removed.");
    /// <summary>
    /// Comparing the normalized color skips a write when nothing changed. After storing, the local
    /// category and revision are updated in place instead of calling Refresh.
    /// </summary>
    private void SaveBudgetColor(Category category, string color)
    {
        try
        {
            string normalized = BudgetColor.Normalize(color);
            if (category.Color == normalized) return;
            Store.Update(s =>
            {
                var saved = s.Categories.Single(c => c.Name == category.Name);
                saved.Color = normalized;
            }, state.Revision);
            category.Color = normalized; state.Revision++;
            Notify($"Color saved for {category.Name} across all months.");
        }
        catch (Exception ex) { Notify(ex.Message, true); }
    }
    /// <summary>
    /// Copies each in-memory category's settings onto the stored category with the same name.
    /// Single throws when a name is missing or duplicated, which aborts the whole save. Allocations
    /// are written only for special monthly categories under a calendar schedule, keyed by period
    /// start such as "2024-03".
    /// </summary>
    private void SavePlan()
        => Act(() => Store.Update(s =>
        {
            PersistBudgetPlan(s);
            foreach (var c in state.Categories)
            {
                var saved = s.Categories.Single(x => x.Name == c.Name);
                saved.IgnoreInOutcome = c.IgnoreInOutcome;
                saved.Group = c.Group;
                saved.Color = BudgetColor.Normalize(c.Color);
                saved.MinimumGoal = c.MinimumGoal;
                if (c.Special && c.IncludeMonthly && state.Schedule.Frequency == "calendar") saved.Allocations[ViewedPeriod.Start.ToString("yyyy-MM")] = plan.Targets[c.Name];
            }
        }, state.Revision), "Budget saved for " + PeriodLabel + ".");
    private void AddCategory()
    {
        // Names of 1–60 characters after trimming.
        string name = newCategory.Trim();
        if (name.Length == 0 || name.Length > 60) { Notify("Enter a category name of 1–60 characters.", true); return; }
        Act(() => { Store.Update(s =>
        {
            // The case-insensitive duplicate check runs inside the update, against the stored
            // categories.
            if (s.Categories.Any(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase))) throw new InvalidOperationException("That category already exists.");
            // Group is "Spending" when that group exists, otherwise the first group, otherwise
            // "Spending". Only special categories keep a total target.
            s.Categories.Add(new Category { Name = name, Group = GroupOperations.Names(s).Contains("Spending") ? "Spending" : GroupOperations.Names(s).FirstOrDefault() ?? "Spending", Special = newSpecial, IncludeMonthly = newIncludeMonthly, TotalTarget = newSpecial ? newSpecialTotal : 0, Starts = DateOnly.FromDateTime(newSpecialStart), Ends = DateOnly.FromDateTime(newSpecialEnd) });
            PersistBudgetPlan(s);
        }, state.Revision);
            // Cleared only once the category is stored, so a refused name stays in the form.
            newCategory = ""; newSpecial = newIncludeMonthly = false; newSpecialTotal = default; }, "Category added.");
    }
    private async Task Restore(InputFileChangeEventArgs e)
    {
        // Does nothing unless the user confirmed. The backup may be up to 300 MiB, and
        // confirmRestore resets only after a successful restore.
        if (!confirmRestore) return;
        try { using var ms = new MemoryStream(); await e.File.OpenReadStream(300 * 1024 * 1024).CopyToAsync(ms); Store.Restore(ms.ToArray()); Refresh(); confirmRestore = false; Notify("Backup restored. A recovery copy of the previous data was saved locally."); }
        catch (Exception ex) { Notify(ex.Message, true); }
    }
    private void ScanSummaryCopies()
    {
        try
        {
            Refresh();
            // Use the same snapshot revision for preview and deletion so another
            // tab cannot make the confirmation apply to different rows.
            summaryRevision = state.Revision;
            summaryCopies = Store.PreviewSummaryDuplicates();
        }
        catch (Exception ex) { Notify(ex.Message, true); }
    }
    private void RemoveSummaryCopies()
    {
        try
        {
            // Removes exactly the previewed duplicate ids. This requires ScanSummaryCopies to have
            // run first.
            int removed = Store.RemoveSummaryDuplicates([.. summaryCopies!.Select(t => t.DuplicateId)], summaryRevision);
            summaryCopies = null; Refresh();
            Notify($"Removed {removed} summary copies. Originals and edits were kept. Removed rows are available in Deleted transactions; a backup was saved.");
        }
        catch (Exception ex) { Notify(ex.Message, true); }
    }
    /// <summary>
    /// Keeps the PDF bytes so a later replace needs no second upload.
    /// </summary>
    private record PendingPdf(byte[] Bytes, string Name, Statement Existing);
    /// <summary>
    /// When several files import, the selection ends on the last successful one.
    /// </summary>
    private async Task AddUploadedPdf(byte[] bytes, string name)
    {
        // PDF import can be CPU-intensive. Run it off the Blazor sync context to
        // keep the loading state responsive.
        try { selectedStatementId = (await Task.Run(() => Store.AddStatement(bytes, name))).Id; }
        catch (StatementUploadConflict conflict) { uploadConflicts.Enqueue(new(bytes, name, conflict.Existing)); }
    }
    /// <summary>
    /// Drops the oldest conflict.
    /// </summary>
    private void SkipUploadConflict() => uploadConflicts.Dequeue();
    /// <summary>
    /// The conflict is removed only after the replace succeeds, so a failure leaves it queued to
    /// retry.
    /// </summary>
    private void ReplaceUploadConflict()
    {
        var pending = uploadConflicts.Peek();
        try
        {
            var statement = Store.ReplaceStatementPdf(pending.Existing.Id, pending.Bytes, pending.Name, state.Revision);
            selectedStatementId = statement.Id;
            uploadConflicts.Dequeue(); Refresh();
            Notify("PDF replaced. Review the extracted rows; existing transactions and edits were kept, and exact transaction duplicates will be skipped.");
        }
        catch (Exception ex) { Notify(ex.Message, true); }
    }
    private void ResetBulk() => bulkSelected.Clear();
    /// <summary>
    /// Looks up the stored version of the row being edited by Id.
    /// </summary>
    private Transaction? OriginalEditing => editing is null ? null : BudgetOperations.AllRows(state).FirstOrDefault(t => t.Id == editing.Id);
    /// <summary>
    /// Bulk editing needs an existing stored row whose kind is unchanged, or which is a deposit
    /// both before and after the edit.
    /// </summary>
    private bool CanBulk => !isNew && editing is not null && OriginalEditing is not null && (BudgetOperations.IsDeposit(editing) && BudgetOperations.IsDeposit(OriginalEditing) || editing.Kind == OriginalEditing.Kind);
    private List<Transaction> BulkMatches => CanBulk ? BudgetOperations.Matches(state, OriginalEditing!) : [];
    private int UncategorizedCount => state.Transactions.Count(t => t.Kind == TransactionKind.Expense && t.Category == "Uncategorized");
    private void FindUncategorized()
    {
        // Switches tab directly, without CanLeaveBudget, and resets every filter to show
        // uncategorized expenses across all months from page 1.
        activeTab = "Transactions"; dateTo = dateFrom = null; accountFilter = sourceFilter = ""; allMonths = needsCategory = true;
        search = buyerFilter = categoryFilter = kindFilter = editFilter = ""; reviewOnly = false;
        maximumAmount = minimumAmount = null; transactionView.Page = 1;
    }
    private void ClearFilters()
    {
        // allMonths is left as it was.
        dateTo = dateFrom = null; accountFilter = sourceFilter = ""; search = buyerFilter = categoryFilter = kindFilter = editFilter = "";
        reviewOnly = needsCategory = false;
        maximumAmount = minimumAmount = null; transactionView.Page = 1;
    }
    private void UndoBulk() => Act(() => Store.Update(BudgetOperations.UndoBulk, state.Revision), "Bulk edit undone. Previous transaction values and any changed future-import rule were restored.");
    private void RulesChanged()
    {
        Refresh(); Notify("Saved rules updated. Existing transactions are unchanged.");
    }

    private async Task OpenCategory(string source)
    {
        if (!await CanLeaveBudget()) return;
        // Starts in rename mode with the destination set to the source category.
        Refresh(); categorySource = source; categoryDestination = source; categoryMode = "rename"; moveCategoryBudget = false; createDestination = false; categoryError = "";
    }
    /// <summary>
    /// A new mode starts with an empty destination.
    /// </summary>
    private void CategoryModeChanged() { categoryDestination = ""; createDestination = false; }
}
