/*
 * Runs a sequence of self-checking scenarios: bulk edits and their undo, deposit classification
 * rules, category rename and merge, transfer matching, V1 migration, and removing and reimporting
 * a statement with a backup round trip. Check throws on the first failed expectation, so a later
 * scenario runs only if every earlier check passed. The first block reuses one state throughout,
 * and each UndoBulk depends on the LastBulkEdit left by the SaveEdit just before it. The final
 * block reads the first PDF under root's Statements folder and writes into a fresh directory under
 * root's tmp folder.
 */
using HouseholdBudget.Domain;
namespace HouseholdBudget.Services;
public static class BulkEditAndRuleTests
{
 /// <summary>
 /// A failure throws a plain Exception carrying the label, which ends Run; each pass is printed to
 /// the console.
 /// </summary>
 static void Check(bool ok,string label){if(!ok)throw new Exception("FAILED V2: "+label);Console.WriteLine("PASS V2 "+label);}
 /// <summary>
 /// Every row costs 20, falls on the 5th of the given 2026 month and starts in Food. Edited rows
 /// carry a note so later checks can prove that bulk edits leave notes alone. MerchantKey is
 /// derived from the raw text, and SourceKey is random so rows never share one.
 /// </summary>
 static Transaction Row(string raw,int month=8,bool edited=false)=>new(){Date=new(2026,month,5),Amount=20,Original=raw,Merchant=raw,MerchantKey=Categorizer.Key(raw),Category="Food",Buyer="Jordan",ManuallyEdited=edited,Notes=edited?"Preserve my note":"",SourceKey=Guid.NewGuid().ToString("N")};
 /// <summary>
 /// The Food 100 and Gas 50 defaults are the numbers the merge check adds to 150.
 /// </summary>
 static BudgetState Seed()=>new(){Categories=[new(){Name="Food",DefaultBudget=100},new(){Name="Gas",DefaultBudget=50},new(){Name="Uncategorized"},new(){Name="Transfers",IgnoreInOutcome=true},new(){Name="Credit card payments",IgnoreInOutcome=true}]};
 public static void Run(string root)
 {
  var state=Seed();
  // Three rows differ only in terminal ID and fall in months 8, 7 and 6; the June row is manually
  // edited. The fuel row has an extra word in its raw text.
  var first=Row("Card Purchase Smith's Terminal ID: 123");var old=Row("Card Purchase Smith's Terminal ID: 456",7);var protectedRow=Row("Card Purchase Smith's Terminal ID: 789",6,true);var fuel=Row("Card Purchase Smith's Fuel Terminal ID: 321");
  state.Transactions.AddRange([first,old,protectedRow,fuel]);
  var matches=BudgetOperations.Matches(state,first);
  // Exactly two matches are expected: one of them is the July row, and the fuel row is not among
  // them.
  Check(matches.Count==2 && matches.Any(t=>t.Month=="2026-07") && matches.All(t=>t.Id!=fuel.Id),"original-name matching spans months without merging fuel");
  var updated=BudgetState.Copy(first);updated.Merchant="Smith's groceries";updated.Category="Gas";
  // The selection names only the July row. After the undo the saved merchant rule is expected to
  // be gone, which ties the trailing true to saving a rule.
  BudgetOperations.SaveEdit(state,updated,false,[old.Id],true);
  BudgetStore.Validate(state);
  Check(state.Transactions.Single(t=>t.Id==old.Id).Category=="Gas" && protectedRow.Category=="Food" && fuel.Category=="Food","bulk selection leaves protected and unmatched rows untouched");
  // The July row's 20 moves from Food to Gas, so July Gas spending becomes 20 and July Food
  // becomes 0.
  Check(BudgetMath.Spent(state,"2026-07","Gas",null,false)==20 && BudgetMath.Spent(state,"2026-07","Food",null,false)==0,"bulk changes recalculate historical budgets");
  // Two after-images are expected, the edited row and the selected July row.
  Check(state.LastBulkEdit?.After.Count==2 && old.ManuallyEdited,"bulk edits retain undo and manual-edit markers");
  BudgetOperations.UndoBulk(state);
  Check(state.Transactions.Single(t=>t.Id==old.Id).Category=="Food" && state.MerchantRules.Count==0 && !state.Transactions.Single(t=>t.Id==old.Id).ManuallyEdited,"undo restores rows, protection flags and saved rule");
  // The protected row is now selected explicitly and no rule is saved; the note check shows only
  // the edited fields change.
  BudgetOperations.SaveEdit(state,updated,false,[protectedRow.Id],false);
  Check(state.Transactions.Single(t=>t.Id==protectedRow.Id).Category=="Gas" && state.Transactions.Single(t=>t.Id==protectedRow.Id).Notes=="Preserve my note","explicit protected selection changes only intended bulk fields");
  // The July row is not part of the latest bulk edit, so its new note must survive this undo.
  state.Transactions.Single(t=>t.Id==old.Id).Notes="Unrelated later edit";BudgetOperations.UndoBulk(state);
  Check(state.Transactions.Single(t=>t.Id==old.Id).Notes=="Unrelated later edit","undo preserves unrelated later edits");
  // Re-establish the affected row as the latest edit, then verify that undo refuses stale state.
  BudgetOperations.SaveEdit(state,updated,false,[old.Id],false);
  state.Transactions.Single(t=>t.Id==old.Id).Notes="Newer edit on affected row";
  // The thrown Exception is not an InvalidOperationException, so if UndoBulk returns normally it
  // escapes the catch and fails the run.
  try{BudgetOperations.UndoBulk(state);throw new Exception("Undo accepted stale state");}
  catch(InvalidOperationException){Check(true,"undo refuses to overwrite newer affected edits");}

  // Deposit-specific bulk classifications also save a default rule.
  var deposits=Seed();
  // Two deposits share the raw text but sit in different accounts and months.
  var incomeDep=Row("Dividend Deposit");incomeDep.Kind=TransactionKind.Deposit;incomeDep.Account="MACU share 01";
  var nonIncomeDep=Row("Dividend Deposit",7);nonIncomeDep.Kind=TransactionKind.Deposit;nonIncomeDep.Account="MACU share 20";
  // This row is not in the requested selection; protected rows may not change.
  var protectedDep=Row("Dividend Deposit",6,true);protectedDep.Kind=TransactionKind.Income;protectedDep.Account="Other account";
  deposits.Transactions.AddRange([incomeDep,nonIncomeDep,protectedDep]);
  var depositEdit=BudgetState.Copy(incomeDep);depositEdit.Kind=TransactionKind.NonIncomeDeposit;depositEdit.Merchant="Interest";
  // The selection holds only the July deposit; the edited August deposit is included through the
  // copy. The June row is a manual Income row and is left out.
  BudgetOperations.SaveEdit(deposits,depositEdit,false,[nonIncomeDep.Id],true);
  BudgetStore.Validate(deposits);
  // The saved rule key is expected in upper case even though the raw text is mixed case.
  Check(deposits.IncomeRules.Single().Key=="DIVIDEND DEPOSIT" && nonIncomeDep.Kind==TransactionKind.NonIncomeDeposit && protectedDep.Kind==TransactionKind.Income,"deposit bulk classification crosses accounts but protects prior edits");
  var future=Row("Dividend Deposit",9);future.Kind=TransactionKind.Deposit;future.Account="New account";
  // The future row is never added to the state, so only the saved rule can classify it.
  Categorizer.Apply(deposits,future);
  Check(future.Kind==TransactionKind.NonIncomeDeposit && future.Merchant=="Interest" && !future.ManuallyEdited,"future non-income rule applies across accounts without manual marker");
  // The August deposit became a non-income deposit, and its 20 is expected to count toward neither
  // August spending nor income.
  Check(BudgetMath.Spent(deposits,"2026-08",null,null,false)==0 && !deposits.Transactions.Any(t=>t.Month=="2026-08"&&t.Kind==TransactionKind.Income),"non-income deposits affect neither budget nor income");
  // Changing the stored rule in place must change the next classification.
  deposits.IncomeRules.Single().Kind=TransactionKind.Income;
  future.Kind=TransactionKind.Deposit;
  Categorizer.Apply(deposits,future);
  Check(future.Kind==TransactionKind.Income,"manager rule classification update affects future deposits");
  deposits.IncomeRules.Clear();
  // Reviewed is cleared as well, so the row is handled like a fresh import.
  future.Kind=TransactionKind.Deposit;future.Reviewed=false;
  Categorizer.Apply(deposits,future);
  Check(future.Kind==TransactionKind.Deposit,"removing a default restores future deposit review");
  var manualDep=Row("Dividend Deposit",9,true);manualDep.Kind=TransactionKind.NonIncomeDeposit;
  Categorizer.Apply(deposits,manualDep);
  Check(manualDep.Kind==TransactionKind.NonIncomeDeposit,"automatic processing preserves manual edits");

  // Category rename/merge optionally combines or transfers budgets.
  var targetState=Seed();targetState.Transactions.Add(Row("Test"));
  targetState.Plans.Add(new(){Month="2026-08",Targets=new(){["Food"]=120,["Gas"]=40}});
  var untouched=BudgetState.Copy(targetState);
  var merged=true;
  // A merge with budget transfer adds Food into Gas: the plan target becomes 40+120=160 and the
  // default becomes 50+100=150.
  BudgetOperations.ChangeCategory(targetState,"Food","Gas",merged,true);
  BudgetStore.Validate(targetState);
  Check(targetState.Plans[0].Targets["Gas"]==160 && targetState.Categories.Single(c=>c.Name=="Gas").DefaultBudget==150 && targetState.Transactions[0].Category=="Gas","category merge optionally combines monthly and future budgets");
  // The copy is taken before the merge, so declining the transfer can be checked from the same
  // starting point: Gas stays at 40 and 50.
  BudgetOperations.ChangeCategory(untouched,"Food","Gas",merged,false);
  BudgetStore.Validate(untouched);
  Check(untouched.Plans[0].Targets["Gas"]==40 && untouched.Categories.Single(c=>c.Name=="Gas").DefaultBudget==50,"declining budget transfer preserves destination budgets");
  var renamed=Seed();renamed.Transactions.Add(Row("Test"));
  BudgetOperations.ChangeCategory(renamed,"Food","Groceries",false,false);
  Check(renamed.Transactions[0].Category=="Groceries" && renamed.Categories.Single(c=>c.Name=="Groceries").DefaultBudget==100,"rename preserves default targets");
  var brandNew=Seed();brandNew.Transactions.Add(Row("Test"));
  // The merge flag is set, but without a budget transfer the new category starts at 0.
  BudgetOperations.ChangeCategory(brandNew,"Food","New category",true,false);
  Check(brandNew.Categories.Single(c=>c.Name=="New category").DefaultBudget==0 && brandNew.Transactions[0].Category=="New category","new destination without budget transfer");
  // Removing a default category must not break a later import rule which points to it.
  var missingDefault=Row("FIVE GUYS");missingDefault.Category="Uncategorized";
  // Food no longer exists in this state, yet applying rules must leave the row in Uncategorized.
  Categorizer.Apply(brandNew,missingDefault);
  Check(missingDefault.Category=="Uncategorized","removed default category does not break future imports");

  // A manually chosen direction in either transfer leg must survive transfer
  // re-matching.
  var tState=Seed();
  var manualWithdrawal=Row("Withdrawal",8,true);manualWithdrawal.Account="A";
  var unreviewedDeposit=Row("Deposit");unreviewedDeposit.Kind=TransactionKind.Deposit;unreviewedDeposit.Account="B";
  tState.Transactions.AddRange([manualWithdrawal,unreviewedDeposit]);
  // Both rows cost 20 on the same date in different accounts, which forms a transfer candidate
  // pair.
  Categorizer.MatchOwnTransfers(tState);
  Check(manualWithdrawal.Kind==TransactionKind.Expense && unreviewedDeposit.Kind==TransactionKind.Deposit,"transfer matching leaves manual decisions intact");

  // Migrating V1 data derives manual-edit markers from the suggestion text.
  var v1=Seed();v1.Version=1;
  var v1Edited=Row("Card Purchase Smith's");v1Edited.Suggestion="Edited by you";
  var v1Suggestion=Row("Card Purchase Smith's Fuel");v1Suggestion.Reviewed=true;v1Suggestion.Suggestion="Your merchant rule";
  v1.Transactions.AddRange([v1Edited,v1Suggestion]);
  // A single Upgrade call is expected to move version 1 straight to 3.
  SchemaMigration.Upgrade(v1);BudgetStore.Validate(v1);
  Check(v1.Version==3 && v1Edited.ManuallyEdited && !v1Suggestion.ManuallyEdited,"V1 migration distinguishes manual and automated edits");

  // Removing an import keeps the statement PDF for a later reimport.
  var dir=Path.Combine(root,"tmp","v2-tests-"+Guid.NewGuid().ToString("N"));
  var store=new BudgetStore(root,dir);
  // First throws if the Statements folder holds no PDF.
  var pdf=Directory.GetFiles(Path.Combine(root,"Statements"),"*.pdf").First();
  var imported=store.AddStatement(File.ReadAllBytes(pdf),Path.GetFileName(pdf));
  var originalImportCount=store.Import(imported.Id);
  var before=store.Read();
  var expense=before.Transactions.First(t=>t.Kind==TransactionKind.Expense);
  // The refund lies outside the imported rows but points at one of them, so removing the import
  // must clear its link.
  store.Update(state=>state.Transactions.Add(new(){Date=new DateOnly(2026,9,2),Amount=1,Kind=TransactionKind.Refund,RefundFor=expense.Id,Category=expense.Category,Buyer="Jordan",SourceKey="manual-refund"}));
  // The current Revision is passed along with the statement id.
  var remaining=store.RemoveImport(imported.Id,store.Read().Revision);
  var after=store.Read();
  // Only the manual refund is left, with its link cleared, and the statement entry stays but is
  // marked as not imported.
  Check(remaining==originalImportCount && after.Transactions.Count==1 && after.Transactions[0].RefundFor=="" && !after.Statements[0].Imported && File.Exists(store.StatementPath(imported.Id)),"remove import retains PDF, removes rows and unlinks external refunds");
  Check(store.Import(imported.Id)==originalImportCount,"retained statement can be reimported without duplicate blocking");
  // The backup holds the reimported rows plus the manual refund, hence the count of
  // originalImportCount+1.
  var backup=store.Backup();store.Restore(backup);Check(store.Read().Transactions.Count==originalImportCount+1,"V2 backup round trip");
 }
}
