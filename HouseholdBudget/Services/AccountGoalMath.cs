/*
 * Spreads the unmet part of a savings goal over the months left until its deadline, rounding each
 * monthly amount up to whole cents.
 */
namespace HouseholdBudget.Services;

public static class AccountGoalMath
{
    public static decimal Monthly(decimal target, decimal balance, DateOnly today, DateOnly deadline)
    {
        if (deadline <= today) throw new ArgumentException("The goal date must be in the future.");
        return decimal.Ceiling(Math.Max(0m, target - balance) * 365.2425m / (12m * (deadline.DayNumber - today.DayNumber)) * 100m) / 100m;
    }
}
