using HouseholdBudget.Domain;

namespace HouseholdBudget.Services;

public sealed record BudgetTemplate(string Name, string Group, bool Goal);

public static class BudgetTemplates
{
    static readonly BudgetTemplate[] Personal =
    [
        new("Groceries", "Spending", false), new("Housing", "Fixed", false), new("Utilities", "Fixed", false),
        new("Transportation", "Spending", false), new("Dining out", "Fun", false), new("Emergency savings", "Savings", true),
        new("Debt payments", "Debt", false), new("Giving", "Other", false)
    ];
    static readonly BudgetTemplate[] Business =
    [
        new("Payroll", "Fixed", false), new("Rent & utilities", "Fixed", false), new("Software", "Fixed", false),
        new("Supplies", "Spending", false), new("Marketing", "Spending", false), new("Business travel", "Spending", false),
        new("Tax reserve", "Savings", true)
    ];

    public static IReadOnlyList<BudgetTemplate> Get(string type) => type == "business" ? Business : Personal;

    /// <summary>
    /// Adds each template whose name is not already a category (ignoring case); existing budgets
    /// keep their amounts and colours. New targets start at zero. Returns how many were added.
    /// </summary>
    public static int Apply(BudgetState s, IEnumerable<BudgetTemplate> templates)
    {
        var added = 0;
        foreach (var t in templates.Where(t => !s.Categories.Any(c => c.Name.Equals(t.Name, StringComparison.OrdinalIgnoreCase))))
        {
            s.Categories.Add(new Category { Name = t.Name, Group = t.Group, MinimumGoal = t.Goal });
            added++;
        }
        return added;
    }
}
