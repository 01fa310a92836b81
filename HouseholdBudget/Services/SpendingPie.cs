/*
 * Builds the data for a monthly spending pie: one slice per category with positive net spending,
 * plus an income figure that the record turns into chart scale, leftover and coverage.
 */
using HouseholdBudget.Domain;

namespace HouseholdBudget.Services;

/// <summary>One visible slice of net spending for a month.</summary>
public sealed record SpendingSlice(string Name,string Color,decimal Amount);

public sealed record SpendingPieData(List<SpendingSlice> Slices,decimal Income,decimal Spending)
{
    /// <summary>
    /// The larger of income and spending, so both fit one chart; income 500 and spending 600 give
    /// 600.
    /// </summary>
    public decimal Scale=>Math.Max(Income,Spending);
    public decimal Remaining=>Math.Max(0,Income-Spending);
    /// <summary>
    /// Zero when nothing is spent, which avoids dividing by zero; capped at 1.
    /// </summary>
    public decimal Coverage=>Spending>0?Math.Min(1,Income/Spending):0;
    public bool OverIncome=>Spending>Income;
}

public static class SpendingPie{
    public static SpendingPieData Build(BudgetState state,string month,bool expected,string member,string group)
    {
        var income=expected?BudgetMath.Plan(state,month).ExpectedIncome:state.Transactions.Where(t=>t.Month==month&&t.Kind==TransactionKind.Income).Sum(t=>t.Amount);
        // An empty member or group means no filter. Slices at zero or below are dropped, and the
        // largest comes first, with ties sorted by name.
        var slices=state.Categories.Where(category=>!category.IgnoreInOutcome&&(group.Length==0||category.Group==group)).Select(category=>new SpendingSlice(category.Name,BudgetColor.Normalize(category.Color),BudgetMath.Spent(state,month,category.Name,member.Length==0?null:member))).Where(slice=>slice.Amount>0).OrderByDescending(slice=>slice.Amount).ThenBy(slice=>slice.Name).ToList();
        // Spending sums only the kept slices, so ignored categories never count.
        return new(slices,Math.Max(0,income),slices.Sum(slice=>slice.Amount));
    }
}
