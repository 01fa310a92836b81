/*
 * Defines the household budget's saved data and the period arithmetic over it. BudgetState is the
 * root that owns categories, plans, transactions, statements and rules. BudgetPeriods turns its
 * Schedule and a date into a BudgetRange, builds the MonthPlan for that range and sums spending
 * against a category. BudgetRange.Key is the string that links a period to entries in PeriodPlans
 * and in each category's PeriodTargets. BudgetState.Copy gives callers independent copies, so
 * plans handed out can be edited without touching stored ones.
 */
using System.Linq;
using System.Text.Json;

namespace HouseholdBudget.Domain;

public sealed class BudgetAccount
{
    public string Key { get; set; } = "";
    public string Name { get; set; } = "";
    public List<string> Owners { get; set; } = [];
    public decimal? GoalAmount { get; set; }
    public DateOnly? GoalDate { get; set; }
}

public sealed class AccountBalance
{
    public string AccountKey { get; set; } = "";
    public string AccountName { get; set; } = "";
    public DateOnly Date { get; set; }
    public decimal? Current { get; set; }
    public decimal? Available { get; set; }
    public decimal? Limit { get; set; }
    public bool Debt { get; set; }
    public string Currency { get; set; } = "USD";
    public string Source { get; set; } = "";
    public DateTimeOffset? RetrievedAt { get; set; }
    public string StatementId { get; set; } = "";
    public int Page { get; set; } = 1;
}

public static class BudgetColor
{
    public const string Default = "#64816F";

    /// <summary>
    /// Accepts only '#' followed by six hex digits, uppercasing them; anything else, null included,
    /// becomes Default, so Channel and WithChannel always parse a well-formed value.
    /// </summary>
    public static string Normalize(string? value) =>
        value is { Length: 7 } && value[0] == '#' && value.Skip(1).All(Uri.IsHexDigit) ? value.ToUpperInvariant() : Default;

    /// <summary>
    /// Channel 0, 1 or 2 selects the first, second or third hex pair; for Default, channel 1 reads
    /// "81" and returns 129. Any other channel number runs outside the string and throws.
    /// </summary>
    public static int Channel(string? value, int channel) =>
        Convert.ToInt32(Normalize(value).Substring(1 + channel * 2, 2), 16);

    public static string WithChannel(string? value, int channel, byte amount)
    {
        // All three channels come from the normalized color, so an invalid input is edited
        // starting from Default; a channel outside 0 to 2 throws on the array index.
        var channels = Enumerable.Range(0, 3).Select(i => Channel(value, i)).ToArray();
        channels[channel] = amount;
        return $"#{channels[0]:X2}{channels[1]:X2}{channels[2]:X2}";
    }
}

public sealed class BudgetSchedule
{
    /// <summary>
    /// Range recognizes calendar, monthly, weekly, biweekly and custom; any other value makes Range
    /// throw.
    /// </summary>
    public string Frequency { get; set; } = "calendar";
    public DateOnly Anchor { get; set; } = DateOnly.FromDateTime(DateTime.Today);
    /// <summary>
    /// Thirteen days after today gives a default custom period of fourteen days, counting both
    /// ends.
    /// </summary>
    public DateOnly CustomEnd { get; set; } = DateOnly.FromDateTime(DateTime.Today.AddDays(13));
}

public sealed record BudgetRange(DateOnly Start, DateOnly End)
{
    /// <summary>
    /// Both inclusive ends in yyyy-MM-dd form. The key starts with the start date, so ordinal
    /// string order follows start-date order, which BudgetPeriods.Plan relies on to find the
    /// previous saved period.
    /// </summary>
    public string Key => $"{Start:yyyy-MM-dd}/{End:yyyy-MM-dd}";
}

