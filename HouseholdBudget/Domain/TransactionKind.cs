namespace HouseholdBudget.Domain;

/// <summary>
/// Stored in JSON as its number, so new kinds go at the end.
/// </summary>
public enum TransactionKind { Expense, Income, Deposit, NonIncomeDeposit, Refund, Transfer, CardPayment, SavingsContribution, BuildingProgram, Unknown }
