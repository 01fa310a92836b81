/*
 * Starts the sandbox server on a loopback port and drives PlaidSandboxService against it from end
 * to end: connect, list, sync, then import into a BudgetStore in a throwaway directory. The
 * in-memory configuration points the service at the server's bound URL. The assertions check the
 * row, account and balance counts, and the money-in direction of every imported transaction.
 */
using HouseholdBudget.Domain;
using HouseholdBudget.Services;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Configuration;

namespace HouseholdBudget.Tests;

/// <summary>The service against the sandbox stand-in (stubs/PlaidSandbox) on a free loopback port.</summary>
public class PlaidSandboxServerTests
{
    [Fact]
    public async Task ConnectSyncAllPagesAndImportAllKeepsDirections()
    {
        // Port 0 lets the system pick a free port; Urls reports the one bound.
        await using var sandbox = PlaidSandbox.SandboxServer.Build(["--urls", "http://127.0.0.1:0"]);
        await sandbox.StartAsync();
        // A fresh directory for each run keeps the store isolated. The finally block removes it
        // and ignores IOException, so cleanup never fails the test.
        var root = Path.Combine(Path.GetTempPath(), "hb-plaid-" + Guid.NewGuid().ToString("N"));
        try
        {
            var store = new BudgetStore(root);
            var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["PlaidSandbox"] = "true", ["Plaid:ClientId"] = "test-client", ["Plaid:SandboxSecret"] = "test-secret",
                ["Plaid:BaseUrl"] = sandbox.Urls.Single()
            }).Build();
            using var http = new HttpClient();
            var service = new PlaidSandboxService(config, store, new EphemeralDataProtectionProvider(), http);
            // The name given here reappears as the Buyer on imported deposits.
            await service.Connect(await service.CreatePublicToken(), "Robin");
            var item = (await service.List()).Single().Id;
            Assert.Equal(0, await service.Sync(item));
            var connection = (await service.List()).Single();
            // The stand-in makes 15 posted and 2 pending rows and serves 4 per page, so 17 means all 5 pages arrived.
            Assert.Equal(17, connection.Rows.Count);
            Assert.Equal(3, connection.Accounts.Count);
            Assert.Equal(3, store.Read().BankBalances.Count);
            // 15 of the 17 synced rows match the posted count, so pending rows are not imported.
            Assert.Equal(15, await service.ImportAll(item));
            var rows = store.Read().Transactions;
            Assert.Equal(15, rows.Count);
            // Each transaction is traced back to its synced row through SourceKey(item, row id). A
            // negative synced amount must become MoneyIn true, and a positive one false.
            foreach (var t in rows)
                Assert.Equal(connection.Rows.Single(r => PlaidSandboxService.SourceKey(item, r.Id) == t.SourceKey).Amount < 0, t.MoneyIn);
            Assert.Contains(rows, t => t.MoneyIn == true && t.Kind == TransactionKind.Deposit && t.Buyer == "Robin");
            Assert.Contains(rows, t => t.MoneyIn == false && t.Kind == TransactionKind.Expense);
        }
        finally { try { Directory.Delete(root, true); } catch (IOException) { } }
    }
}
