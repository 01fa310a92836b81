/*
 * An exception that carries the stored statement an upload clashes with by filename or identical
 * PDF contents.
 */
using HouseholdBudget.Domain;

namespace HouseholdBudget.Services;

public sealed class StatementUploadConflict(Statement existing):InvalidOperationException("A statement with this filename or identical PDF contents already exists.")
{
    public Statement Existing{get;}=existing;
}
