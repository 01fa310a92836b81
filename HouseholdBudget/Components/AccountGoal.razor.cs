/*
 * Loads any saved goal amount and date for the account from the store when the component starts.
 * When nothing is saved, the target is 0 and the date is one year from today. Save checks the
 * inputs and then calls Persist, while Clear calls Persist with nulls. Persist writes through
 * Store.Update, creating the account row if it is missing. Only after that call succeeds does it
 * update the local saved values, clear the error and raise Changed. Any exception is caught and
 * its message shown as the error.
 */
namespace HouseholdBudget.Components;

using Microsoft.AspNetCore.Components;
using HouseholdBudget.Domain;
using HouseholdBudget.Services;

/// <summary>Reports the monthly household movement needed for a bank or savings balance to reach a target by a date.</summary>
public partial class AccountGoal : ComponentBase
{
    [Inject] private BudgetStore Store { get; set; } = default!;
    [Parameter] public string AccountKey { get; set; } = "";
    [Parameter] public string AccountName { get; set; } = "";
    [Parameter] public AccountBalance? Balance { get; set; }
    [Parameter] public EventCallback Changed { get; set; }
    private DateOnly date = DateOnly.FromDateTime(DateTime.Today).AddYears(1);
    private decimal target;
    private decimal? savedAmount;
    private DateOnly? savedDate;
    private string error = "";

    protected override void OnInitialized()
    {
        var saved = Store.Read().Accounts.FirstOrDefault(a => a.Key == AccountKey);
        savedAmount = saved?.GoalAmount;
        savedDate = saved?.GoalDate;
        target = savedAmount ?? 0;
        date = savedDate ?? date;
    }
    private async Task Save()
    {
        // Rejects a negative target or a date of today or earlier; the error is set and nothing is
        // stored.
        if (target < 0 || date <= DateOnly.FromDateTime(DateTime.Today)) { error = "Choose a nonnegative balance and a future date."; return; }
        await Persist(target, date);
    }
    private async Task Clear() => await Persist(null, null);
    private async Task Persist(decimal? amount, DateOnly? deadline)
    {
        try
        {
            Store.Update(s =>
            {
                var item = s.Accounts.FirstOrDefault(a => a.Key == AccountKey);
                // Creates the account row when the store has none with this key, so a goal can be
                // set for an account not yet stored.
                if (item is null) s.Accounts.Add(item = new BudgetAccount { Key = AccountKey, Name = AccountName });
                item.GoalAmount = amount;
                item.GoalDate = deadline;
            });
            // Reached only when Update did not throw, so local state never reports a goal that
            // failed to save.
            savedAmount = amount;
            savedDate = deadline;
            error = "";
            await Changed.InvokeAsync();
        }
        catch (Exception e) { error = e.Message; }
    }
}