public static class BudgetPeriods
{
    /// <summary>
    /// Returns the inclusive period containing date; custom schedules ignore date and always return
    /// Anchor through CustomEnd.
    /// </summary>
    public static BudgetRange Range(BudgetSchedule schedule, DateOnly date)
    {
        if (schedule.Frequency == "custom")
        {
            if (schedule.CustomEnd < schedule.Anchor) throw new InvalidOperationException("The period end must be on or after its start.");
            return new(schedule.Anchor, schedule.CustomEnd);
        }
        // Calendar periods cover the whole month of date, from the 1st through the day before the
        // next month's 1st.
        if (schedule.Frequency == "calendar") { var start = new DateOnly(date.Year, date.Month, 1); return new(start, start.AddMonths(1).AddDays(-1)); }
        // Monthly periods start on the anchor's day each month, with AddMonths clamping to shorter
        // months, and the count steps back one if that start falls after date. Example: anchor
        // 2024-01-31 and date 2024-03-15 give months 2 and start 2024-03-31, which is after date,
        // so months becomes 1, start 2024-02-29, and end is 2024-03-31 minus a day, 2024-03-30.
        if (schedule.Frequency == "monthly") { var months = (date.Year - schedule.Anchor.Year) * 12 + date.Month - schedule.Anchor.Month; var start = schedule.Anchor.AddMonths(months); if (start > date) start = schedule.Anchor.AddMonths(--months); return new(start, schedule.Anchor.AddMonths(months + 1).AddDays(-1)); }
        var length = schedule.Frequency == "weekly" ? 7 : schedule.Frequency == "biweekly" ? 14 : throw new InvalidOperationException("Choose a supported pay frequency.");
        // Floor rather than truncation keeps dates before Anchor in earlier periods: biweekly from
        // anchor 2024-01-01, date 2023-12-25 gives -7/14 = -0.5, floored to -1, so the period is
        // 2023-12-18 to 2023-12-31.
        var periods = (int)Math.Floor((date.DayNumber - schedule.Anchor.DayNumber) / (double)length);
        var localStart = schedule.Anchor.AddDays(periods * length);
        return new(localStart, localStart.AddDays(length - 1));
    }

    /// <summary>
    /// Non-calendar results are returned without being stored in PeriodPlans, so saving a generated
    /// plan is left to the caller.
    /// </summary>
    public static MonthPlan Plan(BudgetState state, BudgetRange range)
    {
        // Calendar schedules use the plan for the range's start month and never consult
        // PeriodPlans or category period targets.
        if (state.Schedule.Frequency == "calendar") return BudgetMath.Plan(state, range.Start.ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture));
        // A saved plan for exactly this range is returned as a copy, so edits to the result don't
        // change the stored plan.
        if (state.PeriodPlans.TryGetValue(range.Key, out var plan)) return BudgetState.Copy(plan);
        // Otherwise the latest saved plan whose key sorts before this range is carried forward;
        // with none, FirstOrDefault yields a default pair whose Value is null.
        var source = state.PeriodPlans.Where(p => string.CompareOrdinal(p.Key, range.Key) < 0).OrderByDescending(p => p.Key).FirstOrDefault().Value;
        var generated = source is null ? BudgetMath.Plan(state, range.Start.ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture)) : BudgetState.Copy(source);
        generated.Month = range.Start.ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture);
        // A category's target for this exact range overrides any carried value, while PeriodAmount
        // only seeds plans that had no earlier saved period; in both cases that category's income
        // percentage is set to null.
        foreach (var category in state.Categories)
        {
            if (category.PeriodTargets.TryGetValue(range.Key, out var target)) { generated.Targets[category.Name] = target; generated.IncomePercentages[category.Name] = null; }
            else if (source is null && category.PeriodAmount is decimal amount) { generated.Targets[category.Name] = amount; generated.IncomePercentages[category.Name] = null; }
        }
        return generated;
    }

    /// <summary>
    /// Sums the category's transactions dated within the range, both ends included, optionally for
    /// one buyer. Expenses count net of BudgetMath.Refunded, so a 50 expense with 20 refunded adds
    /// 30; savings contributions count in full, and only for minimum-goal categories.
    /// </summary>
    public static decimal Progress(BudgetState state, Category category, BudgetRange range, string? buyer = null) =>
        state.Transactions.Where(t => t.Category == category.Name && (buyer is null || t.Buyer == buyer) && t.Date >= range.Start && t.Date <= range.End &&
            (t.Kind == TransactionKind.Expense || (category.MinimumGoal && t.Kind == TransactionKind.SavingsContribution))).Sum(t => t.Amount - (t.Kind == TransactionKind.Expense ? BudgetMath.Refunded(state, t) : 0));
}

