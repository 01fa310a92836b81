// Stands in for the bank-data sandbox API (https://sandbox.plaid.com): only the calls PlaidSandboxService and the
// /bank-sandbox page make (/sandbox/public_token/create, /item/public_token/exchange, /transactions/sync,
// /item/remove). Items, tokens and cursors live in memory. Each new item gets fictional accounts with balances and
// posted and pending transactions (money in and out), served a few per page.
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PlaidSandbox;

public static class SandboxServer
{
    /// <summary>Listens only on loopback addresses: --urls, or http://127.0.0.1:5077 when none is given.</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var urls = builder.Configuration["urls"] is { Length: > 0 } given ? given : "http://127.0.0.1:5077";
        foreach (var url in urls.Split(';'))
            if (!IPAddress.TryParse(new Uri(url).Host.Trim('[', ']'), out var ip) || !IPAddress.IsLoopback(ip))
                throw new InvalidOperationException("The sandbox stand-in listens on loopback addresses only: " + url);
        builder.WebHost.UseUrls(urls);
        var app = builder.Build();
        var bank = new SandboxBank(builder.Configuration["ClientId"], builder.Configuration["Secret"]);
        foreach (var path in new[] { "/sandbox/public_token/create", "/item/public_token/exchange", "/transactions/sync", "/item/remove" })
            app.MapPost(path, async (HttpRequest request) =>
            {
                JsonObject? body = null;
                try { body = await JsonNode.ParseAsync(request.Body) as JsonObject; } catch (JsonException) { }
                var (status, answer) = bank.Handle(path, body);
                answer["request_id"] = Guid.NewGuid().ToString("N")[..15];
                return Results.Content(answer.ToJsonString(), "application/json", statusCode: status);
            });
        return app;
    }
}

/// <summary>
/// The in-memory bank. Every item keeps a change log; a cursor is a position in it. When a sync finds
/// nothing new, the oldest pending transaction posts (removed as pending, added as posted), as a bank
/// does between syncs.
/// </summary>
sealed class SandboxBank(string? clientId, string? secret)
{
    const int PageSize = 4;
    readonly object gate = new();
    readonly Dictionary<string, Item> items = [];
    readonly Dictionary<string, string> publicTokens = [], accessTokens = [];

    sealed record Account(string Id, string Name, string Mask, string Type, string Subtype, decimal Opening, decimal? Limit);
    sealed record Txn(string Id, string Account, string Name, string Category, decimal Amount, DateOnly Date, DateOnly? Authorized, bool Pending, string? PendingId = null);
    sealed class Item
    {
        public string Id = NewId();
        public List<Account> Accounts = [];
        public List<Txn> Live = [];
        public List<(bool Added, Txn Txn)> Log = [];
    }

    static string NewId() => Convert.ToHexString(Guid.NewGuid().ToByteArray()).ToLowerInvariant()[..24];

    static (int, JsonObject) Error(string type, string code, string message) =>
        (StatusCodes.Status400BadRequest, new JsonObject { ["error_type"] = type, ["error_code"] = code, ["error_message"] = message, ["display_message"] = null });

    public (int Status, JsonObject Body) Handle(string path, JsonObject? body)
    {
        string Text(string name) => body?[name] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";
        if (body is null) return Error("INVALID_REQUEST", "INVALID_BODY", "The request body must be a JSON object.");
        if (Text("client_id").Length == 0 || Text("secret").Length == 0)
            return Error("INVALID_REQUEST", "MISSING_FIELDS", "client_id and secret are required.");
        if ((clientId is { Length: > 0 } && Text("client_id") != clientId) || (secret is { Length: > 0 } && Text("secret") != secret))
            return Error("INVALID_INPUT", "INVALID_API_KEYS", "Invalid client_id or secret provided.");
        lock (gate)
        {
            if (path == "/sandbox/public_token/create")
            {
                // Any non-empty institution_id is accepted here, where Plaid rejects one that does
                // not name a sandbox institution.
                if (Text("institution_id").Length == 0 || body["initial_products"] is not JsonArray products || !products.Any(p => p?.ToString() == "transactions"))
                    return Error("INVALID_REQUEST", "MISSING_FIELDS", "institution_id and initial_products [\"transactions\"] are required.");
                var item = NewItem();
                items[item.Id] = item;
                var token = "public-sandbox-" + Guid.NewGuid();
                publicTokens[token] = item.Id;
                return (StatusCodes.Status200OK, new JsonObject { ["public_token"] = token });
            }
            // Public tokens here never expire and stay valid until they are exchanged; Plaid's
            // also expire a short time after they are created.
            if (path == "/item/public_token/exchange")
            {
                // A public token works once.
                if (!publicTokens.Remove(Text("public_token"), out var itemId) || !items.ContainsKey(itemId))
                    return Error("INVALID_INPUT", "INVALID_PUBLIC_TOKEN", "The public token is unknown or already used.");
                var access = "access-sandbox-" + Guid.NewGuid();
                accessTokens[access] = itemId;
                return (StatusCodes.Status200OK, new JsonObject { ["access_token"] = access, ["item_id"] = itemId });
            }
            if (!accessTokens.TryGetValue(Text("access_token"), out var id) || !items.TryGetValue(id, out var found))
                return Error("INVALID_INPUT", "INVALID_ACCESS_TOKEN", "The access token is unknown or its item was removed.");
            if (path == "/item/remove")
            {
                items.Remove(id);
                foreach (var key in accessTokens.Where(p => p.Value == id).Select(p => p.Key).ToList()) accessTokens.Remove(key);
                return (StatusCodes.Status200OK, new JsonObject());
            }
            return Sync(found, Text("cursor"), body["count"] is JsonValue c && c.TryGetValue<int>(out var n) ? n : 100);
        }
    }

