/*
 * Shows every known account as a card with its owners, latest reported balance, a savings-goal
 * child component and a balance history, built by hand on a RenderTreeBuilder. The component keeps
 * one BudgetState snapshot read from BudgetStore and re-reads it after each change it makes, then
 * raises Changed so the parent can refresh. Owner edits go through Store.Update with the
 * snapshot's revision, and the statement re-read loops over every statement. An owner dropdown
 * filters the cards by account ownership, and linked-bank and statement balances are merged into
 * one list per account.
 */
using HouseholdBudget.Domain;
using HouseholdBudget.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace HouseholdBudget.Components;

public class AccountOverview : ComponentBase
{
  [Inject] private BudgetStore Store { get; set; } = default!;
  [Inject] private PlaidSandboxService Plaid { get; set; } = default!;

  private BudgetState snapshot = new();
  private string error = "";
  private string owner = "";
  private bool busy;

  [Parameter] public EventCallback Changed { get; set; }

  /// <summary>
  /// Linked-bank balances come first, followed by the balances of each statement in statement
  /// order.
  /// </summary>
  private IEnumerable<AccountBalance> Balances => snapshot.BankBalances.Concat(snapshot.Statements.SelectMany(s => s.Balances));

  /// <summary>
  /// Builds a key-to-name map in three passes, where later passes overwrite earlier names for the
  /// same key. Stored accounts come first, then balance records, then transaction rows. Rows with
  /// an empty account, the literal "Manual" account or a "plaid-sandbox:" source key are skipped,
  /// so they neither add accounts nor rename them.
  /// </summary>
  private Dictionary<string, string> AccountNames {
    get {
      var result = snapshot.Accounts.ToDictionary(a => a.Key, a => a.Name);
      foreach (var balance in Balances) result[balance.AccountKey] = balance.AccountName;
      foreach (var transaction in BudgetOperations.AllRows(snapshot).Where(t => t.Account.Length > 0 && t.Account != "Manual" && !t.SourceKey.StartsWith("plaid-sandbox:"))) result[PeopleOperations.AccountKey(transaction)] = transaction.Account;
      return result;
    }
  }

  /// <summary>
  /// Returns an empty list for a key with no stored account, so unowned accounts simply show no
  /// ticked boxes.
  /// </summary>
  private List<string> Owners(string key) => snapshot.Accounts.FirstOrDefault(a => a.Key == key)?.Owners ?? [];

  protected override void OnInitialized() => snapshot = Store.Read();

  /// <summary>
  /// Null means no balance was reported and renders as "N/A", while zero still renders as a number.
  /// For example, 1234.5 with "USD" gives "1,234.50 USD" under an en-US culture.
  /// </summary>
  private static string Amount(decimal? n, string currency) => n is null ? "N/A" : $"{n.Value:N2} {currency}";

  /// <summary>
  /// Called by an AccountGoal child after it saves, so this card set and the parent both pick up
  /// the new state.
  /// </summary>
  private async Task GoalChanged() { snapshot = Store.Read(); await Changed.InvokeAsync(); }

  /// <summary>
  /// Re-parses balances from every stored statement one at a time. A failure on one statement is
  /// recorded and does not stop the others. With three statements where one throws, the notice
  /// reads "Re-read 2 statements..." followed by that file's error.
  /// </summary>
  private async Task ReadBalances() {
    busy = true; error = "";
    // Yields so Blazor renders once with busy set, disabling the button before the synchronous
    // loop runs.
    await Task.Yield();
    var refreshed = 0; var failures = new List<string>();
    foreach (var statement in snapshot.Statements) {
      try { Store.RefreshStatementBalances(statement.Id); refreshed++; }
      catch (Exception e) { failures.Add($"{statement.FileName}: {e.Message}"); }
    }
    snapshot = Store.Read();
    // The result message is stored in error and always shown in the alert area, even when nothing
    // failed.
    error = $"Re-read {refreshed} statements. Transaction amounts, categories, and buyers were preserved. " + string.Join(" ", failures);
    busy = false;
    await Changed.InvokeAsync();
  }

  /// <summary>
  /// Adds the account record on first use, keyed by the account key with its display name. Removing
  /// and then re-adding keeps the member at most once in Owners whether it is ticked or unticked.
  /// If Update throws, its message is shown and the old snapshot stays in place.
  /// </summary>
  private async Task SetOwner(string key, string name, string member, bool selected) {
    try {
      Store.Update(s => {
        var account = s.Accounts.FirstOrDefault(a => a.Key == key);
        if (account is null) s.Accounts.Add(account = new BudgetAccount { Key = key, Name = name });
        account.Owners.Remove(member);
        if (selected) account.Owners.Add(member);
      }, snapshot.Revision);
      snapshot = Store.Read(); error = "";
      await Changed.InvokeAsync();
    } catch (Exception e) { error = e.Message; }
  }

