using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using HouseholdBudget.Domain;
using Microsoft.AspNetCore.DataProtection;

namespace HouseholdBudget.Services;

/// <summary>
/// One linked bank login (a sandbox "item"). Token is the access token; List hands out copies with
/// it blanked. Accounts maps the bank's account id to its display name.
/// </summary>
public sealed class PlaidConnection
{
    public string Id { get; set; } = "";
    public string Token { get; set; } = "";
    public string Cursor { get; set; } = "";
    public bool AutoImport { get; set; }
    public string Buyer { get; set; } = "";
    public List<PlaidRow> Rows { get; set; } = [];
    public Dictionary<string, string> Accounts { get; set; } = [];
}

/// <summary>
/// Sandbox bank connections. Connections (with their access tokens) are kept encrypted in
/// plaid.protected; the bank's rows stay there until the user imports them into the budget.
/// Bank amounts are positive for money out and negative for money in.
/// </summary>
public sealed class PlaidSandboxService(IConfiguration config, BudgetStore store, IDataProtectionProvider protection, HttpClient http)
{
    // One lock per connections file, because the service may be created more than once per store.
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Gates = new(StringComparer.OrdinalIgnoreCase);
    private readonly IDataProtector protector = protection.CreateProtector("HouseholdBudget.PlaidSandbox.Connections");
    private string FilePath => Path.Combine(store.DataDirectory, "plaid.protected");
    private SemaphoreSlim Gate => Gates.GetOrAdd(Path.GetFullPath(FilePath), _ => new SemaphoreSlim(1, 1));

    public bool Enabled => config.GetValue<bool>("PlaidSandbox") &&
        !string.IsNullOrEmpty(config["Plaid:ClientId"]) && !string.IsNullOrEmpty(config["Plaid:SandboxSecret"]);

    public static string AccountKey(string item, string account) => "plaid:" + item + ":" + account;
    public static string SourceKey(string item, string row) => "plaid-sandbox:" + item + ":" + row;

    /// <summary>
    /// Asks the sandbox for a public token of a fictional bank login, as the bank's link screen
    /// would hand one over.
    /// </summary>
    public async Task<string> CreatePublicToken() =>
        (await Post("/sandbox/public_token/create", new JsonObject { ["institution_id"] = "ins_109508", ["initial_products"] = new JsonArray("transactions") }))["public_token"]!.GetValue<string>();

    /// <summary>
    /// The buyer becomes the default buyer for the item's accounts; a name that is not yet a member
    /// is added as one so imported rows can carry it.
    /// </summary>
    public async Task Connect(string publicToken, string buyer)
    {
        buyer = buyer.Trim();
        var result = await Post("/item/public_token/exchange", new JsonObject { ["public_token"] = publicToken });
        string item = result["item_id"]!.GetValue<string>(), token = result["access_token"]!.GetValue<string>();
        if (buyer.Length > 0 && !buyer.Equals("Unassigned", StringComparison.OrdinalIgnoreCase))
            store.Update(s =>
            {
                var member = s.Members.FirstOrDefault(m => m.Name.Equals(buyer, StringComparison.OrdinalIgnoreCase));
                if (member is null) PeopleOperations.SaveMember(s, "", buyer); else buyer = member.Name;
            });
        await Change(list =>
        {
            var connection = list.FirstOrDefault(c => c.Id == item);
            if (connection is null) list.Add(connection = new PlaidConnection { Id = item });
            connection.Token = token;
            connection.Buyer = buyer;
        });
    }

    /// <summary>
    /// Copies without tokens. PossibleOverlap marks rows not yet imported that share date and
    /// amount with a statement row.
    /// </summary>
    public async Task<List<PlaidConnection>> List()
    {
        await Gate.WaitAsync();
        try
        {
            var state = store.Read();
            var list = BudgetState.Copy(Load());
            foreach (var connection in list)
            {
                connection.Token = "";
                foreach (var row in connection.Rows) row.PossibleOverlap = !row.Imported && Overlaps(state, row);
            }
            return list;
        }
        finally { Gate.Release(); }
    }

