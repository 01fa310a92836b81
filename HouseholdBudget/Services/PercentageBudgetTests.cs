using HouseholdBudget.Domain;
namespace HouseholdBudget.Services;
public static class PercentageBudgetTests{public static int Run()
{
    const int initialPercent=20,changedPercent=5,futurePercent=25,invalidPercent=101;
    try
    {
        Check(AccountGoalMath.Monthly(1200m,200m,new(2026,1,1),new(2027,1,1))==83.39m,"Goal uses remaining balance over time and rounds up");
        Check(AccountGoalMath.Monthly(100m,200m,new(2026,1,1),new(2027,1,1))==0m,"Reached goal needs no contributions");
        var editState=new BudgetState{Categories=[new(){Name="Food",Group="Spending"},new(){Name="Uncategorized"}]};
        var expense=new Transaction{Merchant="Membership",Category="Food",Buyer="Robin",Date=new(2026,1,1),Amount=10m,MoneyIn=false,Subscription=true,RecurrenceInterval=2,RecurrenceUnit="weeks"};
        // The test expects this save to move the subscription into a "Subscriptions" category
        // while leaving Food's group untouched.
        BudgetOperations.SaveEdit(editState,expense,true,[],false);
        Check(editState.Categories.Single(c=>c.Name=="Food").Group=="Spending"&&expense.Category=="Subscriptions","Subscription gets own group without changing existing category");
        Check(BudgetState.Copy(editState).Transactions.Single().RecurrenceInterval==2&&editState.Transactions.Count==1,"Recurrence persists without creating charges");
        editState.Categories.Add(new(){Name="Trip",Special=true});editState.Transactions.Add(new(){Category="Trip",Amount=123m});
        // Moving a special budget's transactions into "Uncategorized" is expected to delete the
        // budget but keep the 123 transaction.
        BudgetOperations.ChangeCategory(editState,"Trip","Uncategorized",true,false);
        Check(!editState.Categories.Any(c=>c.Name=="Trip")&&editState.Transactions.Any(t=>t.Category=="Uncategorized"&&t.Amount==123m),"Special budget deletion preserves transaction history");
        var order=new BudgetState{Categories=[new(){Name="C"},new(){Name="A"},new(){Name="B"}],Groups=["One","Two","Three"]};
        // Dropping A onto C is expected to give the order B, C, A, which is checked after a Copy
        // round trip.
        BudgetOrdering.MoveCategory(order,"A","C");
        Check(BudgetOrdering.Categories(BudgetState.Copy(order)).Select(c=>c.Name).SequenceEqual(new[]{"B","C","A"}),"Budget drag order persists");
        BudgetOrdering.MoveCategory(order,"A","B");Check(BudgetOrdering.Categories(order)[0].Name=="A","Budget can move back to first position");
        BudgetOrdering.Move(order.Groups,"One","Three");
        Check(GroupOperations.Names(order).Take(3).SequenceEqual(new[]{"Two","Three","One"}),"Group choices preserve drag order");
        GroupOperations.Save(order,"Three","Renamed");Check(order.Groups[1]=="Renamed","Group rename preserves position");
        order.Transactions=[new(){Date=new(2026,9,1),Amount=100m,Kind=TransactionKind.Income},new(){Date=new(2026,9,1),Amount=25m,Kind=TransactionKind.NonIncomeDeposit},new(){Date=new(2026,9,1),Amount=500m,Kind=TransactionKind.Transfer},new(){Date=new(2026,9,1),Amount=50m,Kind=TransactionKind.Deposit}];
        // Expected 125 is the income 100 plus the non-income deposit 25; the 500 transfer and the
        // 50 Deposit are left out.
        Check(BudgetOrdering.ApprovedDeposits(order,"2026-09")==125m,"Approved total includes non-income deposits but excludes pending and transfers");
        var selected=new BudgetState{Categories=[new(){Name="Food"},new(){Name="Ignored",IgnoreInOutcome=true},new(){Name="Trip",Special=true}],Transactions=[new(){Date=new(2026,9,1),Category="Food",Amount=100m,Buyer="A"},new(){Date=new(2026,9,1),Category="Ignored",Amount=500m,Buyer="A"},new(){Date=new(2026,9,1),Category="Trip",Amount=20m,Buyer="B"},new(){Date=new(2026,9,1),Category="Food",Amount=1000m,Kind=TransactionKind.Transfer},new(){Date=new(2026,9,1),Category="Food",Amount=1000m,Kind=TransactionKind.CardPayment}]};
        // Expected 120 is Food 100 plus the special Trip 20; the ignored 500 and both 1000
        // transfer and card-payment rows are excluded.
        Check(BudgetMath.Purchases(selected,"2026-09")==120m,"Purchase defaults exclude ignored budgets and transfer/payment types, include special budgets");
        selected.PurchaseTotalBudgets["Food"]=false;selected.PurchaseTotalBudgets["Ignored"]=true;
        // With Food deselected and Ignored selected, the total is 500 + 20 = 520, and buyer A
        // alone gives 500.
        Check(BudgetMath.Purchases(selected,"2026-09")==520m&&BudgetMath.Purchases(selected,"2026-09","A")==500m,"Budget selection applies to overall and member totals");
        Check(BudgetMath.Purchases(BudgetState.Copy(selected),"2026-09")==520m,"Purchase selection survives serialization");
        selected.PurchaseTotalBudgets["Ignored"]=false;selected.PurchaseTotalBudgets["Trip"]=false;Check(BudgetMath.Purchases(selected,"2026-09")==0m,"Empty selection shows zero");
        var savings=new Category{Name="Savings",Color="#2563EB"};
        // Channel 1 is green, so setting it to 128 (hex 80) turns 63 into 80 and keeps 25 and EB.
        Check(BudgetColor.WithChannel("#2563EB",1,128)=="#2580EB","RGB channel editing preserves other channels");
        Check(BudgetColor.Normalize("invalid")=="#64816F","invalid stored colors use safe fallback");
        var giving=new Category{Name="Giving"};
        var legacy=new Category{Name="Legacy giving",UsesTitheFormula=true};
        var plan=new MonthPlan{Month="2026-10",ExpectedIncome=4321.75m,IncomePercentages=new(){["Savings"]=initialPercent,["Giving"]=changedPercent}};
        // 20% of 4321.75 is 864.35 exactly; 5% is 216.0875, expected rounded to 216.09.
        Check(BudgetMath.Target(plan,savings)==864.35m&&BudgetMath.Target(plan,giving)==216.09m,"independent percentages and rounding");
        // Expected 432.18 equals one tenth of 4321.75 (432.175) rounded up at the half cent.
        Check(BudgetMath.Target(plan,legacy)==432.18m,"legacy formula retained");
        plan.Targets[legacy.Name]=42m;
        // Clearing the percentage to null lets the fixed 42 target take effect instead of the
        // legacy formula.
        plan.IncomePercentages[legacy.Name]=null;Check(BudgetMath.Target(plan,legacy)==42m,"fixed choice overrides legacy formula");
        var state=new BudgetState{Categories=[savings,giving,legacy],Plans=[plan]};BudgetStore.Validate(state);
        // Plan creates the November plan from state; changing it must leave October's Savings
        // percentage at 20.
        var future=BudgetMath.Plan(state,"2026-11");future.IncomePercentages["Savings"]=futurePercent;
        Check(plan.IncomePercentages["Savings"]==initialPercent,"future month edits isolated");
        BudgetOperations.ChangeCategory(state,"Savings","Emergency fund",false,true);
        // After the rename the same savings object is expected to still resolve 864.35 while the
        // old "Savings" key is gone.
        Check(BudgetMath.Target(plan,savings)==864.35m&&!plan.IncomePercentages.ContainsKey("Savings"),"rename preserves percentage");
        var copy=BudgetState.Copy(state);Check(copy.Categories.Single(c=>c.Name=="Emergency fund").Color=="#2563EB","category color survives rename and serialization");
        Check(BudgetMath.Target(copy.Plans[0],copy.Categories[0])==864.35m,"backup serialization preserves percentage");
        plan.IncomePercentages["Giving"]=invalidPercent;
        // Only InvalidOperationException is swallowed here; Check(false) throws a plain Exception,
        // which escapes to the outer catch and fails the run.
        try
        {
            BudgetStore.Validate(state);Check(false,"Invalid percentage accepted");
        }catch (InvalidOperationException)
        {
        }
        // Giving's percentage is cleared so the merge below can carry over Emergency fund's 864.35
        // target.
        plan.IncomePercentages["Giving"]=null;
        BudgetOperations.ChangeCategory(state,"Emergency fund","Giving",true,true);
        Check(!plan.IncomePercentages.ContainsKey("Emergency fund")&&BudgetMath.Target(plan,giving)==864.35m,"budget transfer materializes source amount");
        giving.MinimumGoal=true;
        // The transfer row has the same amount, so counting it would make progress 2000 instead of
        // the expected 1000.
        state.Transactions=[
            new(){Date=new(2026,10,1),Category="Giving",Amount=1000m,Kind=TransactionKind.SavingsContribution,Buyer="Sam"},
            new(){Date=new(2026,10,1),Category="Giving",Amount=1000m,Kind=TransactionKind.Transfer}];
        Check(BudgetMath.Progress(state,"2026-10",giving)==1000m&&BudgetMath.Progress(state,"2026-10",giving,"Sam")==1000m,"explicit savings contributions count once toward minimum goals");
        Check(BudgetMath.Spent(state,"2026-10")==0m,"savings do not inflate spending");
        Check(BudgetMath.GoalStatus(true,1000m,800m).Contains("still needed")&&BudgetMath.GoalStatus(true,1000m,1000m)=="Goal met"&&BudgetMath.GoalStatus(true,1000m,1200m).Contains("above goal"),"minimum goal below equal and above statuses");
        Check(BudgetMath.GoalStatus(false,1000m,1200m).Contains("over"),"maximum remains a spending limit");
        var points=OutcomeSeries.Build(state,new(2026,10,1),"All groups",false,6);
        // Expected budget 42 is the legacy category's fixed target; Giving, now a minimum goal,
        // adds neither budget nor spending.
        Check(points[^1].Budget==42m&&points[^1].Spent==0m,"minimum goals excluded from spending limit chart");
        Check(BudgetState.Copy(state).Categories.Single(c=>c.Name=="Giving").MinimumGoal,"goal direction survives serialization");
        // A zero return signals success to the caller; the catch below prints the exception,
        // including the failed label, and returns 1.
        Console.WriteLine("All percentage budget checks passed.");return 0;
    }
    catch (Exception error)
    {
        Console.Error.WriteLine(error);return 1;
    }
}
/// <summary>
/// Stops the run at the first false condition by throwing with the label as the message, so later
/// checks never run on a broken state.
/// </summary>
private static void Check(bool passed,string label)
{
    if (!passed)throw new Exception(label);Console.WriteLine($"PASS {label}");
}
}
