/*
 * Wraps a deleted transaction row with its UTC deletion time and a flag that blocks reimport by
 * default.
 */
namespace HouseholdBudget.Domain;

public sealed class DeletedTransaction
{
    public Transaction Row { get; set; } = new();
    public DateTimeOffset DeletedAt { get; set; } = DateTimeOffset.UtcNow;
    public bool FromStatement => Row.StatementId.Length > 0;
    public bool SuppressReimport { get; set; } = true;
}
