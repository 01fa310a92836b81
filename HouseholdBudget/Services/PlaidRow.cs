/*
 * Turns one bank transaction JSON object into a mutable record whose Imported, Removed, Changed
 * and PossibleOverlap flags the parser never sets. From reads transaction_id, account_id, date,
 * amount and pending with null-forgiving access, so a missing one throws instead of defaulting.
 */
using System.Text.Json.Serialization;
using System.Text.Json.Nodes;

namespace HouseholdBudget.Services;

public sealed record PlaidRow {
    /// <summary>
    /// Ignored by System.Text.Json, so this flag is left out when the record is serialized.
    /// </summary>
    [JsonIgnore] public bool PossibleOverlap { get; set; }
    public string Id { get; set; } = "";
    public string Account { get; set; } = "";
    public string Name { get; set; } = "";
    public DateOnly Date { get; set; }
    public DateOnly Posted { get; set; }
    public decimal Amount { get; set; }
    public string Currency { get; set; } = "USD";
    public string BankCategory { get; set; } = "";
    public bool Pending { get; set; }
    public bool Imported { get; set; }
    public bool Removed { get; set; }
    public bool Changed { get; set; }

    /// <summary>
    /// Date prefers authorized_date and falls back to the posted date, and Name prefers
    /// original_description over name. A missing currency becomes "Unknown", not the "USD"
    /// initializer.
    /// </summary>
    public static PlaidRow From(JsonNode row) => new() {
        Id = row["transaction_id"]!.GetValue<string>(),
        Account = row["account_id"]!.GetValue<string>(),
        Name = row["original_description"]?.GetValue<string>() ?? row["name"]!.GetValue<string>(),
        Posted = DateOnly.Parse(row["date"]!.GetValue<string>()),
        Date = DateOnly.Parse(row["authorized_date"]?.GetValue<string>() ?? row["date"]!.GetValue<string>()),
        Amount = row["amount"]!.GetValue<decimal>(),
        Currency = row["iso_currency_code"]?.GetValue<string>() ?? "Unknown",
        BankCategory = row["personal_finance_category"]?["detailed"]?.GetValue<string>() ?? "",
        Pending = row["pending"]!.GetValue<bool>()
    };
}