  /// <summary>
  /// Sequence numbers are fixed per source position, so loop iterations reuse the same numbers.
  /// </summary>
  protected override void BuildRenderTree(RenderTreeBuilder builder) {
    builder.OpenElement(0, "section");
    builder.AddAttribute(1, "class", "panel account-overview");
    builder.AddMarkupContent(2, "<h2>Accounts &amp; balances</h2>");
    builder.AddMarkupContent(3, "<p class=\"muted\">Ownership is separate from the default transaction buyer. Shared accounts appear once. Balances are reported snapshots, not totals reconstructed from categorized spending.</p>");
    if (Plaid.Enabled) builder.AddMarkupContent(4, "<a href=\"/bank-sandbox\">Sync linked bank balances →</a>");
    if (snapshot.Statements.Count > 0) {
      builder.OpenElement(5, "button");
      builder.AddAttribute(6, "class", "secondary small");
      builder.AddAttribute(7, "disabled", busy);
      builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ReadBalances));
      builder.AddContent(9, "Read balances from existing statements");
      builder.CloseElement();
    }
    if (error.Length > 0) {
      builder.OpenElement(10, "p");
      builder.AddAttribute(11, "role", "alert");
      builder.AddAttribute(12, "class", "notice");
      builder.AddContent(13, error);
      builder.CloseElement();
    }
    builder.OpenElement(14, "label");
    builder.AddContent(15, "Owner filter");
    builder.OpenElement(16, "select");
    builder.AddAttribute(17, "value", BindConverter.FormatValue(owner));
    // The binder writes the selected option's value into owner. A null value becomes empty, which
    // means no filtering.
    builder.AddAttribute(18, "onchange", EventCallback.Factory.CreateBinder(this, value => owner = value ?? "", owner));
    builder.SetUpdatesAttributeName("value");
    builder.OpenElement(19, "option");
    // Adds a value attribute with no content, so "All owners" selects the empty filter.
    builder.AddAttribute(20, "value");
    builder.AddContent(21, "All owners");
    builder.CloseElement();
    foreach (var m in snapshot.Members) {
      // Member options have no value attribute, so the browser submits the option text, which is
      // the member name that Owners lists hold.
      builder.OpenElement(22, "option");
      builder.AddContent(23, m.Name);
      builder.CloseElement();
    }
    builder.CloseElement();
    builder.CloseElement();
    // Each stored account counts once, whatever its number of owners. An account matches when the
    // chosen name is among its owners.
    foreach (var account in AccountNames.Where(a => owner.Length == 0 || Owners(a.Key).Contains(owner))) RenderAccount(builder, account);
    if (AccountNames.Count == 0) builder.AddMarkupContent(24, "<p class=\"notice\">Upload a statement or sync a bank to see accounts here.</p>");
    builder.AddMarkupContent(25, "<p class=\"fine\">N/A means the balance was not provided. A reported zero balance is shown as 0.00. Earlier imports may need their original statement re-read to capture balance data. A positive credit-card balance is money owed. USD and other currencies are shown separately; no currency conversion is applied.</p>");
    builder.CloseElement();
  }

  /// <summary>
  /// Sorts balances newest first by Date and, on equal dates, by RetrievedAt. The first entry is
  /// treated as the latest balance for the summary and the goal.
  /// </summary>
  private void RenderAccount(RenderTreeBuilder builder, KeyValuePair<string, string> account) {
    var balances = Balances.Where(b => b.AccountKey == account.Key).OrderByDescending(b => b.Date).ThenByDescending(b => b.RetrievedAt).ToList();
    var latest = balances.FirstOrDefault();
    builder.OpenElement(0, "article");
    builder.AddAttribute(1, "class", "account-card");
    // Keys the card by account key so the diff matches cards by account when the filter or the
    // list changes.
    builder.SetKey(account.Key);
    builder.OpenElement(2, "h3");
    builder.AddContent(3, account.Value);
    builder.CloseElement();
    builder.AddMarkupContent(4, "\n    ");
    builder.OpenElement(5, "fieldset");
    builder.AddMarkupContent(6, "<legend>Owners · select all that apply</legend>");
    // Archived members stay listed while they still own the account, so they can be unticked.
    foreach (var m in snapshot.Members.Where(m => !m.Archived || Owners(account.Key).Contains(m.Name))) {
      builder.OpenElement(7, "label");
      builder.AddAttribute(8, "class", "check-label");
      builder.OpenElement(9, "input");
      builder.AddAttribute(10, "type", "checkbox");
      builder.AddAttribute(11, "checked", Owners(account.Key).Contains(m.Name));
      // Anything other than a boolean true counts as unticked.
      builder.AddAttribute(12, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetOwner(account.Key, account.Value, m.Name, e.Value is bool b && b)));
      builder.CloseElement();
      builder.AddContent(13, m.Name);
      builder.CloseElement();
    }
    builder.CloseElement();
    if (latest is null) {
      builder.AddMarkupContent(14, "<p class=\"fine\">No reported balance yet. Sync the linked bank or import a supported statement.</p>");
    } else {
      RenderLatest(builder, latest);
    }
    builder.OpenComponent<AccountGoal>(15);
    builder.AddComponentParameter(16, "AccountKey", account.Key);
    builder.AddComponentParameter(17, "AccountName", account.Value);
    builder.AddComponentParameter(18, "Balance", latest);
    builder.AddComponentParameter(19, "Changed", EventCallback.Factory.Create(this, GoalChanged));
    builder.CloseComponent();
    builder.AddMarkupContent(20, "\n    ");
    builder.OpenElement(21, "details");
    builder.AddMarkupContent(22, "<summary>Balance history and statement running balances</summary>");
    builder.OpenElement(23, "div");
    builder.AddAttribute(24, "class", "table-wrap");
    builder.OpenElement(25, "table");
    builder.AddMarkupContent(26, "<thead><tr><th>Date</th><th>Balance</th><th>Source</th></tr></thead>");
    builder.OpenElement(27, "tbody");
    foreach (var balance in balances) {
      builder.OpenElement(28, "tr");
      builder.OpenElement(29, "td");
      builder.AddContent(30, balance.Date);
      builder.CloseElement();
      builder.OpenElement(31, "td");
      builder.AddContent(32, Amount(balance.Current, balance.Currency));
      builder.CloseElement();
      builder.OpenElement(33, "td");
      builder.AddContent(34, balance.Source);
      if (balance.StatementId.Length > 0) {
        builder.OpenElement(35, "a");
        builder.AddAttribute(36, "href", "/statements/" + balance.StatementId);
        builder.AddAttribute(37, "target", "_blank");
        builder.AddMarkupContent(38, "View statement ↗");
        builder.CloseElement();
      }
      builder.CloseElement();
      builder.CloseElement();
    }
    // Running balances printed on statements after individual transactions, newest first by posted
    // date or else transaction date. They use the latest balance's currency, or USD when the
    // account has no balance record.
    foreach (var row in BudgetOperations.AllRows(snapshot).Where(t => PeopleOperations.AccountKey(t) == account.Key && t.BalanceAfter != null).OrderByDescending(t => t.Posted ?? t.Date)) {
      builder.OpenElement(39, "tr");
      builder.OpenElement(40, "td");
      builder.AddContent(41, (row.Posted ?? row.Date).ToString("MMM d, yyyy"));
      builder.CloseElement();
      builder.OpenElement(42, "td");
      builder.AddContent(43, Amount(row.BalanceAfter, latest?.Currency ?? "USD"));
      builder.CloseElement();
      builder.OpenElement(44, "td");
      builder.AddContent(45, row.Merchant);
      builder.AddMarkupContent(46, " · statement-reported after transaction ");
      builder.OpenElement(47, "a");
      builder.AddAttribute(48, "href", $"/statements/{row.StatementId}#page={row.Page}");
      builder.AddAttribute(49, "target", "_blank");
      builder.AddContent(50, "Page ");
      builder.AddContent(51, row.Page);
      builder.AddMarkupContent(52, " ↗");
      builder.CloseElement();
      builder.CloseElement();
      builder.CloseElement();
    }
    // Closes tbody, table, wrapper div, details and then the article, in that order.
    builder.CloseElement();
    builder.CloseElement();
    builder.CloseElement();
    builder.CloseElement();
    builder.CloseElement();
  }

  private static void RenderLatest(RenderTreeBuilder builder, AccountBalance latest) {
    builder.OpenElement(0, "div");
    builder.AddAttribute(1, "class", "pie-totals");
    builder.OpenElement(2, "div");
    builder.OpenElement(3, "small");
    // The Debt flag only changes the label, and the amount itself is shown unchanged.
    builder.AddContent(4, latest.Debt ? "Balance owed" : "Current / closing balance");
    builder.CloseElement();
    builder.OpenElement(5, "strong");
    builder.AddContent(6, Amount(latest.Current, latest.Currency));
    builder.CloseElement();
    builder.CloseElement();
    builder.OpenElement(7, "div");
    builder.AddMarkupContent(8, "<small>Available</small>");
    builder.OpenElement(9, "strong");
    builder.AddContent(10, Amount(latest.Available, latest.Currency));
    builder.CloseElement();
    builder.CloseElement();
    // The credit limit block appears only when the balance carries a limit.
    if (latest.Limit is not null) {
      builder.OpenElement(11, "div");
      builder.AddMarkupContent(12, "<small>Credit limit</small>");
      builder.OpenElement(13, "strong");
      builder.AddContent(14, Amount(latest.Limit, latest.Currency));
      builder.CloseElement();
      builder.CloseElement();
    }
    builder.CloseElement();
    builder.OpenElement(15, "p");
    builder.AddAttribute(16, "class", "fine");
    builder.AddContent(17, latest.Source);
    builder.AddMarkupContent(18, " · ");
    builder.AddContent(19, latest.Date.ToString("MMM d, yyyy"));
    // Only balances that have a retrieval time get the retrieved-at note, shown in local time.
    if (latest.RetrievedAt is not null) {
      builder.OpenElement(20, "span");
      builder.AddMarkupContent(21, " · retrieved ");
      builder.AddContent(22, latest.RetrievedAt.Value.ToLocalTime().ToString("g"));
      builder.AddContent(23, ". Cached by the bank connection; not a live balance.");
      builder.CloseElement();
    }
    builder.CloseElement();
  }
}