/// <summary>Paging and chosen order for transaction lists.</summary>
public sealed class GridState
{
    public int Page { get; set; } = 1;
    public string Sort { get; set; } = "Date";
    public bool Descending { get; set; } = true;
}

public sealed class Transaction
{
    /// <summary>
    /// A new 32-character hex GUID per instance; deserialization, as in BudgetState.Copy,
    /// overwrites it with the stored Id.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public DateOnly Date { get; set; }
    public DateOnly? Posted { get; set; }
    public string Merchant { get; set; } = "";
    public decimal Amount { get; set; }
    public string MerchantKey { get; set; } = "";
    public string Original { get; set; } = "";
    public string Category { get; set; } = "Uncategorized";
    public TransactionKind Kind { get; set; } = TransactionKind.Expense;
    public string Buyer { get; set; } = "Alex";
    public string Account { get; set; } = "";
    public string AccountKey { get; set; } = "";
    public string StatementId { get; set; } = "";
    public int Page { get; set; }
    public decimal? BalanceAfter { get; set; }
    public bool Reviewed { get; set; }
    public string Notes { get; set; } = "";
    public bool ManuallyEdited { get; set; }
    public DateTimeOffset? EditedAt { get; set; }
    public bool Subscription { get; set; }
    public int RecurrenceInterval { get; set; } = 1;
    public string RecurrenceUnit { get; set; } = "months";
    public string Suggestion { get; set; } = "Review category";
    public TransactionKind? UploadedKind { get; set; }
    public bool Duplicate { get; set; }
    public string RefundFor { get; set; } = "";
    public bool ExcludeFromImport { get; set; }
    public decimal ManualRefund { get; set; }
    public string SourceKey { get; set; } = "";
    public bool? MoneyIn { get; set; }

    /// <summary>
    /// Same invariant yyyy-MM form that BudgetPeriods.Plan writes into MonthPlan.Month.
    /// </summary>
    public string Month => Date.ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture);
}

public sealed class Statement
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string FileName { get; set; } = "";
    public string Hash { get; set; } = "";
    public string Bank { get; set; } = "";
    public List<AccountBalance> Balances { get; set; } = [];
    public string Owner { get; set; } = "";
    public string Period { get; set; } = "";
    public bool PdfRemoved { get; set; }
    public bool PdfDeleted { get; set; }
    public int Pages { get; set; }
    public List<Transaction> Draft { get; set; } = [];
    public List<string> Warnings { get; set; } = [];
    public List<string> Checks { get; set; } = [];
    public bool Imported { get; set; }
    public bool HasParseErrors { get; set; }
}

public sealed class Category
{
    public string Name { get; set; } = "";
    public string Group { get; set; } = "Spending";
    public BudgetSchedule? Schedule { get; set; }
    public decimal? PeriodAmount { get; set; }
    /// <summary>
    /// Keyed by BudgetRange.Key; an entry fixes this category's target for that one period when
    /// BudgetPeriods.Plan builds a plan.
    /// </summary>
    public Dictionary<string, decimal> PeriodTargets { get; set; } = [];
    public bool MinimumGoal { get; set; }
    public bool Special { get; set; }
    public bool Archived { get; set; }
    public bool IncludeMonthly { get; set; }
    public decimal TotalTarget { get; set; }
    public string Color { get; set; } = BudgetColor.Default;
    public DateOnly Starts { get; set; } = DateOnly.FromDateTime(DateTime.Today);
    public DateOnly Ends { get; set; } = DateOnly.FromDateTime(DateTime.Today);
    public Dictionary<string, decimal> Allocations { get; set; } = [];
    public bool UsesTitheFormula { get; set; }
    public decimal DefaultBudget { get; set; }
    public bool IgnoreInOutcome { get; set; }
}

