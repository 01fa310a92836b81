/*
 * Applies a category to many purchases at once, recording before and after copies for undo. It
 * also lists the months a special category spans and spreads its total target over them.
 */
using HouseholdBudget.Domain;
namespace HouseholdBudget.Services;
public static class SelectionOperations
{
 public static void Categorize(BudgetState s,IReadOnlyCollection<string> ids,string category)
 {
  if(!s.Categories.Any(c=>c.Name==category&&!c.Archived))throw new InvalidOperationException("Choose an active category.");
  // A count mismatch means some ids no longer exist; deposits and refunds are refused here.
  var rows=s.Transactions.Where(t=>ids.Contains(t.Id)).ToList();if(rows.Count!=ids.Count||rows.Count==0)throw new InvalidOperationException("The selection changed. Review it again.");if(rows.Any(t=>t.Kind!=TransactionKind.Expense))throw new InvalidOperationException("Select purchases for category editing. Use the individual editor to classify deposits or link refunds.");
  // The before copy is taken before any edit, so the undo holds the original values.
  var before=BudgetState.Copy(rows);foreach(var t in rows){t.Category=category;BudgetOperations.MarkEdited(t);}s.LastBulkEdit=new(){Before=before,After=BudgetState.Copy(rows)};
 }
 /// <summary>
 /// Lists yyyy-MM keys from the start month through the end date; reversed dates or a span over 100
 /// years give an empty list.
 /// </summary>
 public static List<string> Months(Category c)
 {if(c.Ends<c.Starts || c.Ends.Year-c.Starts.Year>100)return [];List<string> result=[];for(var m=new DateOnly(c.Starts.Year,c.Starts.Month,1);m<=c.Ends;m=m.AddMonths(1))result.Add(m.ToString("yyyy-MM"));return result;}
 public static void SuggestAllocations(Category c)
 {
  // Each month gets the total divided evenly and floored to cents, and the last month absorbs the
  // remainder: 100 over three months gives 33.33, 33.33 and 33.34.
  var months=Months(c);if(months.Count==0)return;c.Allocations=months.ToDictionary(m=>m,m=>Math.Floor(c.TotalTarget/months.Count*100)/100);c.Allocations[months[^1]]+=c.TotalTarget-c.Allocations.Values.Sum();
 }
}
