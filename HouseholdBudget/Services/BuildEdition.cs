namespace HouseholdBudget.Services;

/// <summary>
/// This build is the local edition, and it carries the optional bank sandbox.
/// </summary>
public static class BuildEdition
{
    public const bool PlaidIncluded = true;
    public const string Name = "Local";
}