    (int, JsonObject) Sync(Item item, string cursor, int count)
    {
        int position = 0;
        if (cursor.Length > 0 && (!cursor.StartsWith("cursor-") || !int.TryParse(cursor[7..], out position) || position < 0 || position > item.Log.Count))
            return Error("INVALID_REQUEST", "INVALID_FIELD", "The cursor is not one this item handed out.");
        if (count is < 1 or > 500) return Error("INVALID_REQUEST", "INVALID_FIELD", "count must be between 1 and 500.");
        if (position == item.Log.Count && item.Live.Where(t => t.Pending).OrderBy(t => t.Date).FirstOrDefault() is { } pending)
        {
            var posted = pending with { Id = NewId(), Pending = false, Date = DateOnly.FromDateTime(DateTime.Today), Authorized = pending.Date, PendingId = pending.Id };
            item.Live.Remove(pending);
            item.Live.Add(posted);
            item.Log.Add((false, pending));
            item.Log.Add((true, posted));
        }
        // A page holds at most four changes whatever count asks for, so a client needs more calls
        // and has_more stays true longer; Plaid returns up to count changes per page. For example,
        // with count 100 and a log of 17 changes, the first sync returns changes 0 to 3,
        // next_cursor "cursor-4" and has_more true.
        var page = item.Log.Skip(position).Take(Math.Min(count, PageSize)).ToList();
        int next = position + page.Count;
        // In this stub, modified is always empty and transactions_update_status is always
        // HISTORICAL_UPDATE_COMPLETE. Plaid reports edited transactions under modified, and its
        // status moves through earlier stages before it reaches that value.
        return (StatusCodes.Status200OK, new JsonObject
        {
            ["accounts"] = new JsonArray(item.Accounts.Select(a => (JsonNode)AccountJson(item, a)).ToArray()),
            ["added"] = new JsonArray(page.Where(c => c.Added).Select(c => (JsonNode)TxnJson(c.Txn)).ToArray()),
            ["modified"] = new JsonArray(),
            ["removed"] = new JsonArray(page.Where(c => !c.Added).Select(c => (JsonNode)new JsonObject { ["transaction_id"] = c.Txn.Id }).ToArray()),
            ["next_cursor"] = "cursor-" + next,
            ["has_more"] = next < item.Log.Count,
            ["transactions_update_status"] = "HISTORICAL_UPDATE_COMPLETE"
        });
    }

    /// <summary>
    /// Balances follow the transactions: a deposit account's balance falls by posted amounts (positive is money
    /// out), a card's owed balance rises by them, and pending amounts reduce what is available.
    /// </summary>
    static JsonObject AccountJson(Item item, Account a)
    {
        decimal posted = item.Live.Where(t => t.Account == a.Id && !t.Pending).Sum(t => t.Amount);
        decimal held = item.Live.Where(t => t.Account == a.Id && t.Pending && t.Amount > 0).Sum(t => t.Amount);
        bool credit = a.Type == "credit";
        decimal current = credit ? a.Opening + posted : a.Opening - posted;
        return new JsonObject
        {
            ["account_id"] = a.Id, ["name"] = a.Name, ["official_name"] = a.Name, ["mask"] = a.Mask, ["type"] = a.Type, ["subtype"] = a.Subtype,
            ["balances"] = new JsonObject
            {
                ["current"] = current, ["available"] = credit ? a.Limit - current - held : current - held,
                ["limit"] = a.Limit, ["iso_currency_code"] = "USD", ["unofficial_currency_code"] = null
            }
        };
    }

