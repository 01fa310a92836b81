/*
 * Binds query-string values from the page URL onto Home, one nullable string per key; absent keys
 * leave null, and values stay unparsed here.
 */
using Microsoft.AspNetCore.Components;

namespace HouseholdBudget.Components.Pages;

public partial class Home
{
    /// <summary>
    /// The Name argument, not the property name, is the URL key, so renaming the property keeps
    /// links working but changing Name breaks them.
    /// </summary>
    [SupplyParameterFromQuery(Name = "statement")]
    public string? RequestedStatement { get; set; }

    [SupplyParameterFromQuery(Name = "transaction")]
    public string? RequestedTransaction { get; set; }

    /// <summary>
    /// "statements" is a separate key from "statement"; both may appear and bind independently.
    /// </summary>
    [SupplyParameterFromQuery(Name = "statements")]
    public string? RequestedStatementFilter { get; set; }

    [SupplyParameterFromQuery(Name = "account")]
    public string? RequestedAccount { get; set; }

    [SupplyParameterFromQuery(Name = "category")]
    public string? RequestedCategory { get; set; }

    /// <summary>
    /// "from" and "to" arrive as raw text, unchecked as dates or order.
    /// </summary>
    [SupplyParameterFromQuery(Name = "from")]
    public string? RequestedFromDate { get; set; }

    [SupplyParameterFromQuery(Name = "to")]
    public string? RequestedToDate { get; set; }

    [SupplyParameterFromQuery(Name = "source")]
    public string? RequestedSource { get; set; }

    [SupplyParameterFromQuery(Name = "month")]
    public string? RequestedMonth { get; set; }

    [SupplyParameterFromQuery(Name = "transactions")]
    public string? RequestedTransactionFilter { get; set; }

    [SupplyParameterFromQuery(Name = "pdf")]
    public string? RequestedPdfRemoval { get; set; }

    [SupplyParameterFromQuery(Name = "statementsEdit")]
    public string? RequestedStatementsEdit { get; set; }

    [SupplyParameterFromQuery(Name = "budget")]
    public string? RequestedBudgets { get; set; }
}
