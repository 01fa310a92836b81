/*
 * Finds imported rows that copy a detail row of the same statement. A candidate has blank Original
 * text and no manual edit. A reparse must yield exactly one draft row with the same account, date,
 * amount and direction that has Original text, and that text must match exactly one other imported
 * row. Find only reports pairs and changes nothing.
 */
using HouseholdBudget.Domain;

namespace HouseholdBudget.Services;

public sealed record SummaryDuplicate(string DuplicateId,string OriginalId,string Statement,DateOnly Date,decimal Amount,string Account,string Merchant);

// Finds only summary/detail pairs that cannot plausibly be two purchases:
// same account/date/amount, same original column text, and no manual edits.
public static class SummaryDuplicateRepair
{
    public static List<SummaryDuplicate> Find(BudgetState state,Statement statement,Statement reparsed)
    {
        // A reparse with errors yields no pairs, so an incomplete parse cannot produce matches.
        if(reparsed.HasParseErrors)return[];
        var imported=state.Transactions.Where(t=>t.StatementId==statement.Id).ToList();
        var result=new List<SummaryDuplicate>();
        foreach(var copy in imported.Where(t=>string.IsNullOrWhiteSpace(t.Original)&&!t.ManuallyEdited))
        {
            var daily=reparsed.Draft.Where(t=>t.Account==copy.Account&&t.Date==copy.Date&&t.Amount==copy.Amount&&!string.IsNullOrWhiteSpace(t.Original)&&TransactionFlow.Incoming(t)==TransactionFlow.Incoming(copy)).ToList();
            // No draft row, or several, leaves the pairing ambiguous.
            if(daily.Count!=1)continue;
            var detail=imported.Where(t=>t.Id!=copy.Id&&t.Account==copy.Account&&t.Date==copy.Date&&t.Amount==copy.Amount&&t.Original==daily[0].Original).ToList();
            // Refund links in either direction, or a manual refund amount, exclude the candidate.
            if(detail.Count!=1||state.Transactions.Any(t=>t.RefundFor==copy.Id)||copy.RefundFor.Length>0||copy.ManualRefund!=0)continue;
            result.Add(new(copy.Id,detail[0].Id,statement.FileName,copy.Date,copy.Amount,copy.Account,detail[0].Merchant));
        }
        return result;
    }
}
