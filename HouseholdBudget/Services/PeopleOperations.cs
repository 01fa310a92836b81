/*
 * Assigns buyers to transactions from per-account defaults, keeps the member list, and runs a
 * self-check against a real store. Apply finds a row's buyer through AccountKey and Resolve unless
 * the row was edited by hand, and Resolve turns any name that is not an active member into
 * Unassigned. SaveMember adds a member when original is empty; otherwise it renames one and writes
 * the new name everywhere the old name was stored. Run chains its store updates, so later checks
 * depend on the state earlier ones left.
 */
using HouseholdBudget.Domain;
namespace HouseholdBudget.Services;
public static class PeopleOperations
{
    /// <summary>
    /// Rows without a stored key share one key per statement account name, such as statement:Bank ·
    /// 1234, so one default set for that name covers all of those rows.
    /// </summary>
    public static string AccountKey(Transaction t) => t.AccountKey.Length > 0 ? t.AccountKey : "statement:" + t.Account;
    /// <summary>
    /// Archived members are hidden, except the one named by current, so a row already assigned to
    /// them still shows its buyer.
    /// </summary>
    public static IEnumerable<BudgetMember> Choices(BudgetState s, string current = "") => s.Members.Where(m => !m.Archived || m.Name == current);
    public static IEnumerable<string> ReportingNames(BudgetState s) => s.Members.Select(m => m.Name).Concat(s.Transactions.Select(t => t.Buyer)).Distinct();
    public static string Resolve(BudgetState s, string key, string fallback)
    {
        // A stored default replaces the fallback outright, so a default naming an archived member
        // gives Unassigned even when the fallback is active.
        var buyer = s.AccountBuyers.GetValueOrDefault(key, fallback);
        return s.Members.Any(m => !m.Archived && m.Name == buyer) ? buyer : "Unassigned";
    }
    public static void Apply(BudgetState s, Transaction t)
    {
        if (!t.ManuallyEdited) t.Buyer = Resolve(s, AccountKey(t), t.Buyer);
    }
    public static void SaveMember(BudgetState s, string original, string name)
    {
        name = name.Trim();
        if (name.Length is < 1 or > 60 || name.Equals("Unassigned", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Enter a name of 1–60 characters other than Unassigned.");
        // Skipping the member being renamed lets a case-only rename such as alex to Alex pass,
        // while the case-insensitive match makes Daniel block a new daniel.
        if (s.Members.Any(m => m.Name != original && m.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException("That member already exists.");
        if (original.Length == 0) { s.Members.Add(new BudgetMember { Name = name }); return; }
        s.Members.Single(m => m.Name == original).Name = name;
        // Rows in the deleted list are renamed too, and Distinct on the owners drops a duplicate
        // when an account already listed the new name.
        foreach (var t in BudgetOperations.AllRows(s).Concat(s.Deleted.Select(d => d.Row)).Where(t => t.Buyer == original)) t.Buyer = name;
        foreach (var key in s.AccountBuyers.Where(p => p.Value == original).Select(p => p.Key).ToList()) s.AccountBuyers[key] = name;
        foreach (var statement in s.Statements.Where(st => st.Owner == original)) statement.Owner = name;
        foreach (var account in s.Accounts) account.Owners = account.Owners.Select(o => o == original ? name : o).Distinct().ToList();
        s.LastBulkEdit = null;
    }
}
public static class PeopleTests
{
    /// <summary>
    /// Returns 0 when every check passes, or 1 after printing the first failure or exception.
    /// </summary>
    public static int Run()
    {
        try
        {
            // A fresh folder for each run keeps earlier data out of the checks.
            var store = new BudgetStore(Path.Combine(Directory.GetCurrentDirectory(), "tmp", "people-tests-" + Guid.NewGuid().ToString("N")));
            store.Update(s => { PeopleOperations.SaveMember(s, "", "Alex"); s.AccountBuyers["statement:Bank · 1234"] = "Alex";
                var t = new Transaction { Buyer = "Daniel", Account = "Bank · 1234", Date = new(2026,10,1), Amount = 25m }; PeopleOperations.Apply(s,t); Check(t.Buyer=="Alex","statement account overrides detected owner"); s.Transactions.Add(t);
                var edited = BudgetState.Copy(t); edited.Id=Guid.NewGuid().ToString("N"); edited.Buyer="Maddie"; edited.ManuallyEdited=true; PeopleOperations.Apply(s,edited); Check(edited.Buyer=="Maddie","individual override is preserved"); s.Transactions.Add(edited);
                s.AccountBuyers["plaid:item:a"]="Alex"; Check(PeopleOperations.Resolve(s,"plaid:item:a","Daniel")=="Alex" && PeopleOperations.Resolve(s,"plaid:item:b","Daniel")=="Daniel","bank defaults are per account");
            });
            var state = store.Read(); Check(state.Transactions[0].Buyer=="Alex" && state.AccountBuyers.Count==2,"members and defaults persist");
            store.Update(s => PeopleOperations.SaveMember(s,"Alex","Alex Smith")); state=store.Read(); Check(state.Transactions[0].Buyer=="Alex Smith" && state.AccountBuyers.Values.All(v=>v=="Alex Smith"),"rename preserves assignments and rules");
            store.Update(s => s.Members.Single(m=>m.Name=="Alex Smith").Archived=true); state=store.Read(); Check(PeopleOperations.Resolve(state,"plaid:item:a","Daniel")=="Unassigned","archived default requires reassignment"); Check(BudgetMath.Spent(state,"2026-10",null,"Alex Smith")==25m,"archive preserves historical totals"); Check(PeopleOperations.Choices(state).All(m=>m.Name!="Alex Smith") && PeopleOperations.Choices(state,"Alex Smith").Any(m=>m.Name=="Alex Smith"),"archived member stays available on their existing transaction");
            try { store.Update(s => PeopleOperations.SaveMember(s,"","daniel")); throw new Exception("Duplicate accepted"); } catch (InvalidOperationException) { }
            Console.WriteLine("All people checks passed."); return 0;
        }
        catch (Exception ex) { Console.Error.WriteLine(ex); return 1; }
    }
    /// <summary>
    /// A failed check throws, and the catch in Run ends the run.
    /// </summary>
    static void Check(bool passed,string label){ if(!passed) throw new Exception(label); Console.WriteLine("PASS "+label); }
}
