/*
 * Settings panel for budget members and for the member each imported or connected account defaults
 * to. Load reads a snapshot from BudgetStore and builds the account list from transaction rows,
 * existing AccountBuyers entries and, when enabled, Plaid sandbox connections; rendering works
 * only from that snapshot and list. Every edit goes through Change, which applies an action to the
 * store with the snapshot's revision, reloads, and raises Changed for the parent; any exception
 * lands in error and is shown as an alert.
 */
using HouseholdBudget.Domain;
using HouseholdBudget.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace HouseholdBudget.Components;
public class PeopleSettings : ComponentBase
{
    [Parameter] public EventCallback Changed { get; set; }
    [Inject] BudgetStore Store { get; set; } = null!;
    [Inject] PlaidSandboxService Plaid { get; set; } = null!;
    /// <summary>
    /// snapshot is the last state read from the store; accounts maps each account key to the label
    /// shown beside its buyer select.
    /// </summary>
    BudgetState snapshot = new(); Dictionary<string, string> accounts = new();
    /// <summary>
    /// name backs the text box, original is the member being renamed and stays empty while the box
    /// adds a new member, and error is the alert text, empty when there is none.
    /// </summary>
    string name = "", original = "", error = "";
    protected override async Task OnInitializedAsync() => await Load();
    async Task Load()
    {
        snapshot = Store.Read(); accounts = [];
        // Statement accounts come from rows with an account label other than Manual, and Plaid
        // sandbox rows count only when they carry an AccountKey; when several rows share a key,
        // the last row's label wins.
        foreach (var transaction in BudgetOperations.AllRows(snapshot).Where(t => t.Account.Length > 0 && t.Account != "Manual" && (!t.SourceKey.StartsWith("plaid-sandbox:") || t.AccountKey.Length > 0))) accounts[PeopleOperations.AccountKey(transaction)] = transaction.Account;
        // A key that already has a buyer but no matching row still gets an entry, labelled with
        // the key itself, so its assignment stays visible and editable.
        foreach (var key in snapshot.AccountBuyers.Keys) accounts.TryAdd(key, key);
        // Connected bank accounts come last and overwrite labels for matching keys; if listing
        // fails, the accounts gathered so far stay and only the notice is set.
        if (Plaid.Enabled) try { foreach (var connection in await Plaid.List()) foreach (var account in connection.Accounts) accounts[PlaidSandboxService.AccountKey(connection.Id, account.Key)] = "Bank · " + account.Value; } catch { error = "Connected accounts could not be loaded. Statement accounts are still available."; }
    }
    /// <summary>
    /// Rename mode: original keeps the current name for SaveMember while the box is edited, and the
    /// button label switches to Save name.
    /// </summary>
    void Edit(BudgetMember member) { original = member.Name; name = member.Name; }
    void Cancel() => original = name = "";
    Task Save() => Change(s => PeopleOperations.SaveMember(s, original, name), true);
    /// <summary>
    /// Flips Archived relative to the rendered snapshot's value, on the member with the same name
    /// in the state handed to the action; Single throws when no member, or more than one member,
    /// has that name.
    /// </summary>
    Task Archive(BudgetMember member) => Change(s => s.Members.Single(m => m.Name == member.Name).Archived = !member.Archived);
    /// <summary>
    /// An empty buyer deletes the account's entry and returns it to the statement or connection
    /// owner; any other value is stored as the buyer.
    /// </summary>
    Task SetAccount(string key, string buyer) => Change(s => { if (buyer.Length == 0) s.AccountBuyers.Remove(key); else s.AccountBuyers[key] = buyer; });
    async Task Change(Action<BudgetState> action, bool clear = false)
    {
        // The edit is applied with the revision of the snapshot this panel rendered from. Clearing
        // the rename fields, resetting error, reloading and notifying the parent happen only after
        // Update returns, so a failed save keeps the typed name and shows the exception message.
        try { Store.Update(action, snapshot.Revision); if (clear) Cancel(); error = ""; await Load(); await Changed.InvokeAsync(); }
        catch (Exception ex) { error = ex.Message; }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "people-settings");
        builder.AddMarkupContent(2, "<h3>Members</h3>\n");
        builder.AddMarkupContent(3, "<p class=\"muted\">Add family members or coworkers. Archive someone when they leave; their history and totals remain available. Renaming updates their existing records.</p>");
        if (error.Length > 0)
        {
            builder.OpenElement(4, "p");
            builder.AddAttribute(5, "class", "notice");
            builder.AddAttribute(6, "role", "alert");
            builder.AddContent(7, error);
            builder.CloseElement();
        }

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "people-add");
        builder.OpenElement(10, "label");
        builder.AddContent(11, "Member name");
        builder.OpenElement(12, "input");
        builder.AddAttribute(13, "maxlength", "60");
        builder.AddAttribute(14, "value", BindConverter.FormatValue(name));
        // The box commits on change rather than on each keystroke, and maxlength caps it at 60
        // characters.
        builder.AddAttribute(15, "onchange", EventCallback.Factory.CreateBinder(this, value => name = value!, name));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(16, "button");
        builder.AddAttribute(17, "class", "primary small");
        builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
        builder.AddContent(19, original.Length == 0 ? "Add member" : "Save name");
        builder.CloseElement();
        if (original.Length > 0)
        {
            builder.OpenElement(20, "button");
            builder.AddAttribute(21, "class", "secondary small");
            builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            builder.AddContent(23, "Cancel");
            builder.CloseElement();
        }
        builder.CloseElement();

        foreach (var member in snapshot.Members)
        {
            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "people-row");
            builder.OpenElement(26, "strong");
            builder.AddContent(27, member.Name);
            if (member.Archived) builder.AddMarkupContent(28, "<small>Archived</small>");
            builder.CloseElement();
            builder.OpenElement(29, "button");
            builder.AddAttribute(30, "class", "text-button");
            builder.AddAttribute(31, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Edit(member)));
            builder.AddContent(32, "Rename");
            builder.CloseElement();
            builder.OpenElement(33, "button");
            builder.AddAttribute(34, "class", "secondary small");
            builder.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Archive(member)));
            builder.AddContent(36, member.Archived ? "Reactivate" : "Archive");
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.AddMarkupContent(37, "<h3>Account defaults</h3>\n");
        builder.AddMarkupContent(38, "<p class=\"muted\">Choose who new transactions belong to for each account. Changes apply to future imports. Use Edit on any transaction to choose a different buyer. Accounts appear after a statement upload or bank sync.</p>");
        foreach (var account in accounts.OrderBy(a => a.Value))
        {
            builder.OpenElement(39, "label");
            builder.AddAttribute(40, "class", "people-account");
            builder.AddContent(41, account.Value);
            builder.OpenElement(42, "select");
            builder.AddAttribute(43, "aria-label", "Default buyer for " + account.Value);
            // With no entry in AccountBuyers the select shows the empty value, which is the value
            // SetAccount treats as removal.
            builder.AddAttribute(44, "value", snapshot.AccountBuyers.GetValueOrDefault(account.Key, ""));
            builder.AddAttribute(45, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetAccount(account.Key, e.Value?.ToString() ?? string.Empty)));
            builder.OpenElement(46, "option");
            builder.AddAttribute(47, "value");
            builder.AddContent(48, "Use statement / connection owner");
            builder.CloseElement();
            // This option has no value attribute, so by HTML rules its value is its text,
            // Unassigned, and SetAccount stores that text as the buyer.
            builder.OpenElement(49, "option");
            builder.AddContent(50, "Unassigned");
            builder.CloseElement();
            // Archived members are offered only for an account where one is already the buyer, so
            // the current choice still shows and is marked as archived.
            foreach (var member in snapshot.Members.Where(m => !m.Archived || snapshot.AccountBuyers.GetValueOrDefault(account.Key) == m.Name))
            {
                builder.OpenElement(51, "option");
                builder.AddAttribute(52, "value", member.Name);
                builder.AddContent(53, member.Name);
                builder.AddContent(54, " ");
                builder.AddContent(55, member.Archived ? "(archived — imports unassigned)" : "");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        if (accounts.Count == 0) builder.AddMarkupContent(56, "<p class=\"fine\">No imported or connected accounts yet.</p>");
        builder.AddMarkupContent(57, "<p class=\"fine\">These are budget labels, not separate sign-in accounts or access permissions.</p>");
        builder.CloseElement();
    }
}
