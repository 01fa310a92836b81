/*
 * Holds the editing operations for the budget state: saving one transaction with optional bulk
 * copying to rows from the same merchant, undoing the most recent bulk save, and renaming or
 * merging categories. AllRows and Matches define which rows an edit can reach: stored transactions
 * plus drafts of statements not yet imported. SaveEdit records a BulkUndo snapshot in
 * LastBulkEdit, which UndoBulk later checks and applies. Both category paths in ChangeCategory
 * clear that snapshot so an undo cannot restore rows or rules under a category that no longer
 * exists.
 */
using System.Text.Json;
using HouseholdBudget.Domain;

namespace HouseholdBudget.Services { public static class BudgetOperations {
    /// <summary>
    /// Draft rows count only while their statement is not marked Imported, so edits can reach a
    /// statement before it is imported.
    /// </summary>
    public static IEnumerable<Transaction> AllRows(BudgetState s)=>s.Transactions.Concat(s.Statements.Where(x=>!x.Imported).SelectMany(x=>x.Draft));
    // Every deposit type counts as a deposit when checking whether two rows
    // belong together.
    public static bool IsDeposit(Transaction t)=>t.Kind==TransactionKind.Deposit||t.Kind==TransactionKind.Income||t.Kind==TransactionKind.BuildingProgram||t.Kind==TransactionKind.NonIncomeDeposit;
    /// <summary>
    /// Candidates share the source's MerchantKey, are not flagged Duplicate, and exclude the source
    /// itself. Any deposit-family source matches any deposit-family row, while other kinds must
    /// match exactly. Results are sorted by date, then account.
    /// </summary>
    public static List<Transaction> Matches(BudgetState s,Transaction source)=>AllRows(s).Where(t=>t.Id!=source.Id&&!t.Duplicate&&t.MerchantKey==source.MerchantKey&&(IsDeposit(source)?IsDeposit(t):t.Kind==source.Kind)).OrderBy(t=>t.Date).ThenBy(t=>t.Account).ToList();
    public static void SaveEdit(BudgetState s,Transaction edit,bool isNew,IReadOnlyCollection<string> selected,bool remember){
        if(string.IsNullOrWhiteSpace(edit.Merchant))throw new InvalidOperationException("Enter a merchant or income source.");
        if(edit.Buyer=="Unassigned")throw new InvalidOperationException("Choose a buyer.");
        if(edit.Subscription){
            if(edit.Kind!=TransactionKind.Expense)throw new InvalidOperationException("Subscriptions must be expense transactions.");
            // RecurrenceUnit must be one of the four listed lowercase strings, and
            // RecurrenceInterval must fall in 1–1000 inclusive.
            if(edit.RecurrenceInterval<1||edit.RecurrenceInterval>1000||!(new[]{"days","weeks","months","years"}).Contains(edit.RecurrenceUnit))throw new InvalidOperationException("Choose a repeat interval between 1 and 1000.");
            if(!s.Groups.Contains("Subscriptions"))s.Groups.Add("Subscriptions");
            // A subscription category can contain only subscriptions. When
            // editing an ordinary expense into a subscription, use its own
            // Subscriptions category rather than moving every previously
            // purchased subscription into its current spending category.
            var selectedCategory=s.Categories.FirstOrDefault(c=>c.Name==edit.Category);
            if(selectedCategory?.Group!="Subscriptions"){
                // Picks the first free name that is not used outside the Subscriptions group. If
                // "Subscriptions" already belongs to another group, the loop tries "Subscriptions
                // 2", then "Subscriptions 3", and so on. A name that already exists inside the
                // Subscriptions group stops the loop and is reused.
                string name="Subscriptions";for(int i=2;s.Categories.Any(c=>c.Name==name&&c.Group!="Subscriptions");)name=$"Subscriptions {i++}";
                if(!s.Categories.Any(c=>c.Name==name))s.Categories.Add(new Category{Name=name,Group="Subscriptions"});
                edit.Category=name;
            }
        }
        var all=AllRows(s).ToList();
        var current=all.SingleOrDefault(t=>t.Id==edit.Id);if(!isNew&&current==null)throw new InvalidOperationException("This transaction is no longer available. Refresh and try again.");
        // A new row takes its original text from the typed merchant and derives its MerchantKey
        // from that text, so later matching uses the name as entered.
        if(isNew){if(current!=null)throw new InvalidOperationException("This transaction already exists.");edit.Original=edit.Merchant;edit.MerchantKey=Categorizer.Key(edit.Original);edit.UploadedKind=edit.Kind;}
        else {edit.Original=current!.Original;edit.MerchantKey=current.MerchantKey;edit.StatementId=current.StatementId;edit.SourceKey=current.SourceKey;edit.Account=current.Account;edit.AccountKey=current.AccountKey;edit.BalanceAfter=current.BalanceAfter;edit.UploadedKind=current.UploadedKind;if(!TransactionFlow.IsManual(current))edit.MoneyIn=current.MoneyIn;}
        if(TransactionFlow.IsManual(edit)){
            // A direction implied by the kind fills an unset choice. A kind that implies none
            // leaves the choice to the user.
            if(edit.MoneyIn==null)edit.MoneyIn=TransactionFlow.KindDirection(edit.Kind);
            if(edit.MoneyIn==null)throw new InvalidOperationException("Choose Deposit (+) or Withdrawal (−) for this manual transaction.");
            var kindDirection=TransactionFlow.KindDirection(edit.Kind);
            if(kindDirection!=null&&edit.MoneyIn!=(bool)kindDirection)throw new InvalidOperationException("The transaction type and money direction do not match. Choose a matching type or direction.");
        }
        var matches=current==null?new List<Transaction>():Matches(s,current);
        // Each selected id must still be among the current matches. Duplicate ids in the selection
        // collapse under Distinct, so they do not cause a false mismatch.
        var chosen=matches.Where(t=>selected.Contains(t.Id)).ToList();if(chosen.Count!=selected.Distinct().Count())throw new InvalidOperationException("The matching transaction list changed. Reopen the editor before applying changes.");
        // Bulk rules only apply when meanings match — both are deposits, or
        // both the same spending/card-payment type.
        if(chosen.Count>0&&(!IsDeposit(edit)||!IsDeposit(current!))&&edit.Kind!=current!.Kind)throw new InvalidOperationException("Change this transaction's type separately before using bulk editing.");
        // These two kinds always get their fixed category, whatever the user chose.
        if(edit.Kind==TransactionKind.Transfer)edit.Category="Transfers"; if(edit.Kind==TransactionKind.CardPayment)edit.Category="Credit card payments";
        if(edit.Kind!=TransactionKind.Refund)edit.RefundFor="";
        if(edit.Kind!=TransactionKind.Expense)edit.ManualRefund=0;
        // The snapshot is taken before any change, covering every bulk row and the stored version
        // of the edited row. UndoBulk writes it back.
        BulkUndo undo=new(){Before=BudgetState.Copy(chosen.Concat(current==null?[]:[current]).ToList()),RuleKey=edit.MerchantKey};
        if(remember){
            // A plain Deposit never creates an income rule. Afterwards, Single expects
            // RememberIncome to have left exactly one rule for the key.
            if(IsDeposit(edit)&&edit.Kind!=TransactionKind.Deposit){undo.DepositRuleChanged=true;undo.DepositBefore=BudgetState.Copy(s.IncomeRules.FirstOrDefault(r=>r.Key==edit.MerchantKey));Categorizer.RememberIncome(s,edit);undo.DepositAfter=BudgetState.Copy(s.IncomeRules.Single(r=>r.Key==edit.MerchantKey));}
            else if(edit.Kind==TransactionKind.Expense||edit.Kind==TransactionKind.Refund){
                // Removing every rule with this key before adding the new one leaves a single
                // merchant rule per key.
                undo.MerchantRuleChanged=true;undo.MerchantBefore=BudgetState.Copy(s.MerchantRules.FirstOrDefault(r=>r.Key==edit.MerchantKey));s.MerchantRules.RemoveAll(r=>r.Key==edit.MerchantKey);
                var rule=new MerchantRule{Key=edit.MerchantKey,OriginalName=Categorizer.StatementName(edit.Original),Name=edit.Merchant.Trim(),Category=edit.Category};s.MerchantRules.Add(rule);undo.MerchantAfter=BudgetState.Copy(rule);
            }
        }
        foreach(var x in chosen){x.Merchant=edit.Merchant.Trim();x.Category=edit.Category;x.Subscription=edit.Subscription;x.RecurrenceInterval=edit.RecurrenceInterval;x.RecurrenceUnit=edit.RecurrenceUnit;if(IsDeposit(edit))x.Kind=edit.Kind;MarkEdited(x);}MarkEdited(edit);
        // Existing rows are replaced in place: in Transactions if stored there, otherwise in the
        // draft of the statement whose id was copied from the stored row.
        if(isNew)s.Transactions.Add(edit);else if(s.Transactions.Any(t=>t.Id==edit.Id))s.Transactions[s.Transactions.FindIndex(t=>t.Id==edit.Id)]=edit;else {var d=s.Statements.Single(st=>st.Id==edit.StatementId).Draft;d[d.FindIndex(t=>t.Id==edit.Id)]=edit;}
        // A save with no bulk rows leaves any earlier LastBulkEdit in place.
        if(chosen.Count>0){undo.After=BudgetState.Copy(chosen.Append(edit).ToList());s.LastBulkEdit=undo;}
    }
    /// <summary>
    /// Plain deposits, and refunds not yet linked through RefundFor, stay unreviewed even after a
    /// manual edit.
    /// </summary>
    public static void MarkEdited(Transaction t){t.ManuallyEdited=true;t.EditedAt=DateTimeOffset.UtcNow;t.Suggestion="Edited by you";t.Reviewed=t.Kind!=TransactionKind.Deposit&&(t.Kind!=TransactionKind.Refund||t.RefundFor.Length>0);}
    /// <summary>
    /// Compares two values by their JSON text, so two nulls are equal, and objects with the same
    /// serialized fields are equal regardless of identity.
    /// </summary>
    static bool Same<T>(T a,T b)=>JsonSerializer.Serialize(a)==JsonSerializer.Serialize(b);
    /// <summary>
    /// Each row saved in After must still exist and serialize identically to the live row. All
    /// checks run before anything is written, so a refused undo changes nothing.
    /// </summary>
    public static void UndoBulk(BudgetState s){var undo=s.LastBulkEdit??throw new InvalidOperationException("There is no bulk edit to undo.");var all=AllRows(s).ToDictionary(t=>t.Id);if(undo.After.Any(t=>!all.TryGetValue(t.Id,out var live)||!Same(t,live)))throw new InvalidOperationException("An affected transaction changed after this bulk edit. Undo was stopped to preserve the newer edits.");
        // Because && binds tighter than ||, each rule comparison runs only when that rule type was
        // changed by the bulk edit.
        if(undo.MerchantRuleChanged&&!Same(undo.MerchantAfter,s.MerchantRules.FirstOrDefault(r=>r.Key==undo.RuleKey))||undo.DepositRuleChanged&&!Same(undo.DepositAfter,s.IncomeRules.FirstOrDefault(r=>r.Key==undo.RuleKey)))throw new InvalidOperationException("The saved rule changed after this bulk edit. Undo was stopped to preserve it.");
        // Each snapshot goes back to wherever its row lives now: Transactions if present,
        // otherwise the one statement draft that contains it.
        foreach(var before in undo.Before){var store=s.Transactions.Any(t=>t.Id==before.Id)?s.Transactions:s.Statements.Single(st=>st.Draft.Any(t=>t.Id==before.Id)).Draft;store[store.FindIndex(t=>t.Id==before.Id)]=BudgetState.Copy(before);}
        if(undo.MerchantRuleChanged){s.MerchantRules.RemoveAll(r=>r.Key==undo.RuleKey);if(undo.MerchantBefore!=null)s.MerchantRules.Add(undo.MerchantBefore);}
        if(undo.DepositRuleChanged){s.IncomeRules.RemoveAll(r=>r.Key==undo.RuleKey);if(undo.DepositBefore!=null)s.IncomeRules.Add(undo.DepositBefore);}s.LastBulkEdit=null;}
    public static bool Reserved(string name)=>name is "Uncategorized" or "Transfers" or "Credit card payments";
    /// <summary>
    /// The destination is looked up case-insensitively and then takes the stored casing. A
    /// case-only rename of the same category, such as "food" to "Food", matches the source itself
    /// and is refused.
    /// </summary>
    public static void ChangeCategory(BudgetState s,string from,string to,bool merge,bool moveBudget=false){to=to.Trim();if(Reserved(from))throw new InvalidOperationException("This category is used by the import system and cannot be removed or renamed.");if(to.Length is <1 or >60)throw new InvalidOperationException("Enter a category name of 1–60 characters.");if(from==to)throw new InvalidOperationException("Choose a different name or destination.");var source=s.Categories.Single(c=>c.Name==from);var existing=s.Categories.FirstOrDefault(c=>c.Name.Equals(to,StringComparison.OrdinalIgnoreCase));if(existing==source)throw new InvalidOperationException("Choose a different name.");if(existing!=null)to=existing.Name;
        if(!merge&&existing!=null)throw new InvalidOperationException("That category already exists. Use Move & remove to merge them.");

        // A saved bulk edit may have changed the same merchant/category data,
        // in which case undoing it could silently restore an old rule or
        // overwrite newer transactions.
        if(!merge){foreach(var p in s.Plans.Concat(s.PeriodPlans.Values)){var pct=BudgetMath.IncomePercentage(p,source);p.IncomePercentages.Remove(from);p.IncomePercentages[to]=pct;}if(s.PurchaseTotalBudgets.Remove(from,out var total))s.PurchaseTotalBudgets[to]=total;s.CategoryOrder=s.CategoryOrder.Select(n=>n==from?to:n).ToList();source.Name=to;foreach(var p in s.Plans.Concat(s.PeriodPlans.Values))if(p.Targets.Remove(from,out var target))p.Targets[to]=target;foreach(var t in AllRows(s).Concat(s.Deleted.Select(d=>d.Row)).Where(t=>t.Category==from))t.Category=to;foreach(var r in s.MerchantRules.Where(r=>r.Category==from)){r.Category=to;r.EditedAt=DateTimeOffset.UtcNow;}s.LastBulkEdit=null;return;}
        // A merge has two separate intentions: move the relationships
        // (assignments, overrides, rules and recent-bill exclusions), and
        // optionally carry the source's budget into the destination.
        if(existing==null&&source.Special){existing=BudgetState.Copy(source);existing.Name=to;existing.TotalTarget=moveBudget?source.TotalTarget:0;existing.Allocations=moveBudget?BudgetState.Copy(source.Allocations):new();s.Categories.Add(existing);moveBudget=false;} // A custom category keeps whichever display/goal settings already exist.
        if(moveBudget&&(source.Special||existing?.Special==true)){
            // Incomes are stored by month because they are income allocations.
            // Preserve each month's amount in either a custom destination's
            // own allocation, or the building total where both are built in.
            var months=source.Allocations.Keys.Concat(existing?.Allocations.Keys.AsEnumerable()??[]).Concat(s.Plans.Select(p=>p.Month)).Distinct().ToList();decimal changed=0;
            // Each month's source target is added either to a special destination's allocation or
            // to the destination's plan target. A month without a stored plan gets the plan
            // returned by BudgetMath.Plan, which is then stored. Clearing the income percentage
            // makes the new target a fixed amount.
            foreach(var month in months){var plan=BudgetMath.Plan(s,month);decimal v=BudgetMath.Target(plan,source);changed+=v;if(existing?.Special==true)existing.Allocations[month]=existing.Allocations.GetValueOrDefault(month)+v;else {if(!s.Plans.Any(x=>x.Month==month))s.Plans.Add(plan);else plan=s.Plans.Single(x=>x.Month==month);plan.Targets[to]=(existing==null?0:BudgetMath.Target(plan,existing))+v;plan.IncomePercentages[to]=null;}}
            // A special source adds its own TotalTarget. Otherwise the sum of the monthly amounts
            // is added; for example, 50 in two months adds 100.
            if(existing?.Special==true)existing.TotalTarget+=source.Special?source.TotalTarget:changed;moveBudget=false;
        }
        // This is reached only with merge set, so a budget is transferred only when moveBudget is
        // still true. Every plan loses its source entries either way.
        foreach(var p in s.Plans.Concat(s.PeriodPlans.Values)){decimal add=BudgetMath.Target(p,source); if(!merge||moveBudget){if(existing!=null&&BudgetMath.IncomePercentage(p,existing)!=null)throw new InvalidOperationException("Switch the destination to a fixed amount for affected months before transferring another budget into it.");p.Targets[to]=(existing==null?0:BudgetMath.Target(p,existing))+add;}p.Targets.Remove(from);p.IncomePercentages.Remove(from);}
        // A destination created by a merge gets no default budget unless the budget is moved, and
        // it does not keep the tithe-formula flag.
        if(existing==null){existing=new Category{Name=to,Group=source.Group,Color=source.Color,MinimumGoal=source.MinimumGoal,IgnoreInOutcome=source.IgnoreInOutcome,DefaultBudget=merge&&!moveBudget?0:source.DefaultBudget,UsesTitheFormula=!merge&&source.UsesTitheFormula};s.Categories.Add(existing);}
        else if(moveBudget)existing.DefaultBudget+=source.DefaultBudget;
        // Unlike a plain rename, merged rows, including deleted ones, are marked as edited, which
        // updates their review state and edit time.
        foreach(var t in AllRows(s).Concat(s.Deleted.Select(d=>d.Row)).Where(t=>t.Category==from)){t.Category=existing.Name;MarkEdited(t);}
        foreach(var r in s.MerchantRules.Where(r=>r.Category==from)){r.Category=existing.Name;r.EditedAt=DateTimeOffset.UtcNow;}s.Categories.Remove(source);s.LastBulkEdit=null;}
    }
}
