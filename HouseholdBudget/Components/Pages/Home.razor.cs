/*
 * Runs the main page's tabs. It holds the last-read budget state and a working month plan, and
 * sends each change through Store.Update with the revision of the state it last read, then calls
 * Refresh and Notify. Unsaved budget edits are found by comparing a JSON fingerprint of the plan
 * and category settings with budgetBaseline. Period shifts, month changes, tutorial moves, opening
 * the schedule and in-app navigation ask the browser's confirm dialog first while those differ.
 * Plans are kept per month for calendar schedules and per range key otherwise. Transaction
 * selection, filter chips, budget ordering, purchase-total choices and the tutorial are handled
 * here too.
 */
using HouseholdBudget.Domain;
using HouseholdBudget.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.JSInterop;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace HouseholdBudget.Components.Pages;

public partial class Home : ComponentBase
{
    /// <summary>
    /// Blazor sets injected properties before the component runs, so the null! initializers only
    /// silence nullable warnings.
    /// </summary>
    [Inject] private BudgetStore Store { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private PlaidSandboxService Plaid { get; set; } = null!;
    /// <summary>
    /// The last snapshot read from the store; its Revision is passed with every Store.Update call
    /// made here.
    /// </summary>
    private BudgetState state = new();
    /// <summary>
    /// Working targets and percentages for the viewed period, edited in place until
    /// PersistBudgetPlan stores a copy into a state.
    /// </summary>
    private MonthPlan plan = new();
    private readonly string[] tabs = ["Statements", "Transactions", "Budgets", "Outcome", "Income", "Accounts", "Settings"];
    private string activeTab = "Statements";
    private DateTime monthInput = DateTime.Today;
    private DateOnly periodReference = DateOnly.FromDateTime(DateTime.Today);
    private BudgetSchedule scheduleDraft = new();
    /// <summary>
    /// Empty means no baseline has been taken, and BudgetDirty is then false whatever the plan
    /// holds.
    /// </summary>
    private string budgetBaseline = "";
    private string message = "", editError = "", categoryError = "", managementError = "", selectionError = "";
    private string search = "", buyerFilter = "", kindFilter = "", accountFilter = "", sourceFilter = "", editFilter = "", categoryFilter = "";
    private string selectedStatementId = "", removeStatementId = "", pdfRemovalId = "", categorySource = "", categoryDestination = "", categoryMode = "rename";
    private string selectionAction = "", bulkCategory = "", draggedBudget = "", newCategory = "";
    private DateTime newSpecialStart = DateTime.Today, newSpecialEnd = DateTime.Today;
    /// <summary>
    /// Sets of transaction ids, so adding an id twice has no effect.
    /// </summary>
    private HashSet<string> selectedTransactions = [], bulkSelected = [];
    private readonly GridState transactionView = new();
    private Dictionary<string, bool> purchaseBudgetSelection = [];
    private readonly Queue<PendingPdf> uploadConflicts = new();
    /// <summary>
    /// One step per tab, in tab order; each step opens its tab.
    /// </summary>
    private readonly (string Tab, string Title, string Body)[] tutorial =
    [
        ("Statements", "Start with your statements", "Upload MACU, USAA or American Express PDFs. Review each import, fix anything that looks wrong, then import it."),
        ("Transactions", "Check the details", "Search and filter every transaction, fix categories and buyers, and let Tallywoven remember a merchant for next time."),
        ("Budgets", "Make a plan", "Set a fixed amount or a share of expected income for each category, then save the budget for this period."),
        ("Outcome", "See the bigger picture", "Compare spending with your plan, see where the money went and how each of you contributed."),
        ("Income", "Approve your income", "Classify deposits as income or non-income, and save a rule so matching deposits are handled for you."),
        ("Accounts", "Know your balances", "See statement balances, who owns each account, and set goals for your savings."),
        ("Settings", "Make it yours", "Add people, groups, templates and rules, restore deleted transactions, and download a backup.")
    ];
    private DateOnly? dateFrom, dateTo;
    private bool includeProtected;
    private bool selectionReview;
    private int tutorialStep;
    private bool tutorialOpen;
    /// <summary>
    /// Read only while the schedule frequency is "custom"; null falls back to the range computed
    /// from periodReference.
    /// </summary>
    private BudgetRange? customView;
    private bool editSchedule;
    private bool customSubscription;
    private bool purchaseBudgetsOpen;
    private bool busy, isError, reviewOnly, acceptWarnings, confirmRestore, isNew, isDraft, rememberMerchant, rememberIncome;
    private Transaction? editing;
    private List<SummaryDuplicate>? summaryCopies;
    private long summaryRevision;
    private bool allMonths, needsCategory;
    private decimal? minimumAmount, maximumAmount;
    private bool moveCategoryBudget;
    private bool createDestination;
    private bool newSpecial, newIncludeMonthly;
    private decimal newSpecialTotal;
    private bool selectionMode;

    /// <summary>
    /// Recomputed on each access, so changing periodReference, customView or the schedule moves
    /// every period-based value at once.
    /// </summary>
    private BudgetRange ViewedPeriod =>
        state.Schedule.Frequency == "custom" && customView is not null
            ? customView
            : BudgetPeriods.Range(state.Schedule, periodReference);
    private string PeriodLabel => $"{ViewedPeriod.Start:MMM d, yyyy} – {ViewedPeriod.End:MMM d, yyyy}";
    private decimal BudgetProgress(Category c, string? buyer = null) => BudgetPeriods.Progress(state, c, ViewedPeriod, buyer);
    /// <summary>
    /// Special categories under a non-calendar schedule read their target straight from
    /// plan.Targets, giving 0 when the name is missing; all others go through BudgetMath.Target.
    /// </summary>
    private decimal BudgetTarget(Category c) =>
        c.Special && state.Schedule.Frequency != "calendar" ? plan.Targets.GetValueOrDefault(c.Name) : BudgetMath.Target(plan, c);

    private void LoadBudgetPlan()
    {
        // TryAdd below fills only names the loaded plan lacks, so saved targets win over defaults.
        // A special category takes its allocation for the period start's yyyy-MM key, or 0 if it
        // has none.
        plan = BudgetPeriods.Plan(state, ViewedPeriod);
        foreach (var category in state.Categories)
            plan.Targets.TryAdd(category.Name, category.Special
                ? category.Allocations.GetValueOrDefault(ViewedPeriod.Start.ToString("yyyy-MM"))
                : category.DefaultBudget);
    }

    /// <summary>
    /// A positive direction moves forward; zero or a negative value moves back.
    /// </summary>
    private async Task ShiftPeriod(int direction)
    {
        if (!await CanLeaveBudget()) return;

        // For non-custom schedules the reference date moves to the day after the end or the day
        // before the start, and ViewedPeriod derives the neighbouring range from it.
        var range = ViewedPeriod;
        if (state.Schedule.Frequency == "custom")
        {
            // Inclusive day count: a range starting on day 1 and ending on day 14 gives 14.
            var span = range.End.DayNumber - range.Start.DayNumber + 1;
            // Saved custom ranges come from PeriodPlans keys of the form start/end; keys that
            // don't split into exactly two parts are skipped.
            var ranges = state.PeriodPlans.Keys.Select(k => k.Split('/'))
            .Where(parts => parts.Length == 2)
            .Select(parts => new BudgetRange(DateOnly.Parse(parts[0]), DateOnly.Parse(parts[1])));

            // Uses the nearest saved range on that side. If there is none, it builds an adjacent
            // range of the same span. With span 14, going back gives Start-14 through Start-1 and
            // going forward gives End+1 through End+14.
            customView = direction <= 0
            ? ranges.Where(r => r.Start < range.Start).OrderByDescending(r => r.Start).FirstOrDefault() ?? new(range.Start.AddDays(-span), range.Start.AddDays(-1))
            : ranges.Where(r => r.Start > range.Start).OrderBy(r => r.Start).FirstOrDefault() ?? new(range.End.AddDays(1), range.End.AddDays(span));
        }
        else
            periodReference = direction > 0 ? range.End.AddDays(1) : range.Start.AddDays(-1);

        Refresh();
    }

    private async Task OpenSchedule()
    {
        if (!await CanLeaveBudget()) return;
        Refresh();
        // The dialog edits a copy, so cancelling leaves state.Schedule untouched.
        scheduleDraft = BudgetState.Copy(state.Schedule);
        if (scheduleDraft.Frequency == "custom")
        {
            // For custom schedules the draft starts from the range on screen, not from the stored
            // anchor.
            scheduleDraft.Anchor = ViewedPeriod.Start;
            scheduleDraft.CustomEnd = ViewedPeriod.End;
        }
        editSchedule = true;
    }
    private void SaveSchedule()
    {
        try
        {
            // The range is computed from the draft and the current periodReference before the
            // update, so it is the period the new schedule will show.
            var range = BudgetPeriods.Range(scheduleDraft, periodReference);
            Store.Update(s =>
            {
                // Read before the schedule is overwritten so a switch to calendar can be detected.
                var wasCalendar = s.Schedule.Frequency == "calendar";
                s.Schedule = BudgetState.Copy(scheduleDraft);
                // Per-category schedule overrides are cleared so every budget follows the new
                // shared schedule.
                foreach (var category in s.Categories) category.Schedule = null;
                // A plan for the new range is seeded from the working plan only when none exists
                // for its key, so saved period plans are not overwritten.
                if (s.Schedule.Frequency != "calendar" && !s.PeriodPlans.ContainsKey(range.Key))
                {
                    var seed = BudgetState.Copy(plan);
                    seed.Month = range.Start.ToString("yyyy-MM");
                    s.PeriodPlans[range.Key] = seed;
                }
                // Switching from a non-calendar schedule to calendar replaces that month's plan
                // with the working plan.
                if (s.Schedule.Frequency == "calendar" && !wasCalendar)
                {
                    var kept = BudgetState.Copy(plan);
                    kept.Month = range.Start.ToString("yyyy-MM");
                    s.Plans.RemoveAll(p => p.Month == kept.Month); s.Plans.Add(kept);
                }
            }, state.Revision);
            // Cleared so ViewedPeriod recomputes from the new schedule rather than a range picked
            // under the old one.
            customView = null;
            editSchedule = false; Refresh();
            Notify("Reset schedule saved for all budgets. Amounts were not prorated.", false);
        }
        catch (Exception ex) { Notify(ex.Message, true); }
    }

    /// <summary>
    /// Writes into the state handed in, not into state. Calendar schedules key plans by the period
    /// start's month; other schedules key them by ViewedPeriod.Key.
    /// </summary>
    private void PersistBudgetPlan(BudgetState s)
    {
        if (state.Schedule.Frequency == "calendar")
        {
            // Removing before adding leaves at most one plan per month.
            s.Plans.RemoveAll(p => p.Month == ViewedPeriod.Start.ToString("yyyy-MM"));
            s.Plans.Add(BudgetState.Copy(plan));
        }
        else
            s.PeriodPlans[ViewedPeriod.Key] = BudgetState.Copy(plan);
    }

    /// <summary>
    /// Categories are sorted by name, so reordering budgets alone never marks the page dirty; only
    /// plan values, group, outcome flag and minimum goal count.
    /// </summary>
    private string BudgetFingerprint() => JsonSerializer.Serialize(new
    {
        plan,
        categories = state.Categories.OrderBy(c => c.Name).Select(c => new { c.Name, c.Group, c.IgnoreInOutcome, c.MinimumGoal })
    });
    /// <summary>
    /// True only on the Budgets tab and only once a baseline has been taken.
    /// </summary>
    private bool BudgetDirty => activeTab == "Budgets" && budgetBaseline.Length > 0 && budgetBaseline != BudgetFingerprint();
    /// <summary>
    /// No dialog appears when nothing is dirty; choosing OK in confirm returns true and lets the
    /// caller continue.
    /// </summary>
    private async Task<bool> CanLeaveBudget() =>
        !BudgetDirty || await JS.InvokeAsync<bool>("confirm", "Leave without saving your budget changes? Choose Cancel to stay and save your budget.");
    private async Task CheckNavigation(LocationChangingContext context)
    {
        // Cancelling the dialog keeps the user on the page with edits intact.
        if (!await CanLeaveBudget()) context.PreventNavigation();
    }
    private async Task SetMonth(DateTime value)
    {
        // monthInput changes only after the user allows leaving.
        if (!await CanLeaveBudget()) return;
        monthInput = value;
        MonthChanged();
    }

    private string SubscriptionPreset
    {
        // Reports "monthly" or "yearly" only for an interval of 1 in months or years; anything
        // else, or an explicit custom choice, reads as "custom".
        get => !customSubscription && editing?.RecurrenceInterval == 1 ? editing.RecurrenceUnit == "months" ? "monthly" : editing.RecurrenceUnit == "years" ? "yearly" : "custom" : "custom";
        set
        {
            customSubscription = value == "custom";
            // Picking monthly or yearly forces an interval of 1. Picking custom leaves the
            // interval and unit as they were for hand editing.
            if (!customSubscription && editing != null)
            {
                editing.RecurrenceInterval = 1;
                editing.RecurrenceUnit = value == "yearly" ? "years" : "months";
            }
        }
    }

    /// <summary>
    /// Empty when nothing is being edited or its direction is unset.
    /// </summary>
    private string ManualDirection => editing?.MoneyIn == true ? "in" : editing?.MoneyIn == false ? "out" : "";

    private void ChangeManualDirection(string value)
    {
        // Only manual transactions may change direction.
        if (editing == null || !TransactionFlow.IsManual(editing)) return;
        editing.MoneyIn = value == "in" ? true : value == "out" ? false : null;
        // If the chosen direction contradicts the kind's direction, the kind is replaced: money in
        // becomes Income, money out becomes Expense. Kinds with no direction are kept.
        if (editing.MoneyIn is bool moneyIn && TransactionFlow.KindDirection(editing.Kind) is bool kindMoneyIn && moneyIn != kindMoneyIn)
            editing.Kind = moneyIn ? TransactionKind.Income : TransactionKind.Expense;
        // Only expenses keep the subscription flag.
        if (editing != null && editing.Kind != TransactionKind.Expense) editing.Subscription = false;
        ResetBulk();
    }

    private void TransactionTypeChanged()
    {
        // The reverse sync: a kind with a direction sets MoneyIn on manual transactions.
        if (editing != null && TransactionFlow.IsManual(editing) && TransactionFlow.KindDirection(editing.Kind) is bool isMoneyIn)
            editing.MoneyIn = isMoneyIn;
        if (editing != null && editing.Kind != TransactionKind.Expense)
            editing.Subscription = false;
        ResetBulk();
    }

    private void DropBudget(string target)
    {
        // The drag source is cleared first, so an ignored or failed drop leaves no stale source
        // behind.
        var source = draggedBudget; draggedBudget = "";
        if (source.Length == 0 || source == target) return;
        try
        {
            // After the store update the same move is applied to local state, and the store's new
            // revision is taken so later updates pass a current one.
            Store.Update(s => BudgetOrdering.MoveCategory(s, source, target), state.Revision);
            BudgetOrdering.MoveCategory(state, source, target); state.Categories = BudgetOrdering.Categories(state);
            state.Revision = Store.Read().Revision; Notify("Budget order saved.", false);
        }
        catch (Exception ex) { Notify(ex.Message, true); }
    }

    private void MoveBudgetByKey(string source, string key)
    {
        // Only arrow up and down reorder; other keys are ignored.
        if (key is not ("ArrowUp" or "ArrowDown")) return;
        var names = state.Categories.Where(BudgetMath.Monthly).Select(c => c.Name).ToList();
        // With monthly names A, B, C, ArrowUp on B targets index 0 (A); ArrowUp on A gives -1 and
        // is ignored.
        var target = names.IndexOf(source) + (key == "ArrowUp" ? -1 : 1);
        if (target < 0 || target >= names.Count) return;
        draggedBudget = source; DropBudget(names[target]);
    }
    private void DeletePdf(string id)
    {
        // The selection is cleared only if it pointed at the deleted statement; resetting
        // pdfRemovalId closes the confirmation.
        try { Store.DeleteStatementPdf(id, state.Revision); if (selectedStatementId == id) selectedStatementId = ""; pdfRemovalId = ""; Refresh(); Notify("PDF permanently deleted. Imported transactions and balances were kept.", false); }
        catch (Exception ex) { Notify(ex.Message, true); }
    }
    private void SetBudgetMethod(Category category, string method)
    {
        // Percent mode keeps an existing percentage or starts at 10. Fixed mode stores the
        // currently computed target as the fixed amount, so the figure shown doesn't jump.
        if (method == "percent") plan.IncomePercentages[category.Name] = BudgetMath.IncomePercentage(plan, category) ?? 10;
        else { plan.Targets[category.Name] = BudgetMath.Target(plan, category); plan.IncomePercentages[category.Name] = null; }
    }
    private void SetIncomePercentage(Category category, string value)
    {
        // Parsed with invariant culture and 0 to 100 inclusive: "12.5" is stored, while "150" or
        // "abc" leave the plan unchanged and show an error.
        if (decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var amount) && amount is >= 0 and <= 100)
            plan.IncomePercentages[category.Name] = amount;
        else { message = "Enter an income percentage between 0 and 100."; isError = true; }
    }

