/*
 * Checks SpendingPie and group editing against one in-memory October state. The checks share and
 * change that state, so their order matters. Trip is marked ignored after the first check and
 * income is removed near the end, and later expected numbers depend on both. Returns 0 when all
 * pass and 1 after printing the first failure.
 */
using HouseholdBudget.Domain;

namespace HouseholdBudget.Services;

public static class SpendingPieTests
{
    public static int Run()
    {
        try
        {
            var state=new BudgetState
            {
                Categories=[new Category{Name="Food",Color="#2563EB"},new Category{Name="Bills",Group="Expense",Color="#DC2626"},new Category{Name="Ignored",IgnoreInOutcome=true},new Category{Name="Trip",Special=true}],
                Plans=[new MonthPlan{Month="2026-10",ExpectedIncome=1000}],
                Transactions=[
                    new Transaction{Id="purchase",Date=new(2026,10,1),Amount=400,Category="Food"},
                    new Transaction{Date=new(2026,10,2),Amount=100,Kind=TransactionKind.Refund,RefundFor="purchase"},
                    new Transaction{Date=new(2026,10,1),Amount=300,Category="Bills",Buyer="Galnorel"},
                    new Transaction{Date=new(2026,10,1),Amount=500,Kind=TransactionKind.Income},
                    new Transaction{Date=new(2026,10,1),Amount=500,Kind=TransactionKind.Deposit},
                    new Transaction{Date=new(2026,10,1),Amount=900,Category="Ignored"},
                    new Transaction{Date=new(2026,10,1),Amount=700,Category="Trip"}
                ]
            };
            // 1300 = Food 400 − 100 refund + Bills 300 + Trip 700; Ignored's 900 is left out, and
            // Income and Deposit rows have no category.
            Check(SpendingPie.Build(state,"2026-10",false,"","").Spending==1300,"special budgets are included even outside monthly overview");
            // From here on Trip's 700 leaves the totals.
            state.Categories.Single(c=>c.Name=="Trip").IgnoreInOutcome=true;
            var actual=SpendingPie.Build(state,"2026-10",false,"","");
            // Spending is 300 + 300 = 600; income counts only the Income row, not the Deposit, so
            // 500 < 600 leaves Remaining at 0.
            Check(actual.Spending==600&&actual.Income==500&&actual.Scale==600&&actual.Remaining==0&&actual.OverIncome,"actual income excludes pending deposits; spending respects refunds and exclusions");
            // 500 / 600 = 0.8333…, which rounds to 83.3 percent.
            Check(Math.Round(actual.Coverage*100,1)==83.3m,"outer ring measures income coverage of spending");
            var expected=SpendingPie.Build(state,"2026-10",true,"","");
            // The planned 1000 becomes the scale and leaves 1000 − 600 = 400 remaining.
            Check(expected.Scale==1000&&expected.Remaining==400&&!expected.OverIncome,"expected income leaves neutral remaining slice");
            var filtered=SpendingPie.Build(state,"2026-10",false,"Zenlebex","Spending");
            // Only Food's 300 is expected to remain after both filters, while income stays the
            // household's 500.
            Check(filtered.Spending==300&&filtered.Income==500&&filtered.Slices.Single().Color=="#2563EB","member and group filters preserve shared income and budget color");
            // November has no transactions or plan.
            var empty=SpendingPie.Build(state,"2026-11",false,"","");
            Check(empty.Scale==0&&empty.Coverage==0&&empty.Slices.Count==0,"empty month safe");
            // Removing every Income row makes actual income 0 for the next check.
            state.Transactions.RemoveAll(t=>t.Kind==TransactionKind.Income);
            var zeroIncome=SpendingPie.Build(state,"2026-10",false,"","");
            Check(zeroIncome.Scale==600&&zeroIncome.Coverage==0,"zero income shows spending with zero coverage");
            // The test expects these calls to add "Business", then rename "Spending" to "Everyday"
            // on the budgets that use it.
            GroupOperations.Save(state,"","Business");
            GroupOperations.Save(state,"Spending","Everyday");
            Check(state.Categories.First().Group=="Everyday"&&!GroupOperations.Names(state).Contains("Spending"),"rename updates existing budgets");
            // Merges "Everyday" into "Business"; the first category must keep its color.
            GroupOperations.Remove(state,"Everyday","Business");
            Check(state.Categories.First().Group=="Business"&&!GroupOperations.Names(state).Contains("Everyday")&&state.Categories.First().Color=="#2563EB","merge preserves category identity and color");
            // Copy must carry the custom group list through.
            Check(BudgetState.Copy(state).Groups.Contains("Business"),"custom groups survive serialization");
            Console.WriteLine("All spending pie checks passed.");return 0;
        }catch(Exception exception){Console.Error.WriteLine(exception);return 1;}
    }
    /// <summary>
    /// The exception message is the label, so the failing check is named.
    /// </summary>
    static void Check(bool passed,string label){if(!passed)throw new Exception(label);Console.WriteLine("PASS "+label);}
}
