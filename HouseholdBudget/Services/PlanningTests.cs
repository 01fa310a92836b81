/*
 * Runs a self-check of the budget planning code and returns a process-style exit code. The checks
 * run in order and share one BudgetState, which later checks keep mutating: template categories,
 * accounts, balances, a member rename, period targets and saved period plans all build on earlier
 * steps. The biweekly schedule anchored on 2026-10-02 is reused throughout, so its first period is
 * 10-02..10-15 and its next is 10-16..10-29. The first failed check throws, and the remaining
 * checks do not run.
 */
using HouseholdBudget.Domain;

namespace HouseholdBudget.Services;

public static class PlanningTests
{
    public static int Run()
    {
        try
        {
            // A balance with a trailing minus and one with a leading minus must both parse to
            // -25.30.
            Check(StatementParser.SignedBalance("$25.30-") == -25.30m && StatementParser.SignedBalance("-$25.30") == -25.30m, "statement overdraft signs preserved");
            var biweekly = new BudgetSchedule { Frequency = "biweekly", Anchor = new DateOnly(2026, 10, 2) };
            Check(BudgetPeriods.Range(biweekly, new DateOnly(2026, 10, 15)) == new BudgetRange(new DateOnly(2026, 10, 2), new DateOnly(2026, 10, 15)), "biweekly end inclusive");
            Check(BudgetPeriods.Range(biweekly, new DateOnly(2026, 10, 16)).Start == new DateOnly(2026, 10, 16), "next pay period resets on payday");
            // A date before the anchor steps back whole 14-day periods: 10-01 falls in
            // 09-18..10-01.
            Check(BudgetPeriods.Range(biweekly, new DateOnly(2026, 10, 1)).Start == new DateOnly(2026, 9, 18), "dates before anchor supported");
            var monthly = new BudgetSchedule { Frequency = "monthly", Anchor = new DateOnly(2024, 1, 31) };
            // With a Jan 31 anchor in a leap year, the February period must start on Feb 29 and
            // end Mar 30, the day before the next start.
            Check(BudgetPeriods.Range(monthly, new DateOnly(2024, 2, 29)) == new BudgetRange(new DateOnly(2024, 2, 29), new DateOnly(2024, 3, 30)), "monthly payday handles leap day without drifting");
            var custom = new BudgetSchedule { Frequency = "custom", Anchor = new DateOnly(2026, 10, 4), CustomEnd = new DateOnly(2026, 10, 20) };
            Check(BudgetPeriods.Range(custom, new DateOnly(2026, 10, 5)).End == new DateOnly(2026, 10, 20), "custom inclusive end retained");
            var state = new BudgetState
            {
                Categories = [new Category { Name = "Groceries", DefaultBudget = 345m, Color = "#2563EB" }],
                Transactions =
                [
                    new Transaction { Id = "first", Category = "Groceries", Amount = 80m, Date = new DateOnly(2026, 10, 2) },
                    new Transaction { Category = "Groceries", Amount = 50m, Date = new DateOnly(2026, 10, 16) },
                    new Transaction { Kind = TransactionKind.Refund, RefundFor = "first", Amount = 10m, Date = new DateOnly(2026, 10, 20) }
                ]
            };
            // The first period is 10-02..10-15, so the 50 on 10-16 is excluded; the refund linked
            // to "first" subtracts 10 even though it is dated 10-20, giving 80 - 10 = 70.
            Check(BudgetPeriods.Progress(state, state.Categories[0], BudgetPeriods.Range(biweekly, new DateOnly(2026, 10, 10)), null) == 70m, "period totals exclude next cycle and apply linked refunds");
            var added = BudgetTemplates.Apply(state, BudgetTemplates.Get("personal"));
            // Apply returns the number of categories it added, and the existing Groceries budget
            // and colour must not be overwritten.
            Check(added == 7 && state.Categories[0].DefaultBudget == 345m && state.Categories[0].Color == "#2563EB", "templates preserve existing budgets");
            // Running the same template again must add nothing.
            Check(BudgetTemplates.Apply(state, BudgetTemplates.Get("personal")) == 0, "template additions are idempotent");
            Check(state.Categories.Single(c => c.Name == "Emergency savings").MinimumGoal, "template goals are minimums");
            state.Accounts.Add(new BudgetAccount { Key = "test", Owners = ["Jordan", "Casey"] });
            state.BankBalances.Add(new AccountBalance { AccountKey = "test", Current = null, Available = 42m, Currency = "USD" });
            // Renaming a member must also rewrite the joint owner list, which is checked after a
            // BudgetState.Copy round trip.
            PeopleOperations.SaveMember(state, "Jordan", "Jordy");
            var saved = BudgetState.Copy(state);
            Check(saved.Accounts.Single().Owners.SequenceEqual(["Jordy", "Casey"]) && saved.BankBalances.Single().Current is null, "joint owners rename and missing balances persist");
            // The key is the period's start and end dates joined by a slash, matching the first
            // biweekly period.
            state.Categories[0].PeriodTargets["2026-10-02/2026-10-15"] = 345m;
            Check(BudgetState.Copy(state).Categories[0].PeriodTargets.Values.Single() == 345m, "period target persists without proration");
            state.Schedule = biweekly;
            var firstPeriod = BudgetPeriods.Range(biweekly, new DateOnly(2026, 10, 10));
            var firstPlan = BudgetPeriods.Plan(state, firstPeriod);
            // With no saved plan for this period, Plan must pick up the legacy PeriodTargets
            // amount.
            Check(firstPlan.Targets["Groceries"] == 345m, "unified table preserves legacy period amount");
            firstPlan.ExpectedIncome = 2000m;
            firstPlan.IncomePercentages["Groceries"] = 10m;
            // The plan is saved as the result of BudgetState.Copy, not as the firstPlan object
            // that this method still holds.
            state.PeriodPlans[firstPeriod.Key] = BudgetState.Copy(firstPlan);
            var nextPeriod = BudgetPeriods.Range(biweekly, new DateOnly(2026, 10, 20));
            var nextPlan = BudgetPeriods.Plan(state, nextPeriod);
            // The next period has no saved plan, so it must inherit income and percentage: 2000 ×
            // 10% = 200 rather than the 345 fixed amount.
            Check(BudgetMath.Target(nextPlan, state.Categories[0]) == 200m, "next period carries expected income and percentage method without prorating");
            nextPlan.Targets["Groceries"] = 99m;
            nextPlan.IncomePercentages["Groceries"] = null;
            state.PeriodPlans[nextPeriod.Key] = nextPlan;
            // The first period's saved plan must still yield 200 after the next period switches to
            // a fixed 99 with no percentage.
            Check(BudgetMath.Target(BudgetPeriods.Plan(state, firstPeriod), state.Categories[0]) == 200m, "editing next period leaves earlier saved amount intact");
            // In 10-16..10-29 only the 50 Groceries transaction is expected to count for the
            // selected member.
            Check(BudgetPeriods.Progress(state, state.Categories[0], nextPeriod, "Jordy") == 50m, "unified table filters member totals by selected period");
            Console.WriteLine("All planning checks passed.");
            return 0;
        }
        catch (Exception exception)
        {
            // Any exception, including a failed Check whose message is its label, is printed with
            // its stack trace and yields exit code 1.
            Console.Error.WriteLine(exception);
            return 1;
        }
    }

    private static void Check(bool passed, string label)
    {
        // Throwing rather than returning false is what stops Run at the first failure.
        if (!passed) throw new Exception(label);
        Console.WriteLine("PASS " + label);
    }
}