    /// <summary>
    /// Includes names found only on transactions, not just defined categories, each once and
    /// sorted.
    /// </summary>
    private IEnumerable<string> PurchaseBudgetNames => state.Categories.Select(c => c.Name).Concat(state.Transactions.Select(t => t.Category)).Distinct().OrderBy(n => n);
    private void OpenPurchaseBudgets() { purchaseBudgetSelection = PurchaseBudgetNames.ToDictionary(n => n, n => BudgetMath.IncludeInPurchases(state, n)); purchaseBudgetsOpen = true; }
    /// <summary>
    /// Defaults include every name except categories flagged IgnoreInOutcome; nothing is saved
    /// until SavePurchaseBudgets.
    /// </summary>
    private void ResetPurchaseBudgets() { purchaseBudgetSelection = PurchaseBudgetNames.ToDictionary(n => n, n => !state.Categories.Any(c => c.Name == n && c.IgnoreInOutcome)); }
    private void SavePurchaseBudgets()
    {
        // The store receives a new dictionary built from the selection, not the dialog's own
        // instance.
        try { Store.Update(s => s.PurchaseTotalBudgets = new(purchaseBudgetSelection), state.Revision); purchaseBudgetsOpen = false; Refresh(); Notify("Purchases totals updated for your selected budgets.", false); }
        catch (Exception ex) { Notify(ex.Message, true); }
    }