    /// <summary>
    /// Pulls every page from the saved cursor, then saves rows, cursor and balances together; a
    /// failed page leaves everything as it was. Returns how many rows auto-import brought in.
    /// </summary>
    public async Task<int> Sync(string item)
    {
        await Gate.WaitAsync();
        try
        {
            var list = Load();
            var connection = Find(list, item);
            var cursor = connection.Cursor;
            var pages = new List<JsonNode>();
            bool more;
            do
            {
                var page = await Post("/transactions/sync", new JsonObject { ["access_token"] = connection.Token, ["cursor"] = cursor, ["count"] = 100 });
                pages.Add(page);
                cursor = page["next_cursor"]!.GetValue<string>();
                more = page["has_more"]?.GetValue<bool>() == true;
            } while (more);

            var accounts = new Dictionary<string, JsonNode>();
            foreach (var page in pages)
            {
                foreach (var account in page["accounts"]?.AsArray() ?? [])
                    accounts[account!["account_id"]!.GetValue<string>()] = account;
                foreach (var added in page["added"]?.AsArray() ?? []) Upsert(connection, PlaidRow.From(added!), false);
                foreach (var modified in page["modified"]?.AsArray() ?? []) Upsert(connection, PlaidRow.From(modified!), true);
                foreach (var removed in page["removed"]?.AsArray() ?? [])
                    if (connection.Rows.FirstOrDefault(r => r.Id == removed!["transaction_id"]!.GetValue<string>()) is { } gone) gone.Removed = true;
            }
            foreach (var (id, account) in accounts)
                connection.Accounts[id] = account["name"]!.GetValue<string>() + (account["mask"]?.GetValue<string>() is { Length: > 0 } mask ? " ··" + mask : "");
            connection.Cursor = cursor;

            int imported = 0;
            store.Update(s =>
            {
                var now = DateTimeOffset.UtcNow;
                s.BankBalances.RemoveAll(b => b.AccountKey.StartsWith(AccountKey(item, ""), StringComparison.Ordinal));
                foreach (var (id, account) in accounts)
                {
                    var balances = account["balances"];
                    s.BankBalances.Add(new AccountBalance
                    {
                        AccountKey = AccountKey(item, id), AccountName = "Bank · " + connection.Accounts[id],
                        Date = DateOnly.FromDateTime(now.LocalDateTime), RetrievedAt = now, Source = "Bank sync",
                        Current = balances?["current"]?.GetValue<decimal>(), Available = balances?["available"]?.GetValue<decimal>(),
                        Limit = balances?["limit"]?.GetValue<decimal>(),
                        Currency = balances?["iso_currency_code"]?.GetValue<string>() ?? balances?["unofficial_currency_code"]?.GetValue<string>() ?? "USD",
                        Debt = account["type"]?.GetValue<string>() is "credit" or "loan"
                    });
                }
                if (connection.AutoImport) imported = ImportEligible(s, connection);
            });
            Save(list);
            return imported;
        }
        finally { Gate.Release(); }
    }

    /// <summary>
    /// Imports one posted row. A row matching a statement row on date and amount is refused unless
    /// includeOverlap says it is a separate purchase.
    /// </summary>
    public async Task Import(string item, string rowId, bool includeOverlap)
    {
        await Gate.WaitAsync();
        try
        {
            var list = Load();
            var connection = Find(list, item);
            var row = connection.Rows.FirstOrDefault(r => r.Id == rowId) ?? throw new InvalidOperationException("That bank transaction is no longer listed. Sync and try again.");
            if (row.Pending) throw new InvalidOperationException("Pending transactions can be imported once they post.");
            if (row.Removed) throw new InvalidOperationException("The bank removed this transaction.");
            store.Update(s =>
            {
                if (row.Imported || s.Transactions.Any(t => t.SourceKey == SourceKey(item, row.Id)))
                    throw new InvalidOperationException("This bank transaction is already imported.");
                if (!includeOverlap && Overlaps(s, row))
                    throw new InvalidOperationException("This matches a statement row on date and amount. Use Import anyway if it is a separate purchase.");
                Add(s, connection, row);
            });
            Save(list);
        }
        finally { Gate.Release(); }
    }

    /// <summary>
    /// Imports every posted row not yet imported that does not overlap a statement row.
    /// </summary>
    public async Task<int> ImportAll(string item)
    {
        await Gate.WaitAsync();
        try
        {
            var list = Load();
            var connection = Find(list, item);
            int count = 0;
            store.Update(s => count = ImportEligible(s, connection));
            Save(list);
            return count;
        }
        finally { Gate.Release(); }
    }

    /// <summary>
    /// Bank rows stored without a direction get it back from the bank's amount sign; their kind and
    /// edits stay.
    /// </summary>
    public async Task<int> RestoreMissingDirections()
    {
        await Gate.WaitAsync();
        try
        {
            var signs = Load().SelectMany(c => c.Rows.Select(r => (Key: SourceKey(c.Id, r.Id), In: r.Amount < 0)))
                .GroupBy(x => x.Key).ToDictionary(g => g.Key, g => g.First().In);
            bool Missing(Transaction t) => t.MoneyIn is null && signs.ContainsKey(t.SourceKey);
            if (!store.Read().Transactions.Any(Missing)) return 0;
            int count = 0;
            store.Update(s => { foreach (var t in s.Transactions.Where(Missing)) { t.MoneyIn = signs[t.SourceKey]; count++; } });
            return count;
        }
        finally { Gate.Release(); }
    }

