/*
 * Tracks which matched transactions are picked for a bulk change, keeping their ids in the
 * parent's Selected set and raising Changed after every edit.
 */
using HouseholdBudget.Domain;
using HouseholdBudget.Services;

using Microsoft.AspNetCore.Components;

namespace HouseholdBudget.Components;

partial class BulkSelection
{
    [Parameter]
    public List<Transaction> Matches { get; set; } = [];
    [Parameter]
    public Transaction Proposed { get; set; } = new();
    [Parameter]
    public HashSet<string> Selected { get; set; } = [];
    [Parameter]
    public EventCallback Changed { get; set; }

    private async Task Toggle(string id)
    {
        // Add returns false when the id is already there, so this one line flips membership.
        if (!Selected.Add(id)) Selected.Remove(id);
        await Changed.InvokeAsync();
    }

    private async Task SelectGroup(bool edited)
    {
        var group = Matches.Where(t => t.ManuallyEdited == edited).ToList();
        // If the whole group is already selected the click clears it, otherwise it selects the
        // rest; an empty group counts as all selected and is left unchanged.
        var all = group.All(t => Selected.Contains(t.Id));
        foreach (var transaction in group)
            if (all) Selected.Remove(transaction.Id);
            else Selected.Add(transaction.Id);
        await Changed.InvokeAsync();
    }
}