    /// <summary>
    /// Invariant culture keeps the key as yyyy-MM whatever the server culture.
    /// </summary>
    private string Month => monthInput.ToString("yyyy-MM", CultureInfo.InvariantCulture);
    private string MonthLabel => monthInput.ToString("MMMM yyyy", CultureInfo.GetCultureInfo("en-US"));
    /// <summary>
    /// The Income tab uses the default arm, as does any unknown tab.
    /// </summary>
    private string Title => activeTab switch
    {
        "Statements" => "Bring it all together.",
        "Transactions" => "The everyday details.",
        "Budgets" => "A plan that’s ours.",
        "Accounts" => "Your accounts, together.",
        "Settings" => "Make yourself at home.",
        "Outcome" => "The bigger picture.",
        _ => "What’s coming in."
    };
    private string Subtitle => activeTab switch
    {
        "Statements" => "Your accounts. One shared view of your money.",
        "Transactions" => "Every purchase, every adjustment, all in one place.",
        "Budgets" => "Set shared targets and see how each of you contributes.",
        "Accounts" => "Balances, ownership, and statement history.",
        "Settings" => "Your rules, your records, and a little guidance.",
        "Outcome" => "Understand this month’s spending, together.",
        _ => "Review deposits and keep your income picture accurate."
    };

