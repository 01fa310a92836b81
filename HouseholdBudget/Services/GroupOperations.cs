using HouseholdBudget.Domain;

namespace HouseholdBudget.Services;

public static class GroupOperations
{
    /// <summary>
    /// The saved group order first, then any group a category names that the list lacks.
    /// </summary>
    public static IEnumerable<string> Names(BudgetState s) => s.Groups.Concat(s.Categories.Select(c => c.Group)).Distinct();

    /// <summary>
    /// An empty original adds a group. A rename keeps the group's position and moves its budgets.
    /// </summary>
    public static void Save(BudgetState s, string original, string name)
    {
        name = name.Trim();
        if (name.Length is < 1 or > 40) throw new InvalidOperationException("Enter a group name of 1–40 characters.");
        if (Names(s).Any(g => g != original && g.Equals(name, StringComparison.OrdinalIgnoreCase))) throw new InvalidOperationException("That group already exists.");
        var index = s.Groups.IndexOf(original);
        if (index >= 0) s.Groups[index] = name; else s.Groups.Add(name);
        if (original.Length == 0) return;
        foreach (var c in s.Categories.Where(c => c.Group == original)) c.Group = name;
    }

    /// <summary>
    /// The group's budgets move into the destination, keeping their names and colours.
    /// </summary>
    public static void Remove(BudgetState s, string group, string destination)
    {
        if (destination == group || !Names(s).Contains(destination)) throw new InvalidOperationException("Choose another group to move its budgets into.");
        foreach (var c in s.Categories.Where(c => c.Group == group)) c.Group = destination;
        s.Groups.Remove(group);
    }
}
