/*
 * Runs two confirmed actions on the home page: renaming or merging a category, and removing a
 * statement's imported transactions. Each writes through Store with the current revision, then
 * refreshes and notifies; any exception becomes the dialog's error text.
 */
using Microsoft.AspNetCore.Components;
using HouseholdBudget.Services;

namespace HouseholdBudget.Components.Pages;

public partial class Home : ComponentBase
{
    private void ApplyCategory()
    {
        try
        {
            // Merging into an existing category needs an exact name match; a new destination must
            // not clash with any name, ignoring case and outer spaces.
            if (categoryMode == "merge" && !createDestination && !state.Categories.Any(c => c.Name == categoryDestination)) throw new InvalidOperationException("Choose a destination category.");
            if (categoryMode == "merge" && createDestination && state.Categories.Any(c => c.Name.Equals(categoryDestination.Trim(), StringComparison.OrdinalIgnoreCase))) throw new InvalidOperationException("Use an existing destination or enter a new name.");
            Store.Update(s => BudgetOperations.ChangeCategory(s, categorySource, categoryDestination, categoryMode == "merge", moveCategoryBudget), state.Revision);
            // Keeps an active filter on the old category pointing at its new name.
            if (categoryFilter == categorySource) categoryFilter = categoryDestination.Trim();
            categorySource = ""; Refresh(); Notify("Category updated across all months. Transactions, rules, and your chosen budget amounts were updated.", false);
        }
        catch (Exception ex) { categoryError = ex.Message; }
    }
    private void RemoveStatementImport()
    {
        try
        {
            var removed = Store.RemoveImport(removeStatementId, state.Revision);
            removeStatementId = ""; Refresh();
            Notify($"Removed {removed} imported transactions. The original PDF remains in the library, ready for review and reimport. A recovery backup was saved.", false);
        }
        catch (Exception ex) { managementError = ex.Message; }
    }
}