    static JsonObject TxnJson(Txn t) => new()
    {
        ["transaction_id"] = t.Id, ["account_id"] = t.Account, ["name"] = t.Name, ["merchant_name"] = t.Name,
        ["amount"] = t.Amount, ["iso_currency_code"] = "USD", ["unofficial_currency_code"] = null,
        ["date"] = t.Date.ToString("yyyy-MM-dd"), ["authorized_date"] = t.Authorized?.ToString("yyyy-MM-dd"),
        ["pending"] = t.Pending, ["pending_transaction_id"] = t.PendingId,
        ["personal_finance_category"] = new JsonObject { ["primary"] = t.Category.Split('_')[0], ["detailed"] = t.Category }
    };

    /// <summary>Three fictional accounts and about four weeks of made-up activity, different for every item.</summary>
    static Item NewItem()
    {
        var item = new Item();
        var random = new Random();
        string Mask() => random.Next(1000, 10000).ToString();
        Account checking = new(NewId(), "Everyday Checking", Mask(), "depository", "checking", 2400m, null),
            savings = new(NewId(), "Rainy Day Savings", Mask(), "depository", "savings", 8000m, null),
            card = new(NewId(), "Rewards Credit Card", Mask(), "credit", "credit card", 310.25m, 5000m);
        item.Accounts.AddRange([checking, savings, card]);
        var today = DateOnly.FromDateTime(DateTime.Today);
        decimal Cents(int min, int max) => random.Next(min * 100, max * 100) / 100m;
        void Add(Account a, string name, string category, decimal amount, int daysAgo, bool pending = false)
        {
            var date = today.AddDays(-daysAgo);
            // Card purchases post a day or two after they are made; the rest post the same day.
            var authorized = pending || a != card || amount < 0 ? date : date.AddDays(-random.Next(0, 3));
            item.Live.Add(new Txn(NewId(), a.Id, name, category, amount, date, authorized, pending));
        }
        Add(checking, "Payroll Deposit Northwind Staffing", "INCOME_WAGES", -Cents(2100, 2300), 26);
        Add(checking, "Payroll Deposit Northwind Staffing", "INCOME_WAGES", -Cents(2100, 2300), 12);
        Add(checking, "Harvest Market", "FOOD_AND_DRINK_GROCERIES", Cents(45, 140), 24);
        Add(checking, "Harvest Market", "FOOD_AND_DRINK_GROCERIES", Cents(45, 140), 15);
        Add(checking, "Harvest Market", "FOOD_AND_DRINK_GROCERIES", Cents(45, 140), 4);
        Add(checking, "Corner Fuel Stop", "TRANSPORTATION_GAS", Cents(30, 60), 20);
        Add(checking, "Corner Fuel Stop", "TRANSPORTATION_GAS", Cents(30, 60), 6);
        Add(checking, "City Water and Power", "RENT_AND_UTILITIES_GAS_AND_ELECTRICITY", Cents(80, 120), 18);
        Add(checking, "Transfer to Rainy Day Savings", "TRANSFER_OUT_SAVINGS", 200m, 11);
        Add(savings, "Transfer from Everyday Checking", "TRANSFER_IN_SAVINGS", -200m, 11);
        Add(savings, "Interest Payment", "INCOME_INTEREST_EARNED", -Cents(1, 5), 2);
        Add(card, "Blue Door Bistro", "FOOD_AND_DRINK_RESTAURANT", Cents(25, 80), 22);
        Add(card, "Blue Door Bistro", "FOOD_AND_DRINK_RESTAURANT", Cents(25, 80), 9);
        Add(card, "Pageturner Books Online", "GENERAL_MERCHANDISE_BOOKSTORES_AND_NEWSSTANDS", Cents(12, 40), 14);
        Add(card, "Card Payment Thank You", "LOAN_PAYMENTS_CREDIT_CARD_PAYMENT", -Cents(150, 250), 8);
        Add(checking, "Harvest Market", "FOOD_AND_DRINK_GROCERIES", Cents(20, 60), 1, pending: true);
        Add(card, "Sunrise Coffee Co", "FOOD_AND_DRINK_COFFEE", Cents(4, 9), 0, pending: true);
        item.Log.AddRange(item.Live.OrderBy(t => t.Date).Select(t => (true, t)));
        return item;
    }
}
