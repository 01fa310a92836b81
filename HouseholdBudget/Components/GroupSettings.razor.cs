/*
 * Edits the budget's group list against a snapshot read from the store. Saving, removing and
 * reordering by drag or arrow keys all go through Change, which passes the snapshot's revision to
 * Store.Update and rereads the snapshot whether the update succeeds or throws.
 */
using HouseholdBudget.Domain;
using HouseholdBudget.Services;

using Microsoft.AspNetCore.Components;

namespace HouseholdBudget.Components;

partial class GroupSettings
{
    [Inject]
    private BudgetStore Store { get; set; } = null!;
    private BudgetState snapshot = new();
    [Parameter]
    public EventCallback Changed { get; set; }

    private string name = "";
    private string original = "";
    private string removing = "";
    private string destination = "";
    private string error = "";
    private string draggedGroup = "";
    private async Task DropGroup(string target)
    {
        var source = draggedGroup;
        // Cleared before the early return, so a drop onto the same group leaves no drag pending.
        draggedGroup = "";
        if (source.Length == 0 || source == target) return;
        await Change(state =>
        {
            var groups = GroupOperations.Names(state).ToList();
            BudgetOrdering.Move(groups, source, target);
            state.Groups = groups;
        });
    }
    private async Task GroupKey(string source, string key)
    {
        if (key is not ("ArrowUp" or "ArrowDown")) return;
        var groups = GroupOperations.Names(snapshot).ToList();
        // With groups A, B, C, ArrowUp on B gives index 0 and drops B onto A, while ArrowUp on A
        // gives -1 and returns.
        var index = groups.IndexOf(source) + (key == "ArrowUp" ? -1 : 1);
        if (index < 0 || index >= groups.Count) return;
        // Setting the dragged group lets the key move reuse the drop path.
        draggedGroup = source;
        await DropGroup(groups[index]);
    }

    protected override void OnInitialized() => snapshot = Store.Read();
    private Task Save() =>
        Change(state => GroupOperations.Save(state, original, name));
    private Task Remove() =>
        Change(state => GroupOperations.Remove(state, removing, destination));

    private async Task Change(Action<BudgetState> action)
    {
        try
        {
            Store.Update(action, snapshot.Revision);
            snapshot = Store.Read();
            // Destination is not cleared here, so it keeps its last value for the next removal.
            name = original = removing = error = "";
            await Changed.InvokeAsync();
        }
        catch (Exception ex)
        {
            error = ex.Message;
            // A stale revision fails only once: the next try works on the stored budget.
            snapshot = Store.Read();
        }
    }
}
