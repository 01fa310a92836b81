/*
 * Stores one household budget as a JSON document in a single SQLite row, with statement PDFs kept
 * as files in a statements folder beside it. Every public operation passes the optional
 * authorization callback, and all writers on one data directory share a single lock. Mutations
 * follow the same cycle: read the state, change it, run Validate, increment Revision, then write
 * it back. A caller that passes a revision gets a conflict if another window saved first.
 * Statement operations keep PDF files and stored state in step. Zip snapshots are taken before
 * migration, summary cleanup, import removal and restore, and Restore checks each PDF's hash
 * before writing anything.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using HouseholdBudget.Domain;
using Microsoft.Data.Sqlite;
using System.Collections.Concurrent;

namespace HouseholdBudget.Services;

/// <summary>
/// Instances are cheap to create, but the constructor also seeds or migrates the database, so the
/// first instance on a new directory does real work.
/// </summary>
public sealed class BudgetStore
{
    // One writer per data directory.
    private static readonly ConcurrentDictionary<string, object> Gates =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// C# locks are reentrant on the same thread, so Update, AddStatement and the other locked
    /// methods can call Read and Backup, which lock again, without deadlocking.
    /// </summary>
    private readonly object gate;
    // Authorization is checked before every operation that touches
    // stored data. Null means this instance has no authentication to
    // enforce (tests).
    private readonly Action? authorize;
    /// <summary>
    /// Any exception the callback throws propagates and stops the calling operation before it
    /// reaches the database or the files.
    /// </summary>
    public void EnsureAccess() => authorize?.Invoke();
    public string DataDirectory { get; }
    public string Root { get; }
    private readonly string connectionString;

    public BudgetStore(string root, string? dataDirectory = null,
                       Action? authorize = null)
    {
        this.authorize = authorize;
        // Checked first, so an unauthorized caller cannot even create the directory or the
        // database file.
        EnsureAccess();
        Root = root;
        DataDirectory = dataDirectory ?? Path.Combine(root, "App_Data");
        gate = Gates.GetOrAdd(Path.GetFullPath(DataDirectory), _ => new object());
        Directory.CreateDirectory(Path.Combine(DataDirectory, "statements"));
        // The connection-string builder quotes the file path, so a directory name containing
        // separators such as ';' still produces a valid connection string.
        connectionString = new SqliteConnectionStringBuilder { DataSource = Path.Combine(DataDirectory, "budget.db") }.ToString();
        using var db = Open();
        // CHECK(id=1) lets the table hold at most one row: the whole household lives in that row's
        // JSON.
        using (var table = db.CreateCommand()) { table.CommandText = "CREATE TABLE IF NOT EXISTS household (id INTEGER PRIMARY KEY CHECK(id=1), json TEXT NOT NULL);"; table.ExecuteNonQuery(); }
        using var command = db.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM household";
        // An empty table means first run. The state is seeded from the workbook under root's
        // Refrences folder when that file exists, and from the default categories otherwise.
        if ((long)command.ExecuteScalar()! == 0)
        {
            var reference = Path.Combine(root, "Refrences", "Budgeting Spread Sheet.xlsx");
            var initial = File.Exists(reference) ? WorkbookReference.Read(reference) : EmptyState();
            Write(initial);
        }
        var existing = Read();
        // Old formats are snapshotted to a timestamped zip before upgrading. If the upgraded state
        // fails Validate, the exception leaves the stored row untouched and only the snapshot
        // remains.
        if (existing.Version < 3)
        {
            // Local time with milliseconds in the name keeps snapshots taken in quick succession
            // from overwriting each other.
            File.WriteAllBytes(Path.Combine(DataDirectory, $"before-b0.3-{DateTime.Now:yyyyMMdd-HHmmssfff}.zip"), Backup());
            SchemaMigration.Upgrade(existing);
            Validate(existing);
            existing.Revision++;
            Write(existing);
        }
    }

    /// <summary>
    /// The seed has three categories, two of them excluded from outcome totals. This satisfies
    /// Validate's rule that at least one category exists, and it gives rows a category to fall back
    /// to.
    /// </summary>
    private static BudgetState EmptyState()
    {
        BudgetState s = new();
        s.Categories =
        [
            new Category { Name = "Uncategorized", Group = "Other" },
            new Category { Name = "Transfers", Group = "Other", IgnoreInOutcome = true },
            new Category { Name = "Credit card payments", Group = "Other", IgnoreInOutcome = true },
        ];
        return s;
    }

    /// <summary>
    /// Each call opens a new connection, and every caller disposes it with using, so no connection
    /// outlives one operation.
    /// </summary>
    private SqliteConnection Open() { var connection = new SqliteConnection(connectionString); connection.Open(); return connection; }

    public BudgetState Read()
    {
        // Every mutation goes Read -> Update under one gate, and
        // reads take it too, so no window serves a state mid-write.
        EnsureAccess();
        lock (gate)
        {
            using var db = Open();
            using var command = db.CreateCommand();
            command.CommandText = "SELECT json FROM household WHERE id=1";
            // Retention purging only runs on version 3 data, so the constructor's read of a
            // not-yet-migrated state never changes it. A purge increments Revision, so a window
            // that loaded before the purge gets a conflict on its next revision-checked save.
            var s = JsonSerializer.Deserialize<BudgetState>((string)command.ExecuteScalar()!)!;
            // Retention runs on every read so expired deleted transactions
            // go even while nobody is editing.
            if (s.Version == 3 && DeletionOperations.PurgeExpired(s, DateTimeOffset.UtcNow) > 0)
            { s.Revision++; Write(s); }
            return s;
        }
    }
    /// <summary>
    /// Write takes no lock of its own. Every caller in this class except the constructor calls it
    /// while holding gate.
    /// </summary>
    private void Write(BudgetState state)
    {
        EnsureAccess();
        using var db = Open();
        using var command = db.CreateCommand();
        // Upsert on the single row: the first save inserts id 1, and later saves replace its JSON.
        // The one $json parameter is bound in both places.
        command.CommandText = "INSERT INTO household(id,json) VALUES(1,$json) ON CONFLICT(id) DO UPDATE SET json=$json";
        command.Parameters.AddWithValue("$json", JsonSerializer.Serialize(state));
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// If revision is null, the staleness check is skipped. Example: a window loaded at revision 7,
    /// another window saved to 8, and this call passes 7, so it throws before the action runs. An
    /// exception from the action or from Validate skips the Write, so the stored state is
    /// unchanged. Each successful call raises Revision by exactly one.
    /// </summary>
    public void Update(Action<BudgetState> action, long? revision = null)
    {
        lock (gate)
        {
            var state = Read();
            if (revision.HasValue && state.Revision != revision.Value)
                throw new InvalidOperationException("The budget changed in another window. Refresh and try again.");
            action(state);
            Validate(state);
            state.Revision++;
            Write(state);
        }
    }

    /// <summary>
    /// Throws an InvalidOperationException with a user-facing message for the first rule that
    /// fails, so the order of the checks decides which message appears. The schedule checks call
    /// BudgetPeriods.Range against today and discard its result, so only an exception from it
    /// matters.
    /// </summary>
    public static void Validate(BudgetState s)
    {
        DeletionOperations.Validate(s);
        BudgetPeriods.Range(s.Schedule, DateOnly.FromDateTime(DateTime.Today));
        foreach (var c in s.Categories)
        {
            if (c.Schedule is not null) BudgetPeriods.Range(c.Schedule, DateOnly.FromDateTime(DateTime.Today));
            // Zero targets are allowed; only negative amounts are rejected.
            if ((c.PeriodAmount < 0) || c.PeriodTargets.Values.Any(v => v < 0))
                throw new InvalidOperationException("Period targets cannot be negative.");
        }
        // Owners must match a member name exactly, case included, even though member uniqueness
        // below ignores case.
        if (s.Accounts.Select(a => a.Key).Distinct().Count() != s.Accounts.Count ||
            s.Accounts.Any(a => a.Owners.Any(o => !s.Members.Any(m => m.Name == o))))
            throw new InvalidOperationException("Accounts must have unique keys and known member owners.");
        // "Unassigned" is the marker for no buyer, so no member may take that name in any casing.
        // Uniqueness ignores case, so "Ann" and "ann" conflict.
        if (s.Members.Any(m => string.IsNullOrWhiteSpace(m.Name) || m.Name.Length > 60 || m.Name.Equals("Unassigned", StringComparison.OrdinalIgnoreCase)) ||
            s.Members.Select(m => m.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count() != s.Members.Count)
            throw new InvalidOperationException("Member names must be unique and between 1 and 60 characters.");
        // The literal "Unassigned" is allowed as an account default, in the same way as on
        // transactions below.
        if (s.AccountBuyers.Values.Any(v => v != "Unassigned" && !s.Members.Any(m => m.Name == v)))
            throw new InvalidOperationException("Account defaults must refer to a budget member.");
        // Only version 3 states are accepted. The constructor and Restore run
        // SchemaMigration.Upgrade before calling this.
        if (s.Version != 3 || s.Categories.Count == 0) throw new InvalidOperationException("This backup format is not supported.");
        // Keys must be unique within each rule list, but the same key may appear once in the
        // merchant rules and once in the income rules.
        if (s.MerchantRules.Select(r => r.Key).Distinct().Count() != s.MerchantRules.Count ||
            s.IncomeRules.Select(r => r.Key).Distinct().Count() != s.IncomeRules.Count)
            throw new InvalidOperationException("A saved rule already exists for that statement name.");
        if (s.IncomeRules.Any(r => r.Kind is not TransactionKind.Income and not TransactionKind.NonIncomeDeposit))
            throw new InvalidOperationException("Choose income or non-income for a deposit rule.");
        if (s.MerchantRules.Any(r => !s.Categories.Any(c => c.Name == r.Category)))
            throw new InvalidOperationException("Choose an existing category for the merchant rule.");
        if (s.Categories.Select(c => c.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count() != s.Categories.Count)
            throw new InvalidOperationException("Category names must be unique.");
        if (s.Statements.Select(x => x.Id).Distinct().Count() != s.Statements.Count ||
            s.Transactions.Select(x => x.Id).Distinct().Count() != s.Transactions.Count)
            throw new InvalidOperationException("Duplicate record identifiers.");
        foreach (var statement in s.Statements)
            if (!Guid.TryParseExact(statement.Id, "N", out _)) throw new InvalidOperationException("Invalid statement identifier.");
        // Kept transactions and the draft rows of every statement are checked together. Amounts
        // run from 0 to one billion, and a manual refund cannot exceed its purchase (Amount 50
        // with ManualRefund 60 is rejected). Category names must match exactly.
        foreach (var t in s.Transactions.Concat(s.Statements.SelectMany(x => x.Draft)))
        {
            if (t.Amount < 0 || t.ManualRefund < 0 || t.ManualRefund > t.Amount || t.Amount > 1_000_000_000m)
                throw new InvalidOperationException("Amounts must be positive, and a refund cannot exceed the purchase.");
            if (t.Date.Year is < 1900 or > 2200) throw new InvalidOperationException("Please enter a valid transaction date.");
            if (!s.Categories.Any(c => c.Name == t.Category)) throw new InvalidOperationException("Choose an existing category.");
            if (t.Buyer != "Unassigned" && !s.Members.Any(m => m.Name == t.Buyer))
                throw new InvalidOperationException("Choose a budget member.");
        }
        // Only kept refunds with a non-empty RefundFor are checked. Example: an expense of 100
        // with a manual refund of 30, plus linked refunds of 50 and 30, gives 30 + 80 = 110 > 100,
        // which is rejected.
        foreach (var refund in s.Transactions.Where(t => t.Kind == TransactionKind.Refund && t.RefundFor.Length > 0))
        {
            var original = s.Transactions.FirstOrDefault(t => t.Id == refund.RefundFor && t.Kind == TransactionKind.Expense)
                ?? throw new InvalidOperationException("A linked refund needs an original expense.");
            if (original.ManualRefund + s.Transactions.Where(t => t.Kind == TransactionKind.Refund && t.RefundFor == original.Id).Sum(t => t.Amount) > original.Amount)
                throw new InvalidOperationException("Combined refunds exceed the original purchase. Remove any manual refund before linking a bank refund.");
        }
        // Whole-budget plans and per-period plans are held to the same limits.
        foreach (var plan in s.Plans.Concat(s.PeriodPlans.Values))
        {
            if (plan.IncomePercentages.Any(x => x.Value is < 0 or > 100 || !s.Categories.Any(c => c.Name == x.Key)))
                throw new InvalidOperationException("Choose an existing category and an income percentage between 0 and 100.");
            if (plan.ExpectedIncome < 0 || plan.TithePercent < 0 || plan.TithePercent > 100 || plan.Targets.Values.Any(v => v < 0))
                throw new InvalidOperationException("Budget targets and income must be positive; the percentage must be between 0 and 100.");
        }
    }

    /// <summary>
    /// Only a 32-hex-digit "N" format GUID is accepted, so an id cannot carry separators or "..",
    /// and the path always lands inside the statements folder.
    /// </summary>
    public string StatementPath(string id)
    {
        if (!Guid.TryParseExact(id, "N", out _))
            throw new InvalidOperationException("Invalid statement identifier.");
        return Path.Combine(DataDirectory, "statements", id + ".pdf");
    }

    /// <summary>
    /// Runs entirely under gate, so nothing can save between the Read here and the Update at the
    /// end.
    /// </summary>
    public Statement AddStatement(byte[] bytes, string name)
    {
        lock (gate)
        {
        var state = Read();
        // The same PDF is never uploaded twice. A match by content
        // or file name is refused while the existing copy's PDF is kept.
        var hash = Convert.ToHexString(SHA256.HashData(bytes));
        var existing = state.Statements.FirstOrDefault(s => !s.PdfRemoved && !s.PdfDeleted && s.Hash == hash)
                       ?? state.Statements.FirstOrDefault(s => !s.PdfRemoved && !s.PdfDeleted &&
                           s.FileName.Equals(Path.GetFileName(name), StringComparison.OrdinalIgnoreCase));
        if (existing is not null) throw new StatementUploadConflict(existing);
        // The parser receives the current state, and people defaults are applied to each draft row
        // before the statement is stored.
        var statement = new StatementParser().Parse(bytes, name, state);
        foreach (var t in statement.Draft) PeopleOperations.Apply(state, t);
        // Flag rows that overlap imported transactions.
        ImportOverlap.FlagStatement(state, statement);
        // The PDF is written first, so by the time the saved state lists the statement, its file
        // already exists.
        File.WriteAllBytes(StatementPath(statement.Id), bytes);
        // Update re-reads the state under the lock this method already holds, so the statement
        // built against the earlier Read joins an unchanged revision.
        Update(s =>
        {
            s.Statements.Add(statement);
            // Import can complete the own-transfer pairing.
            Categorizer.MatchOwnTransfers(s);
        });
        return statement;
        }
    }

    // Replacing the PDF rebuilds the entire draft from the new
    // file (keeping nothing row-specific like edits or refund links), as
    // if the statement were parsed fresh. Accounts, categories and rules
    // are untouched. The id is preserved so imported transactions keep
    // their provenance.
    public Statement ReplaceStatementPdf(string id, byte[] bytes, string name, long revision)
    {
        lock (gate)
        {
        var state = Read();
        // The revision is compared before parsing, so a stale upload fails before any file is
        // touched.
        if (state.Revision != revision)
            throw new InvalidOperationException("Data changed. Cancel and upload again to review the latest statement.");
        // Single throws if no statement has this id.
        var previous = state.Statements.Single(s => s.Id == id);
        // Parsing comes before the duplicate test because the new hash comes from the parsed
        // statement. The statement being replaced is excluded, so re-uploading its own PDF is
        // allowed.
        var statement = new StatementParser().Parse(bytes, name, state);
        // Hash-based duplicate detection: a PDF already
        // attached to another active statement cannot be swapped in,
        // or two statements could silently import the same transactions.
        if (state.Statements.Any(s => s.Id != id && !s.PdfRemoved && !s.PdfDeleted && s.Hash == statement.Hash))
            throw new InvalidOperationException("Another active entry has this PDF. Remove that entry before replacing this one.");
        // The parser's fresh id is discarded. The drafts and balances are restamped so they point
        // at the preserved id.
        statement.Id = id;
        foreach (var t in statement.Draft)
        {
            t.StatementId = id;
            PeopleOperations.Apply(state, t);
        }
        foreach (var b in statement.Balances) b.StatementId = id;
        ImportOverlap.FlagStatement(state, statement);
        // The new statement takes the old one's list position, so statement order is kept.
        state.Statements[state.Statements.IndexOf(previous)] = statement;
        // Validated before any file changes, so a rejected replacement leaves the old PDF and the
        // old state in place.
        Validate(state);
        var path = StatementPath(id);
        // The old bytes are held in memory so they can be put back. The new file is staged as
        // .upload and then moved over the real path with overwrite. If the move or the Write
        // fails, the old PDF is rewritten, or the new file is removed when there was none, and the
        // exception is rethrown. The finally block clears any leftover staging file.
        var original = File.Exists(path) ? File.ReadAllBytes(path) : null;
        var temporary = path + ".upload";
        File.WriteAllBytes(temporary, bytes);
        try
        {
            File.Move(temporary, path, true);
            state.Revision++;
            Write(state);
        }
        catch
        {
            if (original is not null) File.WriteAllBytes(path, original);
            else File.Delete(path);
            throw;
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
        return statement;
        }
    }

    /// <summary>
    /// Scans imported statements whose PDF is kept and that still have at least one imported row
    /// with a blank Original that has not been edited by hand. Each PDF is re-parsed, and the
    /// result is compared with the stored rows. Nothing here writes, except the purge inside Read.
    /// </summary>
    public List<SummaryDuplicate> PreviewSummaryDuplicates()
    {
        var state = Read();
        var found = new List<SummaryDuplicate>();
        foreach (var statement in state.Statements.Where(s => s.Imported && !s.PdfDeleted &&
            state.Transactions.Any(t => t.StatementId == s.Id && string.IsNullOrWhiteSpace(t.Original) && !t.ManuallyEdited)))
        {
            var comparison = new StatementParser().Parse(File.ReadAllBytes(StatementPath(statement.Id)), statement.FileName, state);
            found.AddRange(SummaryDuplicateRepair.Find(state, statement, comparison));
        }
        return found;
    }

    /// <summary>
    /// The revision check and a fresh scan confirm that every requested id is still a detected
    /// duplicate. An empty list returns 0 after those checks, without a snapshot.
    /// </summary>
    public int RemoveSummaryDuplicates(List<string> ids, long revision)
    {
        lock (gate)
        {
        var state = Read();
        if (state.Revision != revision) throw new InvalidOperationException("Data changed. Scan for summary copies again.");
        var confirmed = PreviewSummaryDuplicates().Select(t => t.DuplicateId).ToHashSet();
        if (ids.Any(id => !confirmed.Contains(id))) throw new InvalidOperationException("A match changed. Scan for summary copies again.");
        if (ids.Count == 0) return 0;
        File.WriteAllBytes(Path.Combine(DataDirectory, $"before-summary-cleanup-{DateTime.Now:yyyyMMdd-HHmmssfff}.zip"), Backup());
        var selected = ids.ToHashSet();
        // Each removed row is copied into Deleted, marked to suppress reimport, before it leaves
        // Transactions. LastBulkEdit is cleared because the rows it referred to may be gone.
        // Update reuses the revision already checked under the held lock.
        Update(s =>
        {
            foreach (var row in s.Transactions.Where(t => selected.Contains(t.Id)).ToList())
                s.Deleted.Add(new DeletedTransaction { Row = BudgetState.Copy(row), DeletedAt = DateTimeOffset.UtcNow, SuppressReimport = true });
            s.Transactions.RemoveAll(t => selected.Contains(t.Id));
            s.LastBulkEdit = null;
        }, revision);
        return selected.Count;
        }
    }

    // Deliberate removal of the original digital statement PDF.
    public void DeleteStatementPdf(string id, long revision)
    {
        // A PDF that is already deleted returns without a new revision, so repeated calls are
        // harmless. The state is saved before the file is removed. If File.Delete throws, the copy
        // taken before the change is written back and the exception is rethrown. File.Delete does
        // not throw when the file is already absent.
        lock (gate)
        {
        var state = Read();
        if (state.Revision != revision) throw new InvalidOperationException("Data changed. Refresh before deleting the PDF.");
        var previousState = BudgetState.Copy(state);
        var statement = state.Statements.Single(s => s.Id == id);
        if (statement.PdfDeleted) return;
        statement.PdfRemoved = true; statement.PdfDeleted = true;
        statement.Draft.Clear();
        Validate(state); state.Revision++; Write(state);
        try { File.Delete(StatementPath(id)); }
        catch { Write(previousState); throw; }
        }
    }

    // Re-parse the kept PDF and copy its balances onto the
    // statement and onto the matching rows by source key.
    public void RefreshStatementBalances(string id)
    {
        // Parsing happens outside the lock. Passing before.Revision to Update turns any save made
        // in the meantime into a conflict instead of a silent overwrite. ToDictionary throws if
        // the parse yields two rows with the same SourceKey. Rows with no parsed match keep their
        // current BalanceAfter.
        var before = Read();
        var statement = before.Statements.Single(s => s.Id == id);
        if (statement.PdfDeleted) return;
        var parsed = new StatementParser().Parse(File.ReadAllBytes(StatementPath(id)), statement.FileName, before);
        Update(s =>
        {
            var target = s.Statements.Single(x => x.Id == id);
            target.Balances = parsed.Balances;
            foreach (var b in target.Balances) b.StatementId = id;
            var parsedByKey = parsed.Draft.ToDictionary(t => t.SourceKey);
            foreach (var row in s.Transactions.Concat(target.Draft).Where(t => t.StatementId == id))
                if (parsedByKey.TryGetValue(row.SourceKey, out var match))
                    row.BalanceAfter = match.BalanceAfter;
        }, before.Revision);
    }

    /// <summary>
    /// Runs inside one Update, so any throw, including an unassigned buyer on a single row,
    /// discards the whole import. The return value counts only rows actually added: rows that are
    /// excluded, already present by SourceKey, or blocked by a reimport-suppressing deletion are
    /// not counted.
    /// </summary>
    public int Import(string id, bool acceptWarnings = false)
    {
        var added = 0;
        Update(s =>
        {
            var st = s.Statements.Single(x => x.Id == id);
            if (st.Imported) throw new InvalidOperationException("This statement is already imported.");
            if (st.HasParseErrors && !acceptWarnings)
                throw new InvalidOperationException("Review the extraction warnings and acknowledge them before importing.");
            foreach (var t in st.Draft.Where(a => !a.ExcludeFromImport))
            {
                // Skip rows whose source key is already imported
                // or whose deletion suppresses reimport.
                if (!s.Transactions.Any(x => x.SourceKey == t.SourceKey) &&
                    !s.Deleted.Any(x => x.FromStatement && x.SuppressReimport && x.Row.SourceKey == t.SourceKey))
                {
                    // Deleted copies of this row that allow reimport are dropped, so the recycle
                    // bin does not also hold a row that is now live again.
                    s.Deleted.RemoveAll(x => x.FromStatement && !x.SuppressReimport &&
                        x.Row.StatementId == st.Id && x.Row.SourceKey == t.SourceKey);
                    // Re-apply people to every row before it is kept.
                    PeopleOperations.Apply(s, t);
                    if (t.Buyer == "Unassigned")
                        throw new InvalidOperationException("Choose a buyer for each unassigned transaction before importing.");
                    // Deposits are categorized automatically unless a person has already edited
                    // the row.
                    if (t.Kind == TransactionKind.Deposit && !t.ManuallyEdited) Categorizer.Apply(s, t);
                    s.Transactions.Add(t); added++;
                }
            }
            // The draft is emptied once imported. RemoveImport rebuilds it from the PDF.
            st.Imported = true;
            st.Draft = [];
            Categorizer.MatchOwnTransfers(s);
        });
        return added;
    }

    // Undo an import as one transaction. Only this statement's
    // kept rows go; edits, manual rows, rules, accounts and people stay.
    // A kept PDF is re-parsed into the draft, ready for a fresh preview
    // and import; a permanently deleted one leaves the draft empty.
    public int RemoveImport(string id, long revision)
    {
        lock (gate)
        {
        var state = Read();
        if (state.Revision != revision)
            throw new InvalidOperationException("Data changed in another window. Refresh before removing this import.");
        var st = state.Statements.Single(s => s.Id == id);
        if (!st.Imported) throw new InvalidOperationException("This statement is not imported.");
            // Only rows carrying this statement's id are removed. Manual rows and other
            // statements' rows stay.
            var removed = state.Transactions.Where(t => t.StatementId == id)
                .Select(t => t.Id).ToHashSet();
            // Keep a recoverable copy of each removed row; it does
            // not suppress a later reimport.
            foreach (var row in state.Transactions.Where(t => removed.Contains(t.Id)).ToList())
                state.Deleted.Add(new DeletedTransaction {
                    Row = BudgetState.Copy(row),
                    DeletedAt = DateTimeOffset.UtcNow,
                    SuppressReimport = false });
            // Copies are saved with SuppressReimport false, so they never block a later Import of
            // the same rows.
            state.Transactions.RemoveAll(t => removed.Contains(t.Id));
            // Removing a source transaction breaks any refund path.
            foreach (var t in BudgetOperations.AllRows(state).Where(t => removed.Contains(t.RefundFor)))
            { t.RefundFor = ""; t.Reviewed = false; }
            // A permanently deleted PDF cannot be re-parsed, so the statement gets the draft of an
            // empty Statement instead. Checks, warnings and the parse-error flag are copied over,
            // but the statement's balances are not.
            var reparsed = st.PdfDeleted ? new Statement() : new StatementParser().Parse(File.ReadAllBytes(StatementPath(id)), st.FileName, state);
            // Re-flag overlaps on the re-parsed draft.
            ImportOverlap.FlagStatement(state, reparsed);
            st.Imported = false;
            st.Draft = reparsed.Draft;
            foreach (var t in st.Draft) t.StatementId = id;
            st.Checks = reparsed.Checks;
            st.Warnings = reparsed.Warnings;
            st.HasParseErrors = reparsed.HasParseErrors;
            state.LastBulkEdit = null;
            Validate(state);
            // The snapshot is taken after validation but before the Write. Backup reads the stored
            // row, which still holds the pre-removal state because these changes are only in
            // memory.
            File.WriteAllBytes(Path.Combine(DataDirectory, $"before-remove-import-{DateTime.Now:yyyyMMdd-HHmmssfff}.zip"), Backup());
            state.Revision++;
            Write(state);
        return removed.Count;
        }
    }

    /// <summary>
    /// The archive holds budget.json plus the PDF at statements/{id}.pdf for each statement whose
    /// PDF is not deleted. The stream is left open, and the archive is disposed before ToArray so
    /// that its central directory is written first.
    /// </summary>
    public byte[] Backup()
    {
        lock (gate)
        {
        var state = Read();
        using var memory = new MemoryStream();
        using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, true))
        {
            using (var s = zip.CreateEntry("budget.json").Open()) JsonSerializer.Serialize(s, state);
            foreach (var st in state.Statements.Where(s => !s.PdfDeleted))
                zip.CreateEntryFromFile(StatementPath(st.Id), "statements/" + st.Id + ".pdf");
        }
        return memory.ToArray();
        }
    }

    /// <summary>
    /// The total uncompressed size is capped at 300 × 1024 × 1024 = 314,572,800 bytes before
    /// anything is read. The state is upgraded and validated, and every kept PDF must be present
    /// and hash to its stored Hash, all before the data directory is touched.
    /// </summary>
    public void Restore(byte[] bytes)
    {
        using var zip = new ZipArchive(new MemoryStream(bytes), ZipArchiveMode.Read);
        if (zip.Entries.Sum(e => e.Length) > 300L * 1024 * 1024)
            throw new InvalidOperationException("Backup exceeds the 300 MB limit.");
        var budget = zip.GetEntry("budget.json") ?? throw new InvalidOperationException("This is not a budget backup.");
        using var stream = budget.Open();
        var state = JsonSerializer.Deserialize<BudgetState>(stream) ?? throw new InvalidOperationException("The backup is empty.");
        SchemaMigration.Upgrade(state);
        Validate(state);
        var files = new Dictionary<string, byte[]>();
        foreach (var st in state.Statements.Where(s => !s.PdfDeleted))
        {
            var entry = zip.GetEntry("statements/" + st.Id + ".pdf") ?? throw new InvalidOperationException("A statement PDF is missing from the backup.");
            using var pdf = entry.Open();
            using var buffer = new MemoryStream();
            pdf.CopyTo(buffer);
            var pdfBytes = buffer.ToArray();
            if (Convert.ToHexString(SHA256.HashData(pdfBytes)) != st.Hash)
                throw new InvalidOperationException("A statement in this backup is damaged.");
            files[st.Id] = pdfBytes;
        }
        // Only the writes hold the lock. Revision is set one above the current one rather than
        // taken from the backup, so every open window sees a conflict. For example, with current
        // revision 12 and a backup saved at 40, the restored state becomes 13.
        lock (gate)
        {
        File.WriteAllBytes(Path.Combine(DataDirectory, $"before-restore-{DateTime.Now:yyyyMMdd-HHmmssfff}.zip"), Backup());
        foreach (var file in files) File.WriteAllBytes(StatementPath(file.Key), file.Value);
        state.Revision = Read().Revision + 1;
        Write(state);
        }
    }
}
