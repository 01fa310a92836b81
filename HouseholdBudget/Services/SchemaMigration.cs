/*
 * Brings a loaded budget state to version 3 in place. Version 2 only needs the number raised, and
 * any version other than 1, 2 or 3 throws. Version 1 rows get derived flags and recomputed
 * merchant keys, and merchant and income rules are re-keyed to the new keys by way of the rows
 * that carried the old ones.
 */
using HouseholdBudget.Domain;

namespace HouseholdBudget.Services;

public static class SchemaMigration
{
 public static void Upgrade(BudgetState s)
 {
  if(s.Version==3)return;
  if(s.Version==2){s.Version=3;return;}
  if(s.Version!=1)throw new InvalidOperationException("Unsupported budget database version.");
  // The old keys must be captured before the next line overwrites MerchantKey; ToDictionary throws
  // if two rows share an id.
  var rows=BudgetOperations.AllRows(s).ToList();var oldKeys=rows.ToDictionary(t=>t.Id,t=>t.MerchantKey);
  // UploadedKind is filled only when it is empty, and Income maps to Deposit.
  foreach(var t in rows){t.ManuallyEdited=t.ManualRefund>0||t.ExcludeFromImport||t.Suggestion is "Edited by you" or "Approved by you";t.UploadedKind??=t.Kind==TransactionKind.Income?TransactionKind.Deposit:t.Kind;t.MerchantKey=Categorizer.Key(t.Original);}
  var merchantRules=new List<MerchantRule>();
  foreach(var rule in s.MerchantRules)
  {
   // Yields one row for each distinct new key among the rows that had this rule's old key, so one
   // rule can split into several.
   var matches=rows.Where(t=>oldKeys[t.Id]==rule.Key).GroupBy(t=>t.MerchantKey).Select(g=>g.First()).ToList();
   // A rule that matches no row is kept under its old key.
   if(matches.Count==0){rule.OriginalName=rule.Key;merchantRules.Add(rule);}
   foreach(var t in matches)merchantRules.Add(new(){Key=t.MerchantKey,OriginalName=Categorizer.StatementName(t.Original),Name=rule.Name,Category=rule.Category,EditedAt=DateTimeOffset.MinValue});
  }
  // When several rules land on one key, the last added wins.
  s.MerchantRules=merchantRules.GroupBy(r=>r.Key).Select(g=>g.Last()).ToList();
  var incomeRules=new List<IncomeRule>();
  foreach(var rule in s.IncomeRules)
  {
   var matches=rows.Where(t=>oldKeys[t.Id]==rule.Key).GroupBy(t=>t.MerchantKey).Select(g=>g.First()).ToList();
   // An unmatched income rule also loses its account.
   if(matches.Count==0){rule.OriginalName=rule.Key;rule.Account="";incomeRules.Add(rule);}
   foreach(var t in matches)incomeRules.Add(new(){Key=t.MerchantKey,OriginalName=Categorizer.StatementName(t.Original),Label=rule.Label,Kind=TransactionKind.Income,EditedAt=DateTimeOffset.MinValue});
  }
  s.IncomeRules=incomeRules.GroupBy(r=>r.Key).Select(g=>g.Last()).ToList();
  // Sets the flag to false for every category except one named exactly Tithing.
  foreach(var c in s.Categories)c.UsesTitheFormula=c.Name is "Tithing";
  s.Version=3;
 }
}
