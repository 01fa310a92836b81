/*
 * Drives the bank test page: it reads the budget to choose a default buyer, lists the service's
 * connections when the feature is enabled, and sends every button through Run so busy, message and
 * isError are set in one place. Each action is a small lambda over PlaidSandboxService that
 * returns the text to show.
 */
using HouseholdBudget.Domain;
using HouseholdBudget.Services;
using Microsoft.AspNetCore.Components;

namespace HouseholdBudget.Components.Pages;

/// <summary>
/// Test bank connections. Every action reloads the connections and the budget afterwards; a failure
/// shows its message instead of breaking the page.
/// </summary>
public partial class BankSandbox : ComponentBase
{
    [Inject] private BudgetStore Store { get; set; } = null!;
    [Inject] private PlaidSandboxService Plaid { get; set; } = null!;
    private BudgetState state = new();
    private List<PlaidConnection> connections = [];
    private string message = "", buyer = "", disconnectId = "";
    private bool isError, busy;

    protected override Task OnInitializedAsync() => Load();

    private async Task Load()
    {
        // Only InvalidOperationException is caught here; any other exception leaves Load.
        try
        {
            state = Store.Read();
            // Keeps the chosen buyer while it names an unarchived member; otherwise it falls back
            // to the first unarchived member, or to an empty string when there is none.
            if (!state.Members.Any(m => m.Name == buyer && !m.Archived)) buyer = state.Members.FirstOrDefault(m => !m.Archived)?.Name ?? "";
            // When the feature is disabled, connections keeps its previous value instead of being
            // cleared.
            if (Plaid.Enabled) connections = await Plaid.List();
        }
        catch (InvalidOperationException e) { message = e.Message; isError = true; }
    }

    private async Task Run(Func<Task<string>> action)
    {
        busy = true;
        // UnauthorizedAccessException is not caught, so it escapes Run after the finally block has
        // reloaded. A Load failure in finally replaces the action's message.
        try { message = await action(); isError = false; }
        catch (Exception e) when (e is not UnauthorizedAccessException) { message = e.Message; isError = true; }
        finally { busy = false; await Load(); }
    }

    private Task Connect() => Run(async () => { await Plaid.Connect(await Plaid.CreatePublicToken(), buyer); return "Test bank connected. Sync to fetch its accounts and transactions."; });
    private Task Sync(string item) => Run(async () =>
    {
        int imported = await Plaid.Sync(item);
        // For example, 3 imported rows give "Synced all pages. Auto-import added 3
        // transaction(s)." and 0 drops the second sentence.
        return "Synced all pages." + (imported > 0 ? $" Auto-import added {imported} transaction(s)." : "");
    });
    private Task Import(string item, string row, bool anyway) => Run(async () => { await Plaid.Import(item, row, anyway); return "Imported 1 transaction. Review it under Transactions or Income."; });
    private Task ImportAll(string item) => Run(async () => $"Imported {await Plaid.ImportAll(item)} transaction(s). Pending and held rows were left.");
    private Task SetAutoImport(string item, bool on) => Run(async () => { await Plaid.SetAutoImport(item, on); return on ? "Auto-import is on: posted rows import on each sync." : "Auto-import is off."; });
    private Task Restore() => Run(async () => $"Restored the direction of {await Plaid.RestoreMissingDirections()} bank transaction(s).");
    /// <summary>
    /// disconnectId is cleared before the service call, so it ends up empty whether or not the call
    /// throws.
    /// </summary>
    private Task Disconnect(string item) => Run(async () => { disconnectId = ""; await Plaid.Disconnect(item); return "Disconnected. Imported transactions stay in the budget."; });

    /// <summary>Null shows "N/A"; 1234.5 in USD gives "1,234.50 USD".</summary>
    private static string Amount(decimal? n, string currency) => n is null ? "N/A" : $"{n.Value:N2} {currency}";
}
