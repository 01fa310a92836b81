/*
 * Runs an ordered chain of self-checks on special-category budgeting, one-off recategorization
 * with undo, renaming, and soft deletion with expiry and restore, then repeats deletion and
 * restore against an on-disk store during import. The in-memory checks all share one state object,
 * so each check depends on the changes made by the steps before it. The store section reads the
 * first PDF in root's Statements folder, so at least one must be there.
 */
using HouseholdBudget.Domain;

namespace HouseholdBudget.Services;

public static class SpecialBudgetAndDeletionTests
{
    /// <summary>
    /// Throws on the first failure instead of returning, so no later check runs against a state
    /// that an earlier failure left wrong.
    /// </summary>
    static void Check(bool pass,string name){if(!pass)throw new Exception("FAILED b0.3: "+name);Console.WriteLine("PASS b0.3 "+name);}
    public static void Run(string root)
    {
        var special=new Category{Name="Wedding",Special=true,Starts=new(2026,6,1),Ends=new(2026,8,31),TotalTarget=100m};
        SelectionOperations.SuggestAllocations(special);
        // A total of 100 over June to August splits as 33.33, 33.33 and 33.34, with the leftover
        // cent in August, so the three months still sum to exactly 100.
        Check(special.Allocations.Count==3&&special.Allocations.Values.Sum()==100m&&special.Allocations["2026-08"]==33.34m,"allocation suggestions preserve exact cents");
        var tx=new Transaction{Date=new(2026,8,3),Amount=80m,Category="Wedding",Merchant="Venue",SourceKey="venue"};
        var state=new BudgetState{Categories=[special,new Category{Name="Food",DefaultBudget=100m},new Category{Name="Uncategorized"}],
          Transactions=[tx]};
        // IncludeMonthly is not set yet, so the 80 spent at the venue is kept out of August's
        // total.
        Check(BudgetMath.Spent(state,"2026-08")==0m,"separate special spending excluded from monthly outcome");
        special.IncludeMonthly=true;
        Check(BudgetMath.Spent(state,"2026-08")==80m,"included special spending enters monthly outcome");
        var daily=OutcomeSeries.Build(state,new DateOnly(2026,8,1),"All groups",true);
        // The expected final budget of 133.34 is Food's default of 100 plus the special category's
        // August allocation of 33.34.
        Check(daily[1].Spent==0m&&daily[2].Spent==80m&&daily[^1].Budget==133.34m,"daily series uses cumulative spend and actual month allocations");
        var monthly=OutcomeSeries.Build(state,new DateOnly(2026,8,1),"All groups",false);
        Check(monthly[^1].Spent==daily[^1].Spent&&monthly[^1].Budget==daily[^1].Budget,"daily and monthly series agree");
        SelectionOperations.Categorize(state,[tx.Id],"Food");
        Check(tx.Category=="Food"&&state.MerchantRules.Count==0&&state.LastBulkEdit!=null,"one-off categorization has undo without changing rules");
        BudgetOperations.UndoBulk(state);
        Check(state.Transactions[0].Category=="Wedding","one-off undo restores category");
        BudgetOperations.ChangeCategory(state,"Wedding","Our wedding",false);
        Check(state.Categories.Any(x=>x.Name=="Our wedding"&&x.Special&&x.TotalTarget==100m&&x.Allocations.Count==3),
          "special rename preserves plan");
        var custom=state.Transactions[0];
        // DeletedAt is moved 16 days back so the row counts as past its retention period.
        DeletionOperations.Delete(state,[custom.Id]);state.Deleted[0].DeletedAt=DateTimeOffset.UtcNow.AddDays(-16);
        Check(DeletionOperations.PurgeExpired(state,DateTimeOffset.UtcNow)==1,"custom deletion expires after retention period");
        var bank=new Transaction{Date=new(2026,8,1),Amount=20m,Category="Food",Merchant="Bank purchase",StatementId=Guid.NewGuid().ToString("N"),SourceKey="bank"};
        state.Transactions.Add(bank);
        // DeletedAt is moved back a full year, but a row with a StatementId must still survive the
        // purge.
        DeletionOperations.Delete(state,[bank.Id]);state.Deleted[0].DeletedAt=DateTimeOffset.UtcNow.AddYears(-1);
        Check(DeletionOperations.PurgeExpired(state,DateTimeOffset.UtcNow)==0,"statement deletion never expires");
        DeletionOperations.Restore(state,bank.Id);
        Check(state.Transactions.Any(x=>x.Id==bank.Id),"deleted statement can be restored");
        var refund=new Transaction{Date=new(2026,8,4),Amount=3m,Category="Food",Kind=TransactionKind.Refund,RefundFor=bank.Id};
        // The purchase is deleted after its refund, so when the refund is restored the row it
        // points to is gone.
        state.Transactions.Add(refund);DeletionOperations.Delete(state,[refund.Id]);DeletionOperations.Delete(state,[bank.Id]);
        DeletionOperations.Restore(state,refund.Id);
        Check(state.Transactions.Single(x=>x.Id==refund.Id).RefundFor=="","refund restored without missing purchase returns to review");
        // Each run gets its own directory under root/tmp, so repeated runs never share store
        // files.
        var dataDirectory=Path.Combine(root,"tmp",$"b03-tests-{Guid.NewGuid():N}"); var store=new BudgetStore(root,dataDirectory);
        var pdf=Directory.GetFiles(Path.Combine(root,"Statements"),"*.pdf").First();
        var statement=store.AddStatement(File.ReadAllBytes(pdf),Path.GetFileName(pdf)); var original=store.Import(statement.Id);
        var row=store.Read().Transactions.First(); store.Update(x=>DeletionOperations.Delete(x,[row.Id]));
        store.RemoveImport(statement.Id,store.Read().Revision);
        // Importing again gives one row fewer than the first import, because the deleted bank row
        // stays suppressed.
        Check(store.Import(statement.Id)==original-1,"individual deletion stays suppressed through remove-import and reimport");
        store.Update(x=>DeletionOperations.Restore(x,row.Id));
        Check(store.Read().Transactions.Count==original,"restore adds exactly one deleted bank row");
        var backup=store.Backup();store.Restore(backup);Check(store.Read().Version==3,"b0.3 backup round trip");
    }
}
