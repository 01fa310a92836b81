/*
 * Runs a fixed sequence of self-checks, each passing a condition and a name to Check, which prints
 * a pass line or throws. The first failure ends the run: Run prints the exception to standard
 * error and returns 1, and reaching the end returns 0. The checks cover parsing balance text,
 * inferring direction from running balances, parsing multi-page statements with duplicate
 * detection, summary duplicate repair, and the store's upload, replacement, deletion and backup
 * paths. Later steps mutate objects built earlier (lines, duplicate, older, store), so reordering
 * the checks changes what they test.
 */
namespace HouseholdBudget.Services;

using Domain;

public static class StatementDirectionTests
{
    public static int Run()
    {
        try
        {
            // Each spelling of a negative amount must parse to -25: leading minus, trailing minus,
            // parentheses, a Unicode minus sign, and a currency symbol before the minus.
            foreach (var text in new[] { "-25.00", "25.00-", "(25.00)", "−25.00", "$-25.00" })
                Check(StatementDirection.Balance(text) == -25m, "Negative format " + text);
            // The expected results read as (previous balance, new balance, amount): true means
            // money in, false means money out, and null means no evidence. Here 100 falls to 75,
            // exactly 25, so the row is outgoing.
            Check(StatementDirection.FromBalances(100, 75, 25) == false, "Unsigned withdrawal from balance");
            // -25 rising to 25 is a rise of 50 across zero, so it is a deposit.
            Check(StatementDirection.FromBalances(-25, 25, 50) == true, "Deposit crosses overdraft");
            Check(StatementDirection.FromBalances(25, -25, 50) == false, "Withdrawal crosses overdraft");
            Check(StatementDirection.FromBalances(100, 100, 25) == null, "Unchanged balance is not evidence");
            // 100 to 74.99 is a change of 25.01, not 25, so direction stays unknown.
            Check(StatementDirection.FromBalances(100, 74.99m, 25) == null, "Mismatch must not guess");
            // On a debt account a rising balance means money went out, so 100 to 125 is outgoing.
            Check(StatementDirection.FromBalances(100, 125, 25, debt: true) == false, "Debt increase is outgoing");

            // Checking opens at 100. Shop takes it to 75 (out), Deposit to 125 (in), and after the
            // page break Shop takes it to 100 (out). Savings restarts from its own 20, and Deposit
            // takes it to 25 (in). That gives the expected direction sequence false, true, false,
            // true.
            var state = new BudgetState();
            var lines = new List<List<string>>
            {
                new()
                {
                    "Mountain America",
                    "Statement For: 09/01/2026 - 09/30/2026",
                    "Member Number: XXX123",
                    "CHECKING ID 01 Beginning Balance 100.00",
                    "09/01 Shop 25.00 75.00",
                    "09/02 Deposit 50.00 125.00"
                },
                new()
                {
                    "CHECKING ID 01 Continued from previous page",
                    "09/03 Shop -25.00 100.00",
                    "Ending Balance 100.00",
                    "SAVINGS ID 02 Beginning Balance 20.00",
                    "09/04 Deposit 5.00 25.00",
                    "Ending Balance 25.00"
                }
            };
            var parser = new StatementParser();
            var parsed = parser.ParseLines(lines, "test.pdf", state, "test");
            Check(!parsed.HasParseErrors && parsed.Draft.Select(t => t.MoneyIn).SequenceEqual([false, true, false, true]), "Page continuation and accounts reconcile independently");
            Check(parsed.Draft[0].Kind == TransactionKind.Unknown && parsed.Draft[1].Kind == TransactionKind.Deposit, "Balance direction determines transaction type");
            Check(parsed.Draft.All(t => t.Notes.Contains("verified by running balance")), "Verification evidence preserved");
            // The drafts are added to the state and the same lines are parsed again, so every new
            // draft must be flagged as a duplicate.
            state.Transactions.AddRange(parsed.Draft);
            Check(parser.ParseLines(lines, "test.pdf", state, "test").Draft.All(t => t.Duplicate), "Repeat imports remain duplicates");

            // The first row breaks the balance chain because 100 - 25 is 75, not the printed 60.
            // The next row, 60 to 65 for 5, still agrees, so it must resolve as money in.
            lines = [new List<string> { "Mountain America", "Statement For: 09/01/2026 - 09/30/2026", "CHECKING ID 01 Beginning Balance 100.00", "09/01 Shop 25.00 60.00", "09/02 Deposit 5.00 65.00", "Ending Balance 65.00" }];
            parsed = parser.ParseLines(lines, "test.pdf", new BudgetState(), "test");
            Check(parsed.HasParseErrors && !parsed.Draft[0].Reviewed && parsed.Draft[0].Suggestion.Contains("Review money"), "Mismatch requires review");
            Check(parsed.Draft[1].MoneyIn == true, "Mismatch does not corrupt next adjacent balance");
            // Index 3 is the Shop row. It is replaced with text that has no amount or balance, so
            // the deposit row loses its trusted preceding balance.
            lines[0][3] = "09/01 unreadable row";
            parsed = parser.ParseLines(lines, "test.pdf", new BudgetState(), "test");
            Check(parsed.HasParseErrors && parsed.Draft[0].Notes.Contains("No reliable preceding"), "Skipped row breaks balance chain");
            // Only PDFs in the Statements folder whose names contain the phrase are checked, and
            // none matching means nothing is checked. Warnings are printed before the check so a
            // failure shows its cause.
            var files = Directory.GetFiles("Statements", "*.pdf").Where(f => Path.GetFileName(f).Contains("MACU statement", StringComparison.OrdinalIgnoreCase));
            foreach (var file in files)
            {
                var document = parser.Parse(File.ReadAllBytes(file), Path.GetFileName(file), new BudgetState());
                if (document.HasParseErrors) foreach (var warning in document.Warnings) Console.WriteLine(warning);
                Check(!document.HasParseErrors, Path.GetFileName(file) + " running and closing balances reconcile");
            }
            // The files are read by name, so a missing file throws and fails the whole run.
            foreach (var name in new[] { "jordan MACU Visa statement 6.26.pdf", "jordan MACU Visa statement 7.26.pdf", "jordan MACU VISA statement 8.26.pdf", "jordan USAA VISA statement 8.26.pdf", "jordan USAA VISA statement 9.26.pdf" })
            {
                var document = parser.Parse(File.ReadAllBytes(Path.Combine("Statements", name)), name, new BudgetState());
                if (document.HasParseErrors) foreach (var warning in document.Warnings) Console.WriteLine(warning);
                Check(!document.HasParseErrors, name + " purchases reconcile");
            }

            // The duplicate matches the original on statement, date, amount, account and
            // direction. The original is manually edited, and the older statement's draft holds
            // one copy of it. Find should pair the duplicate with the edited original.
            var original = new Transaction { StatementId = "sample", Original = "Deposit Cash", Merchant = "Cash", Date = new DateOnly(2026, 9, 8), Amount = 1488, Account = "checking", MoneyIn = true, ManuallyEdited = true };
            var duplicate = new Transaction { StatementId = "sample", Date = original.Date, Amount = original.Amount, Account = original.Account, MoneyIn = true };
            var budget = new BudgetState { Transactions = [original, duplicate] };
            var statement = new Statement { Id = "sample", FileName = "sample.pdf" };
            var older = new Statement { Draft = [BudgetState.Copy(original)] };
            Check(SummaryDuplicateRepair.Find(budget, statement, older).Single().OriginalId == original.Id, "Summary cleanup preserves edited original");
            // Each following check changes one condition from this baseline and then restores it
            // before the next.
            duplicate.ManuallyEdited = true;
            Check(SummaryDuplicateRepair.Find(budget, statement, older).Count == 0, "Edited summary copies require manual review");
            duplicate.ManuallyEdited = false;
            // Two equal drafts in the older statement make the match ambiguous. The extra copy is
            // removed again below.
            older.Draft.Add(BudgetState.Copy(original));
            Check(SummaryDuplicateRepair.Find(budget, statement, older).Count == 0, "Equal legitimate deposits are ambiguous and kept");
            older.Draft.RemoveAt(1);
            duplicate.MoneyIn = false;
            Check(SummaryDuplicateRepair.Find(budget, statement, older).Count == 0, "Equal outgoing amount is not a deposit duplicate");
            duplicate.MoneyIn = true;
            // This link is left in place because it is the last condition in this group.
            budget.Transactions.Add(new Transaction { RefundFor = duplicate.Id });
            Check(SummaryDuplicateRepair.Find(budget, statement, older).Count == 0, "Linked transactions are preserved");

            // A fresh folder for each run keeps stored statements from earlier runs out of these
            // checks.
            var store = new BudgetStore(Path.GetFullPath(Path.Combine("tmp", "replacement-test-" + Guid.NewGuid().ToString("N"))), null, null);
            var bytes = File.ReadAllBytes(Path.Combine("Statements", "jordan MACU statement 9.26.pdf"));
            var firstUpload = store.AddStatement(bytes, "statement.pdf");
            bool conflicted = false;
            // The flag is set only when the thrown exception is a StatementUploadConflict. Any
            // other InvalidOperationException leaves it false.
            try { store.AddStatement(bytes, "renamed.pdf"); }
            catch (InvalidOperationException ex) { conflicted = ex is StatementUploadConflict; }
            Check(conflicted, "Active identical contents blocked regardless of filename");
            // The first upload is marked removed and imported. Uploading the same bytes again must
            // create a second, unimported row rather than revive this one.
            store.Update(s => { var row = s.Statements.Single(t => t.Id == firstUpload.Id); row.PdfRemoved = true; row.Imported = true; });
            var replacement = store.AddStatement(bytes, "statement.pdf");
            Check(replacement.Id != firstUpload.Id && !replacement.Imported && !replacement.PdfRemoved && store.Read().Statements.Count == 2, "Removed legacy PDF does not restore itself on reupload");
            // Appending one byte changes the contents while the filename stays the same.
            var newBytes = bytes.Concat(new byte[] { 10 }).ToArray();
            conflicted = false;
            try { store.AddStatement(newBytes, "statement.pdf"); }
            catch (StatementUploadConflict) { conflicted = true; }
            Check(conflicted, "Same filename with changed contents requests replacement");
            // This manually edited row belongs to the replaced statement, so it shows whether
            // replacement keeps user edits.
            var keptRow = new Transaction { StatementId = replacement.Id, Original = "Keep my edit", Merchant = "My label", ManuallyEdited = true, Amount = 12, Date = new DateOnly(2026, 9, 1) };
            store.Update(s => s.Transactions.Add(keptRow));
            // The current Revision is read just before the call and passed in, as it is again for
            // the deletion below.
            var replaced = store.ReplaceStatementPdf(replacement.Id, newBytes, "statement.pdf", store.Read().Revision);
            Check(replaced.Id == replacement.Id && store.Read().Transactions.Single().Merchant == "My label", "Explicit replacement preserves identity and user edits");
            Check(replaced.Hash != replacement.Hash && File.ReadAllBytes(store.StatementPath(replaced.Id)).SequenceEqual(newBytes), "Replacement writes the newly selected PDF contents");
            store.DeleteStatementPdf(replacement.Id, store.Read().Revision);
            Check(!File.Exists(store.StatementPath(replacement.Id)) && store.Read().Statements.Single(t => t.Id == replacement.Id).PdfDeleted, "Permanent deletion removes stored PDF");
            using (var backupArchive = new System.IO.Compression.ZipArchive(new MemoryStream(store.Backup())))
                Check(backupArchive.GetEntry("statements/" + replacement.Id + ".pdf") is null, "Future backups do not include deleted PDF");
            // Restoring the store's own backup must work even though the metadata names a PDF that
            // is no longer stored.
            store.Restore(store.Backup());
            Check(!File.Exists(store.StatementPath(replacement.Id)), "Backup restore supports deleted PDF metadata without recovery");
            // The original bytes are uploaded again after permanent deletion, and this must
            // produce a new statement id.
            var reupload = store.AddStatement(bytes, "statement.pdf");
            Check(reupload.Id != replacement.Id && !reupload.Imported, "Reupload after permanent deletion creates fresh review");
            Console.WriteLine("Statement direction checks passed.");
            return 0;
        }
        catch (Exception ex) { Console.Error.WriteLine(ex); return 1; }
    }

    /// <summary>
    /// The check name becomes the exception message, so Run's catch reports which check failed.
    /// </summary>
    internal static void Check(bool ok, string name)
    {
        if (!ok) throw new Exception(name);
        Console.WriteLine("PASS " + name);
    }
}