    /// <summary>
    /// Only statements not yet imported can be selected for review.
    /// </summary>
    private Statement? SelectedStatement => state.Statements.FirstOrDefault(s => s.Id == selectedStatementId && !s.Imported);

    private void ProtectedChanged()
    {
        // Excluding protected rows drops every manually edited transaction from the current
        // selection.
        if (!includeProtected) selectedTransactions.ExceptWith(state.Transactions.Where(t => t.ManuallyEdited).Select(t => t.Id));
    }
    /// <summary>
    /// Each chip pairs its label with the action that clears that one filter.
    /// </summary>
    private sealed record FilterChip(string Label, Action Clear);
    private List<FilterChip> FilterChips
    {
        get
        {
            List<FilterChip> chips = [];
            if (allMonths) chips.Add(new("All months", () => allMonths = false));
            if (dateFrom is not null) chips.Add(new($"From {dateFrom:MMM d, yyyy}", () => dateFrom = null));
            if (dateTo is not null) chips.Add(new($"Through {dateTo:MMM d, yyyy}", () => dateTo = null));
            if (buyerFilter != "") chips.Add(new(buyerFilter, () => buyerFilter = ""));
            if (categoryFilter != "") chips.Add(new(categoryFilter, () => categoryFilter = ""));
            // kindFilter holds an enum name; Enum.Parse throws if it isn't one.
            if (kindFilter != "") chips.Add(new(KindLabel(Enum.Parse<TransactionKind>(kindFilter)), () => kindFilter = ""));
            if (accountFilter != "") chips.Add(new(accountFilter, () => accountFilter = ""));
            // "manual" shows as Custom; otherwise the statement's file name, or "Statement" if the
            // id is not found.
            if (sourceFilter != "") chips.Add(new(sourceFilter == "manual" ? "Custom" : state.Statements.FirstOrDefault(s => s.Id == sourceFilter)?.FileName ?? "Statement", () => sourceFilter = ""));
            if (minimumAmount is not null) chips.Add(new($"At least {minimumAmount:C2}", () => minimumAmount = null));
            if (maximumAmount is not null) chips.Add(new($"At most {maximumAmount:C2}", () => maximumAmount = null));
            if (editFilter != "") chips.Add(new(editFilter == "edited" ? "Manually edited" : "Unedited", () => editFilter = ""));
            if (reviewOnly) chips.Add(new("Needs review", () => reviewOnly = false));
            if (needsCategory) chips.Add(new("Uncategorized", () => needsCategory = false));
            return chips;
        }
    }
    /// <summary>
    /// Builds the full chip list just to count it.
    /// </summary>
    private int ActiveFilterCount => FilterChips.Count;
    private List<Transaction> Chosen => state.Transactions.Where(t => selectedTransactions.Contains(t.Id)).ToList();
    /// <summary>
    /// HashSet.Add returns false when the id is already present, which turns the call into a
    /// toggle.
    /// </summary>
    private void ToggleSelection(string id) { if (!selectedTransactions.Add(id)) selectedTransactions.Remove(id); }
    private void SelectFiltered()
    {
        // Only adds ids; manually edited rows are skipped unless protected rows are included.
        foreach (var transaction in FilteredTransactions.Where(t => !t.ManuallyEdited || includeProtected)) selectedTransactions.Add(transaction.Id);
    }
    private void SelectPage()
    {
        // Pages hold 25 rows and Page starts at 1, so page 2 skips 25 and takes 25, using the same
        // sort as the grid.
        foreach (var transaction in TransactionOrder.Sort(FilteredTransactions, transactionView).Skip((transactionView.Page - 1) * 25).Take(25).Where(t => !t.ManuallyEdited || includeProtected)) selectedTransactions.Add(transaction.Id);
    }
    private void BeginSelectionReview(string action) { selectionAction = action; selectionError = ""; selectionReview = true; }
    private void ApplySelection()
    {
        try
        {
            // Counted before the selection is cleared so the message reports it.
            var count = selectedTransactions.Count;
            // "delete" deletes; any other action categorizes with bulkCategory.
            Store.Update(s => { if (selectionAction == "delete") DeletionOperations.Delete(s, selectedTransactions); else SelectionOperations.Categorize(s, selectedTransactions, bulkCategory); }, state.Revision);
            selectedTransactions.Clear(); selectionReview = selectionMode = false;
            Refresh();
            Notify(selectionAction == "delete" ? $"Moved {count} transactions to Deleted in Settings." : $"Updated {count} purchases. Future merchant rules are unchanged.", false);
        }
        catch (Exception exception) { selectionError = exception.Message; }
    }
    private void StartTutorial()
    {
        try
        {
            // The acknowledgement is stored first; if that update throws, the tutorial does not
            // open.
            Store.Update(s => s.TutorialAcknowledged = true, state.Revision); Refresh();
            tutorialStep = 0; tutorialOpen = true; activeTab = tutorial[0].Tab;
        }
        catch (Exception exception) { Notify(exception.Message, true); }
    }
    private async Task TutorialMove(int delta)
    {
        if (!await CanLeaveBudget()) return;
        // Clamped to the step range: moving forward from the last of the 7 steps stays on it.
        tutorialStep = Math.Clamp(tutorialStep + delta, 0, tutorial.Length - 1); activeTab = tutorial[tutorialStep].Tab; Refresh();
    }
    private void EndTutorial() => tutorialOpen = false;

    private void SettingsChanged()
    {
        // With nothing unsaved a plain reload is enough.
        if (!BudgetDirty) { Refresh(); return; }
        // Unsaved work is captured before Refresh replaces the plan, categories and baseline, so
        // it can be restored afterwards.
        var plan = this.plan; var categories = state.Categories; var baseline = budgetBaseline; Refresh();
        // A budget added meanwhile (such as a new special budget) takes its target from the fresh plan.
        foreach (var target in this.plan.Targets) plan.Targets.TryAdd(target.Key, target.Value);
        this.plan = plan;
        // Fresh categories get the edited group, minimum goal and outcome flag back by name;
        // categories that didn't exist before keep their fresh values.
        foreach (var category in state.Categories)
        {
            var changed = categories.FirstOrDefault(c => c.Name == category.Name);
            if (changed != null) { category.Group = changed.Group; category.MinimumGoal = changed.MinimumGoal; category.IgnoreInOutcome = changed.IgnoreInOutcome; }
        }
        // Restoring the old baseline keeps the preserved edits counted as unsaved.
        budgetBaseline = baseline;
    }
}
