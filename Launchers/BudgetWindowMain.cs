// Start of the Windows launcher. One window per user: a second launch signals the first (which raises itself)
// and exits. Smoke runs use their own event, as they use their own port and data folder.
internal static class BudgetWindowMain
{
    [STAThread]
    private static void Main()
    {
        var smoke = Environment.GetEnvironmentVariable("BRILEMEX_SMOKE") == "1";
        using var activate = new EventWaitHandle(false, EventResetMode.AutoReset, smoke ? "HouseholdBudget.BudgetWindow.Smoke" : "HouseholdBudget.BudgetWindow", out var created);
        if (!created)
        {
            activate.Set();
            return;
        }

        ApplicationConfiguration.Initialize();
        Application.Run(new BudgetWindow(smoke, activate));
    }
}