public sealed class MonthPlan
{
    public string Month { get; set; } = "";
    public decimal ExpectedIncome { get; set; } = 5500m;
    public decimal TithePercent { get; set; } = 10m;
    public bool AutomaticTithe { get; set; } = true;
    public Dictionary<string, decimal> Targets { get; set; } = [];
    /// <summary>
    /// BudgetPeriods.Plan sets an entry to null whenever it assigns the category a fixed period
    /// target.
    /// </summary>
    public Dictionary<string, decimal?> IncomePercentages { get; set; } = [];
}

public sealed class MerchantRule
{
    public string Key { get; set; } = "";
    public string Name { get; set; } = "";
    public string Category { get; set; } = "";
    public string OriginalName { get; set; } = "";
    public DateTimeOffset EditedAt { get; set; } = DateTimeOffset.UtcNow;
}

public sealed class IncomeRule
{
    public string Key { get; set; } = "";
    public string Account { get; set; } = "";
    public string Label { get; set; } = "";
    public TransactionKind Kind { get; set; } = TransactionKind.Income;
    public string OriginalName { get; set; } = "";
    public DateTimeOffset EditedAt { get; set; } = DateTimeOffset.UtcNow;
}

public sealed class BudgetMember
{
    public string Name { get; set; } = "";
    public bool Archived { get; set; }
}

public sealed class BudgetState
{
    public int Version { get; set; } = 3;
    public long Revision { get; set; }
    public List<Category> Categories { get; set; } = [];
    public List<MonthPlan> Plans { get; set; } = [];
    public List<Transaction> Transactions { get; set; } = [];
    public List<Statement> Statements { get; set; } = [];
    public List<MerchantRule> MerchantRules { get; set; } = [];
    public List<IncomeRule> IncomeRules { get; set; } = [];
    public List<DeletedTransaction> Deleted { get; set; } = [];
    public int CustomRetentionDays { get; set; } = 14;
    public bool TutorialAcknowledged { get; set; }
    public string ColorScheme { get; set; } = "sage";
    public bool DarkMode { get; set; }
    public List<string> CategoryOrder { get; set; } = [];
    public Dictionary<string, bool> PurchaseTotalBudgets { get; set; } = [];
    public BulkUndo? LastBulkEdit { get; set; }
    public BudgetSchedule Schedule { get; set; } = new();
    public Dictionary<string, MonthPlan> PeriodPlans { get; set; } = [];
    public List<BudgetAccount> Accounts { get; set; } = [];
    public List<AccountBalance> BankBalances { get; set; } = [];
    public List<string> Groups { get; set; } = ["Debt", "Fixed", "Savings", "Goals", "Spending", "Fun", "Other"];
    public List<BudgetMember> Members { get; set; } = [new() { Name = "Alex" }];
    public Dictionary<string, string> AccountBuyers { get; set; } = [];

    /// <summary>
    /// Deep copy by JSON round trip with default options, so the copy shares no lists or
    /// dictionaries with the original.
    /// </summary>
    public static T Copy<T>(T value) => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value))!;
}

public sealed class BulkUndo
{
    public DateTimeOffset At { get; set; } = DateTimeOffset.UtcNow;
    public List<Transaction> Before { get; set; } = [];
    public List<Transaction> After { get; set; } = [];
    public string RuleKey { get; set; } = "";
    public bool MerchantRuleChanged { get; set; }
    public bool DepositRuleChanged { get; set; }
    public MerchantRule? MerchantBefore { get; set; }
    public MerchantRule? MerchantAfter { get; set; }
    public IncomeRule? DepositBefore { get; set; }
    public IncomeRule? DepositAfter { get; set; }
}
