/*
 * Runs a self-contained check suite for the Plaid sandbox integration against an in-process fake
 * HTTP handler, returning 0 when every check passes and 1 after printing the first failure. Run
 * builds a BudgetStore under a fresh temporary folder and wires a PlaidSandboxService to FakePlaid
 * through an HttpClient. It then drives connect, sync, import, direction repair, disconnect and
 * auto-import in sequence, flipping the handler's public flags between steps to change what the
 * fake API returns. Later checks rely on state left by earlier ones, so the order of calls
 * matters. Check throws on the first false condition, and the outer catch turns that into the
 * failure result.
 */
using System.Net;
using System.Text.Json.Nodes;
using HouseholdBudget.Domain;
using Microsoft.AspNetCore.DataProtection;

namespace HouseholdBudget.Services;

public static class PlaidSandboxTests
{
    public static async Task<int> Run()
    {
        try
        {
            // The new Guid gives each run its own directory, so files from a previous run cannot
            // change the row counts checked below.
            string root = Path.Combine(Directory.GetCurrentDirectory(), "tmp", "plaid-tests-" + Guid.NewGuid().ToString("N"));
            var store = new BudgetStore(root);
            var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["PlaidSandbox"] = "true", ["Plaid:ClientId"] = "test", ["Plaid:SandboxSecret"] = "test"
            }).Build();
            // The handler is kept in a variable so its flags can be toggled later; the bulk and
            // auto services each get their own new handler with every flag false.
            var handler = new FakePlaid();
            var service = new PlaidSandboxService(config, store, new EphemeralDataProtectionProvider(),
                new HttpClient(handler));
            // The fake exchange endpoint answers with item id "item" and access token
            // "access-sandbox-test", which the next check searches for in the protected file.
            await service.Connect("public-sandbox-test", "Robin");
            Check(!File.ReadAllText(Path.Combine(store.DataDirectory, "plaid.protected"))
                .Contains("access-sandbox-test"), "token encrypted on disk");
            Check((await service.List())[0].Token == "", "token omitted from UI");
            // With this flag set, the fake rejects the request whose cursor is "c1", the second
            // page, after the first page has already been served successfully.
            handler.FailSecondPage = true;
            // The thrown Exception is not an InvalidOperationException, so it escapes the catch
            // and fails the run if Sync succeeds. The same pattern is used for the failures below.
            try { await service.Sync("item"); throw new Exception("Page failure not propagated"); }
            catch (InvalidOperationException) { }
            var afterFailure = await service.List();
            // Nothing from the accepted first page may survive, and the cursor must still be
            // empty.
            Check(afterFailure[0].Rows.Count == 0 && afterFailure[0].Cursor == "",
                "page two failure rolls back entire sync");
            handler.FailSecondPage = false;
            await service.Sync("item");
            var connection = (await service.List())[0];
            // The first page adds "purchase" and "pending", and the second adds "deposit", giving
            // 3 rows and the final cursor "c2".
            Check(connection.Rows.Count == 3 && connection.Cursor == "c2", "all pages committed together");
            Check(store.Read().BankBalances.Single().Current == 1234.56m &&
                  store.Read().BankBalances.Single().Available == 1200m,
                "cached account balances saved separately from transactions");
            // Txn marks "pending" with pending set to true, so importing it must be refused.
            try { await service.Import("item", "pending", false); throw new Exception("Pending import accepted"); }
            catch (InvalidOperationException) { }
            await service.Import("item", "purchase", false);
            await service.Import("item", "deposit", false);
            try { await service.Import("item", "purchase", false); throw new Exception("Duplicate import accepted"); }
            catch (InvalidOperationException) { }
            Check(store.Read().Transactions.Count == 2, "pending rows excluded");
            // The fake sends the purchase as 10 and the deposit as -20; both are stored as
            // positive amounts, and the negative bank amount becomes MoneyIn true.
            Check(store.Read().Transactions.Single(t => t.Amount == 20).MoneyIn == true &&
                  store.Read().Transactions.Single(t => t.Amount == 10).MoneyIn == false,
                "bank direction preserved on import");
            Check(TransactionFlow.Incoming(new() { Kind = TransactionKind.NonIncomeDeposit }) == true,
                "non-income deposits shown as money in");
            Check(TransactionFlow.Incoming(new() { Kind = TransactionKind.SavingsContribution, MoneyIn = false }) == false,
                "goal classification preserves money out");
            Check(TransactionFlow.Incoming(new() { Kind = TransactionKind.Transfer }) == null,
                "legacy transfer direction is not guessed");
            Check(store.Read().Transactions.Single(x => x.Amount == 20).Kind == TransactionKind.Deposit,
                "income requires approval");
            Check(store.Read().Transactions.All(x => x.Buyer == "Robin"), "default buyer mapped");
            // Simulates an older record: direction is cleared while a user classification and an
            // edited merchant are set, so the repair has to fill MoneyIn without overwriting them.
            store.Update(s =>
            {
                var classified = s.Transactions.Single(t => t.Amount == 20);
                classified.MoneyIn = null;
                classified.Kind = TransactionKind.NonIncomeDeposit;
                classified.ManuallyEdited = true;
                classified.Merchant = "My deposit label";
            });
            // Only the cleared deposit lacks a direction, so the first call reports 1 and the
            // repeat call reports 0.
            Check(await service.RestoreMissingDirections() == 1, "legacy bank direction restored");
            var rebuilt = store.Read().Transactions.Single(t => t.Amount == 20);
            Check(rebuilt is { MoneyIn: true, Kind: TransactionKind.NonIncomeDeposit, ManuallyEdited: true } &&
                rebuilt.Merchant == "My deposit label",
                "direction repair preserves user classification and edits");
            Check(await service.RestoreMissingDirections() == 0, "direction repair is idempotent");
            // Txn sends date 2026-10-02 and authorized_date 2026-10-01, so this expected value
            // shows the authorized date is the one used.
            Check(store.Read().Transactions.Single(x => x.Amount == 10).Date == new DateOnly(2026, 10, 1),
                "purchase date preferred");
            // Transactions[0] is the purchase, as the amount-10 check below confirms.
            store.Update(s => { s.Transactions[0].Merchant = "My edited name"; s.Transactions[0].ManuallyEdited = true; });
            // With Modified set, the first page reports "purchase" again under modified with
            // amount 11, and the second page adds nothing.
            handler.Modified = true;
            await service.Sync("item");
            // The bank now says 11, but the stored amount must stay 10 and the edited merchant
            // must be kept.
            Check(store.Read().Transactions[0].Merchant == "My edited name" &&
                store.Read().Transactions[0].Amount == 10, "sync preserves edits and amounts");
            Check((await service.List())[0].Rows.Single(x => x.Id == "purchase").Changed,
                "changed bank row flagged");
            // Fail rejects every request, including the first page, so the stored cursor must
            // remain "c2".
            handler.Fail = true;
            try { await service.Sync("item"); throw new Exception("Failure not propagated"); }
            catch (InvalidOperationException) { }
            Check((await service.List())[0].Cursor == "c2", "failed sync preserves cursor");
            handler.Fail = false;
            // Remove lists "deposit" under removed on each page of this sync.
            handler.Remove = true;
            await service.Sync("item");
            Check((await service.List())[0].Rows.Single(x => x.Id == "deposit").Removed &&
                store.Read().Transactions.Count == 2,
                "bank removal flagged without deleting imported records");
            await service.Disconnect("item");
            var afterDisconnect = await service.List();
            Check(afterDisconnect.Count == 0 && store.Read().Transactions.Count == 2, "disconnect preserves budget rows");
            // A separate store under the root folder with an unflagged handler gives two posted
            // rows and one pending row.
            var bulkStore = new BudgetStore(Path.Combine(root, "bulk"));
            var bulk = new PlaidSandboxService(config, bulkStore, new EphemeralDataProtectionProvider(),
                new HttpClient(new FakePlaid()));
            await bulk.Connect("public-sandbox-test", "Sam");
            await bulk.Sync("item");
            // The first call imports "purchase" and "deposit" (2); the second finds nothing left
            // (0).
            Check(await bulk.ImportAll("item") == 2 && await bulk.ImportAll("item") == 0,
                "import all is idempotent and excludes pending");
            var autoStore = new BudgetStore(Path.Combine(root, "auto"));
            // Seeds a statement row with the same date and amount as the bank purchase (authorized
            // 2026-10-01, 10) but a different description, so the purchase counts as a possible
            // overlap.
            autoStore.Update(s => s.Transactions.Add(new Transaction
            {
                StatementId = "statement", Date = new(2026, 10, 1), Amount = 10, Original = "Different PDF description"
            }));
            var auto = new PlaidSandboxService(config, autoStore, new EphemeralDataProtectionProvider(),
                new HttpClient(new FakePlaid()));
            await auto.Connect("public-sandbox-test", "Sam");
            await auto.SetAutoImport("item", true);
            Check((await auto.List())[0].AutoImport, "auto-import preference persists");
            // The deposit is auto-imported, the purchase is held as an overlap and the pending row
            // is skipped, so 1 is returned and the store holds 2 rows.
            int autoImported = await auto.Sync("item");
            Check(autoImported == 1 && autoStore.Read().Transactions.Count == 2,
                "auto-import holds statement overlaps but imports other posted rows");
            Check((await auto.List())[0].Rows.Single(r => r.Id == "purchase").PossibleOverlap,
                "possible overlap visible for review");
            // Passing true imports the held purchase even though it overlaps the seeded statement
            // row.
            await auto.Import("item", "purchase", true);
            Check(autoStore.Read().Transactions.Count == 3,
                "user can explicitly import a separate matching purchase");
            await auto.SetAutoImport("item", false);
            Check(!(await auto.List())[0].AutoImport, "auto-import can be disabled");
            // The 20 row matches the deposit already imported into the bulk store on 2026-10-01;
            // the 99 row matches nothing.
            var statement = new Statement
            {
                Draft =
                [
                    new Transaction { Date = new(2026, 10, 1), Amount = 20 },
                    new Transaction { Date = new(2026, 10, 1), Amount = 99 }
                ]
            };
            ImportOverlap.FlagStatement(bulkStore.Read(), statement);
            // The overlapping draft row is held out of import but not marked Duplicate, so the
            // user can still include it.
            Check(statement.Draft[0].ExcludeFromImport && !statement.Draft[0].Duplicate && !statement.Draft[1].ExcludeFromImport,
                "statement upload holds bank overlaps with manual include available");
            Console.WriteLine("All Plaid sandbox checks passed (mock API; no live credentials).");
            return 0;
        }
        catch (Exception exception)
        {
            Console.Error.WriteLine(exception);
            return 1;
        }
    }

    /// <summary>
    /// Prints a PASS line or throws with the label, which ends Run through its catch block.
    /// </summary>
    private static void Check(bool value, string label)
    {
        if (!value) throw new Exception(label);
        Console.WriteLine("PASS Plaid " + label);
    }

    /// <summary>
    /// Answers requests by URL path and reads its public flags on every request, so toggling them
    /// between service calls changes only the later responses.
    /// </summary>
    private sealed class FakePlaid : HttpMessageHandler
    {
        public bool Modified, Fail, FailSecondPage, Remove;

        /// <summary>
        /// The date and authorized_date values differ, which lets the suite tell which one import
        /// keeps.
        /// </summary>
        private static JsonObject Txn(string id, decimal amount, bool pending = false) => new()
        {
            ["transaction_id"] = id, ["account_id"] = "account", ["name"] = "Test merchant",
            ["original_description"] = "SMITH'S FUEL", ["date"] = "2026-10-02",
            ["authorized_date"] = "2026-10-01", ["amount"] = amount,
            ["iso_currency_code"] = "USD", ["pending"] = pending
        };

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,
            CancellationToken cancellationToken)
        {
            // Check throws inside SendAsync, so any request to a host other than the sandbox fails
            // the call that made it.
            Check(request.RequestUri!.Host == "sandbox.plaid.com", "sandbox endpoint enforced");
            string body = await request.Content!.ReadAsStringAsync(cancellationToken);
            var json = JsonNode.Parse(body)!;
            string path = request.RequestUri!.AbsolutePath;
            // Both failure modes return HTTP 400 with an error code body instead of a normal
            // payload.
            if (Fail || (FailSecondPage && json["cursor"]?.GetValue<string>() == "c1"))
                return new HttpResponseMessage(HttpStatusCode.BadRequest)
                {
                    Content = new StringContent("{\"error_code\":\"TRANSACTIONS_SYNC_MUTATION_DURING_PAGINATION\"}")
                };
            string response;
            if (path == "/item/public_token/exchange")
                response = "{\"item_id\":\"item\",\"access_token\":\"access-sandbox-test\"}";
            else if (path == "/transactions/sync")
            {
                // An empty cursor marks the first page; has_more is true only there, so one sync
                // makes two requests, with cursor "" and then "c1".
                bool firstPage = json["cursor"]!.GetValue<string>() == "";
                var added = firstPage
                    ? new JsonArray(Txn("purchase", 10), Txn("pending", 3, true))
                    : (Modified ? new JsonArray() : new JsonArray(Txn("deposit", -20)));
                var payload = new JsonObject
                {
                    ["accounts"] = new JsonArray(new JsonObject
                    {
                        ["account_id"] = "account", ["name"] = "Test checking", ["mask"] = "1234",
                        ["type"] = "depository",
                        ["balances"] = new JsonObject { ["current"] = 1234.56m, ["available"] = 1200m,
                            ["iso_currency_code"] = "USD" }
                    }),
                    ["added"] = added,
                    ["modified"] = Modified ? new JsonArray(Txn("purchase", 11)) : new JsonArray(),
                    ["removed"] = Remove ? new JsonArray(new JsonObject { ["transaction_id"] = "deposit" }) : new JsonArray(),
                    ["next_cursor"] = firstPage ? "c1" : "c2",
                    ["has_more"] = firstPage
                };
                response = payload.ToJsonString();
            }
            else response = "{}";
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(response) };
        }
    }
}
