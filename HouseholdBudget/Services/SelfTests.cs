/*
 * Runs the end-to-end self-test suite against the repository's reference workbook and statement
 * PDFs, printing a PASS line per check. It finds the repository root, checks workbook loading and
 * a tithing target, parses every statement twice to test extraction and duplicate detection, then
 * checks budget math on a small in-memory state. It finishes with a disk store in a fresh temp
 * folder and two further suites. The first failed check throws, which is printed to stderr and
 * turned into exit code 1; otherwise it returns 0.
 */
using HouseholdBudget.Domain;
namespace HouseholdBudget.Services;
public static class SelfTests{
 /// <summary>
 /// Climbs parent folders until one holds "Refrences"; at the filesystem root GetParent gives null
 /// and the run stops with "Run from the repository."
 /// </summary>
 public static int Run(){try{var root=Directory.GetCurrentDirectory();while(!Directory.Exists(Path.Combine(root,"Refrences"))){root=Directory.GetParent(root)?.FullName??throw new Exception("Run from the repository.");}var wb=WorkbookReference.Read(Path.Combine(root,"Refrences","Budgeting Spread Sheet.xlsx"));
  Check(wb.Categories.Count>=26,"Workbook categories loaded");Check(BudgetMath.Target(BudgetMath.Plan(wb,"2026-09"),wb.Categories.Single(c=>c.Name=="Tithing"))==550,"Expected-income tithing formula");
  // Each PDF gets a new parser and is parsed against the same workbook, which gathers rows from
  // earlier PDFs as the loop runs.
  foreach(var pdf in Directory.GetFiles(Path.Combine(root,"Statements"),"*.pdf")){var parsed=new StatementParser().Parse(File.ReadAllBytes(pdf),Path.GetFileName(pdf),wb);
   Console.WriteLine($"{parsed.FileName}: {parsed.Draft.Count} rows; {parsed.Owner}; {parsed.Checks.Count} reconciled; errors={parsed.HasParseErrors}");foreach(var warning in parsed.Warnings)Console.WriteLine("  "+warning);
   Check(parsed.Draft.Count>0,"PDF extracted");Check(parsed.Owner!="Unassigned","Primary owner detected");Check(parsed.Draft.Select(t=>t.SourceKey).Distinct().Count()==parsed.Draft.Count,"Distinct rows preserved");
   // Fixed totals per transaction kind apply only when the parser reports the bank as USAA; the
   // last check needs a row dated the 7th that posted on the 8th.
   if(parsed.Bank=="USAA"){Check(parsed.Draft.Where(t=>t.Kind==TransactionKind.Expense).Sum(t=>t.Amount)==2021.73m,"USAA purchases match statement");Check(parsed.Draft.Where(t=>t.Kind==TransactionKind.CardPayment).Sum(t=>t.Amount)==1830.02m,"USAA payments match statement");Check(parsed.Draft.Where(t=>t.Kind==TransactionKind.Refund).Sum(t=>t.Amount)==11.61m,"USAA refunds match statement");Check(parsed.Draft.Any(t=>t.Date.Day==7&&t.Posted?.Day==8),"Purchase date takes priority over posting date");}
   // Adding the draft rows to the workbook first means the second parse of the same bytes must
   // mark every row Duplicate.
   wb.Transactions.AddRange(parsed.Draft);var repeat=new StatementParser().Parse(File.ReadAllBytes(pdf),Path.GetFileName(pdf),wb);Check(repeat.Draft.All(t=>t.Duplicate),"Repeat import detects duplicates");Check(!parsed.HasParseErrors,"Statement reconciliation");
  }
  // A 100 purchase in August, a 25 refund in September linked through RefundFor, and a 500 August
  // transfer.
  var purchase=new Transaction{Date=new(2026,8,3),Amount=100,Category="Food",Buyer="Zenlebex"};var demo=new BudgetState{Categories=[new Category{Name="Food",DefaultBudget=200}],Transactions=[purchase,new Transaction{Date=new(2026,9,2),Amount=25,Kind=TransactionKind.Refund,RefundFor=purchase.Id},new Transaction{Date=new(2026,8,4),Amount=500,Kind=TransactionKind.Transfer}]};
  // August expects 100 − 25 = 75: the refund counts against the purchase's month, and the transfer
  // adds nothing; September stays 0.
  Check(BudgetMath.Spent(demo,"2026-08")==75,"Cross-month partial refund restores original budget; transfer excluded");Check(BudgetMath.Spent(demo,"2026-09")==0,"Refund does not reduce wrong month");
  // August underspent by 125, yet September's target must still equal the 200 default.
  demo.Categories[0].IgnoreInOutcome=true;Check(BudgetMath.Spent(demo,"2026-08",null,null,true)==0&&BudgetMath.Spent(demo,"2026-08")==75,"Ignored category visible in budget, excluded in outcome");Check(BudgetMath.Target(BudgetMath.Plan(demo,"2026-09"),demo.Categories[0])==200,"No unused-budget rollover");
  // A GUID-named folder keeps each run's store apart; the check clears all transactions after
  // taking a backup and expects Restore to bring back the imported count.
  var temp=Path.Combine(root,"tmp","tests-"+Guid.NewGuid().ToString("N"));var store=new BudgetStore(root,temp);var statementPath=Directory.GetFiles(Path.Combine(root,"Statements"),"*.pdf")[0];var stored=store.AddStatement(File.ReadAllBytes(statementPath),Path.GetFileName(statementPath));var imported=store.Import(stored.Id,false);Check(imported>0&&store.Read().Transactions.Count==imported,"Reviewed import persists");var backup=store.Backup();store.Update(s=>s.Transactions.Clear());store.Restore(backup);Check(store.Read().Transactions.Count==imported,"Backup restore preserves transactions and PDFs");BulkEditAndRuleTests.Run(root);SpecialBudgetAndDeletionTests.Run(root);Console.WriteLine("All checks passed.");return 0;}catch(Exception exception){Console.Error.WriteLine(exception);return 1;}}
 /// <summary>
 /// Throws on the first false condition, so checks after it do not run.
 /// </summary>
 static void Check(bool condition,string name){if(!condition)throw new Exception("FAILED: "+name);Console.WriteLine("PASS "+name);}
}