    /// <summary>
    /// Tells the bank to drop the item when it can, then forgets the connection. Imported budget
    /// rows and saved balances stay.
    /// </summary>
    public async Task Disconnect(string item)
    {
        await Gate.WaitAsync();
        try
        {
            var list = Load();
            var connection = Find(list, item);
            try { await Post("/item/remove", new JsonObject { ["access_token"] = connection.Token }); } catch (InvalidOperationException) { }
            list.Remove(connection);
            Save(list);
        }
        finally { Gate.Release(); }
    }

    public Task SetAutoImport(string item, bool on) => Change(list => Find(list, item).AutoImport = on);

    private static bool Overlaps(BudgetState s, PlaidRow row) => ImportOverlap.Overlaps(s, row.Date, Math.Abs(row.Amount), againstBankRows: false);

    /// <summary>
    /// A modified row keeps its imported flag; the budget row made from it is never changed.
    /// </summary>
    private static void Upsert(PlaidConnection connection, PlaidRow row, bool changed)
    {
        var index = connection.Rows.FindIndex(r => r.Id == row.Id);
        if (index >= 0) { row.Imported = connection.Rows[index].Imported; row.Changed = changed || connection.Rows[index].Changed; connection.Rows[index] = row; }
        else { row.Changed = changed; connection.Rows.Add(row); }
    }

    private int ImportEligible(BudgetState s, PlaidConnection connection)
    {
        int count = 0;
        foreach (var row in connection.Rows.Where(r => !r.Pending && !r.Removed && !r.Imported && !Overlaps(s, r)))
        {
            if (s.Transactions.Any(t => t.SourceKey == SourceKey(connection.Id, row.Id))) { row.Imported = true; continue; }
            Add(s, connection, row);
            count++;
        }
        return count;
    }

    private static void Add(BudgetState s, PlaidConnection connection, PlaidRow row)
    {
        var key = AccountKey(connection.Id, row.Account);
        bool moneyIn = row.Amount < 0;
        var t = new Transaction
        {
            Date = row.Date, Posted = row.Posted, Amount = Math.Abs(row.Amount), MoneyIn = moneyIn,
            Kind = moneyIn ? TransactionKind.Income : TransactionKind.Expense, Original = row.Name,
            Account = "Bank · " + connection.Accounts.GetValueOrDefault(row.Account, row.Account), AccountKey = key,
            SourceKey = SourceKey(connection.Id, row.Id), Buyer = PeopleOperations.Resolve(s, key, connection.Buyer)
        };
        Categorizer.Apply(s, t);
        s.Transactions.Add(t);
        row.Imported = true;
    }

    private static PlaidConnection Find(List<PlaidConnection> list, string item) =>
        list.FirstOrDefault(c => c.Id == item) ?? throw new InvalidOperationException("That bank connection no longer exists.");

    private async Task Change(Action<List<PlaidConnection>> action)
    {
        await Gate.WaitAsync();
        try { var list = Load(); action(list); Save(list); }
        finally { Gate.Release(); }
    }

    private List<PlaidConnection> Load()
    {
        store.Read();
        if (!File.Exists(FilePath)) return [];
        try { return JsonSerializer.Deserialize<List<PlaidConnection>>(protector.Unprotect(File.ReadAllText(FilePath))) ?? []; }
        catch (System.Security.Cryptography.CryptographicException)
        { throw new InvalidOperationException("Saved bank connections could not be unlocked. Remove plaid.protected from the data folder and connect again."); }
    }

    /// <summary>
    /// Written to a temporary file first so a crash never leaves half a file.
    /// </summary>
    private void Save(List<PlaidConnection> list)
    {
        store.EnsureAccess();
        var temp = FilePath + ".tmp";
        File.WriteAllText(temp, protector.Protect(JsonSerializer.Serialize(list)));
        File.Move(temp, FilePath, true);
    }

    /// <summary>
    /// Adds the client credentials to the body. Any failure, including an unreachable server,
    /// becomes an InvalidOperationException naming the bank's error_code.
    /// </summary>
    private async Task<JsonNode> Post(string path, JsonObject body)
    {
        if (!Enabled) throw new InvalidOperationException("Bank connections are off.");
        body["client_id"] = config["Plaid:ClientId"];
        body["secret"] = config["Plaid:SandboxSecret"];
        var url = (config["Plaid:BaseUrl"] is { Length: > 0 } b ? b : "https://sandbox.plaid.com").TrimEnd('/') + path;
        HttpResponseMessage response;
        string text;
        try
        {
            response = await http.PostAsync(url, new StringContent(body.ToJsonString(), System.Text.Encoding.UTF8, "application/json"));
            text = await response.Content.ReadAsStringAsync();
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException) { throw new InvalidOperationException("The bank could not be reached: " + e.Message); }
        JsonNode? json = null;
        try { json = JsonNode.Parse(text); } catch (JsonException) { }
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException($"The bank refused the request ({json?["error_code"]?.GetValue<string>() ?? ((int)response.StatusCode).ToString()}).");
        return json ?? throw new InvalidOperationException("The bank sent an unreadable answer.");
    }
}
