/*
 * Runs self-checks for the AMEX statement parser. Synthetic page text is parsed first. Variants
 * with edited rows then test summary mismatches, wrapped and unreadable rows, transfers,
 * duplicates and repeated equal charges. Every check goes through Assert, which prints a PASS line
 * or throws. The first throw ends Run, which prints the error and returns 1; otherwise Run returns
 * 0. An optional pass also parses real PDFs from a local Statements folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HouseholdBudget.Domain;
namespace HouseholdBudget.Services;

public static class AmexStatementTests
{
    /// <summary>
    /// Returns a process-style exit code: 0 when every check passes, 1 on the first failure or any
    /// exception.
    /// </summary>
    public static int Run()
    {
        try
        {
            var reader = new StatementParser();
            var budget = new BudgetState { Members = { new() { Name = "Alex" } } };
            // Each inner list is one page of text lines, indexed later as [page][row]. The
            // page-one summary reconciles as 100 − 70 + 150 + 5 + 2 = 187 new balance and 1000 −
            // 187 = 813 available credit.
            var lines = new List<List<string>> { new()
            {
                "American Express americanexpress.com", "ALEX SAMPLE Customer Care: 1-800-000-0000", "Closing Date 01/02/26",
                "Account Ending 1-23456", "Previous Balance $100.00", "Payments/Credits -$70.00", "New Charges +$150.00",
                "Fees +$5.00", "Interest Charged +$2.00", "New Balance $187.00", "Credit Limit $1,000.00", "Available Credit $813.00"
            }, new()
            {
                "Payments and Credits", "Summary", "Payments -$60.00", "Credits -$10.00", "Detail *Indicates posting date",
                "Payments Amount", "01/02/26* MOBILE PAYMENT - THANK YOU -$60.00",
                "Credits Amount", "01/01/26 Shop return -$10.00",
                "New Charges", "Summary", "Total New Charges $150.00", "Detail", "Card Ending 1-23456",
                "12/31/25 MOUNTAIN AMERICA MERCHANT $100.00"
            }, new()
            {
                "Detail Continued", "01/01/26 Foreign merchant 400.00 $50.00", "Foreign Currency",
                "Fees", "Amount", "01/02/26 ANNUAL FEE $5.00", "Total Fees for this Period $5.00",
                "Interest Charged", "01/02/26 INTEREST CHARGE $2.00", "Total Interest Charged for this Period $2.00",
                "About Trailing Interest", "01/02/26 illustrative disclosure $900.00"
            } };
            var statement = reader.ParseLines(lines, "amex.pdf", budget, "test");
            // The header names ALEX SAMPLE, while the only budget member is "Alex".
            Assert(statement.Bank == "AMEX" && statement.Owner == "Alex", "AMEX issuer and existing primary member recognized");
            // Six detail rows are expected: payment, shop return, two charges, fee and interest.
            // The dated disclosure row under About Trailing Interest must not become a
            // transaction.
            Assert(!statement.HasParseErrors && statement.Checks.Count == 5 && statement.Draft.Count == 6, "Detail rows only; all summary and closing balance checks reconcile");
            Assert(statement.Draft[0].Kind == TransactionKind.CardPayment && statement.Draft[0].MoneyIn == true && statement.Draft[0].Posted == new DateOnly(2026, 1, 2), "Posting-date payment is incoming and excluded from spending");
            Assert(statement.Draft[1].Kind == TransactionKind.Refund && statement.Draft[1].MoneyIn == true && statement.Draft[1].RefundFor == "", "Merchant credit stays an unlinked refund, never income");
            // A 12/31/25 row on a statement closing 01/02/26 must land in 2025. The foreign row
            // must keep the billed $50, not the 400.00 foreign figure.
            Assert(statement.Draft[2].Date == new DateOnly(2025, 12, 31) && statement.Draft[2].MoneyIn == false && statement.Draft[3].Amount == 50 && !statement.Draft[3].Original.Contains("400.00"), "Year boundary and billed currency preserved");
            Assert(statement.Draft.All(t => !t.BalanceAfter.HasValue), "No invented running card balances");
            Assert(statement.Balances.Single().Current == 187 && statement.Balances.Single().Available == 813 && statement.Balances.Single().Limit == 1000 && statement.Balances.Single().Debt, "Closing debt and available credit read separately");
            budget.Transactions = statement.Draft;
            // The first parse's rows become existing budget transactions, so a reparse under
            // another file name must flag every row as a duplicate.
            Assert(reader.ParseLines(lines, "renamed.pdf", budget, "test").Draft.All(t => t.Duplicate), "Duplicate import detected independently of filename");
            // Each variant below starts from BudgetState.Copy(lines) and replaces or inserts rows
            // by page and row index.
            var bad = BudgetState.Copy(lines);
            // Dropping the foreign charge to $49 makes detail charges total 149 against the $150
            // summary.
            bad[2][1] = "01/01/26 Foreign merchant $49.00";
            var wrong = reader.ParseLines(bad, "bad.pdf", new(), "test");
            Assert(wrong.HasParseErrors && wrong.Draft.All(t => !t.Reviewed), "Summary mismatch requires review");
            var wrapped = BudgetState.Copy(lines);
            // The description stays on the dated row while its $50.00 amount moves to the
            // following line.
            wrapped[2][1] = "01/01/26 Wrapped merchant";
            wrapped[2].Insert(2, "SECOND LINE $50.00");
            Assert(!reader.ParseLines(wrapped, "wrapped.pdf", new(), "test").HasParseErrors, "Wrapped transaction amounts supported");
            var unreadable = BudgetState.Copy(lines);
            // A dated row with no amount at all.
            unreadable[2][1] = "01/01/26 unreadable transaction";
            Assert(reader.ParseLines(unreadable, "missing.pdf", new(), "test").HasParseErrors, "Unreadable dated rows are flagged");
            var bidirectional = BudgetState.Copy(lines);
            // Both replacements keep the original amounts (−$10 and $50), so every summary total
            // still reconciles.
            bidirectional[1][8] = "01/01/26 Amex Send: Transfer to Card -$10.00";
            bidirectional[2][1] = "01/01/26 Amex Send: Add Money $50.00";
            var transfers = reader.ParseLines(bidirectional, "transfers.pdf", new(), "test");
            Assert(transfers.Draft.Count(t => t.Kind == TransactionKind.Transfer) == 2 && !transfers.HasParseErrors, "AMEX Send funding and returns are transfers with reconciled directions");
            var repeated = BudgetState.Copy(lines);
            // Two extra $10 charges give 170 new charges, 100 − 70 + 170 + 5 + 2 = 207 and 1000 −
            // 207 = 793 available.
            repeated[0][6] = "New Charges +$170.00"; repeated[0][9] = "New Balance $207.00"; repeated[0][11] = "Available Credit $793.00";
            repeated[1][11] = "Total New Charges $170.00";
            // Two identical $10 rows are inserted right after the foreign merchant row on page
            // three.
            repeated[2].InsertRange(2, ["01/01/26 Same shop $10.00", "01/01/26 Same shop $10.00"]);
            var repeatedResult = reader.ParseLines(repeated, "repeated.pdf", new(), "test");
            Assert(!repeatedResult.HasParseErrors && repeatedResult.Draft.Count(t => t.Original == "Same shop") == 2 && repeatedResult.Draft.Select(t => t.SourceKey).Distinct().Count() == repeatedResult.Draft.Count, "Legitimate equal charges retain distinct stable identities");
            // Optional local validation without committing private statement data.
            if (Directory.Exists("Statements"))
            {
                foreach (var file in Directory.GetFiles("Statements", "*.pdf").Where(f => Path.GetFileName(f).Contains("AMEX", StringComparison.OrdinalIgnoreCase)))
                {
                    // File bytes go in under a fixed name rather than the file's own path.
                    var parsed = reader.Parse(File.ReadAllBytes(file), "amex-fixture.pdf", new());
                    Assert(parsed.Bank == "AMEX" && !parsed.HasParseErrors && parsed.Checks.Count == 5, "Local AMEX fixture reconciles all five checks");
                    Assert(parsed.Draft.All(t => t.MoneyIn.HasValue) && parsed.Draft.All(t => t.Kind != TransactionKind.Deposit), "Local fixture has explicit directions and no income deposits");
                }
            }
            Console.WriteLine("AMEX import checks passed."); return 0;
        }
        catch (Exception error) { Console.Error.WriteLine(error); return 1; }
    }
    /// <summary>
    /// Throws with the label as its message, so the failing check's text reaches the error output
    /// in Run.
    /// </summary>
    internal static void Assert(bool pass, string label) { if (!pass) throw new Exception(label); Console.WriteLine("PASS " + label); }
}
