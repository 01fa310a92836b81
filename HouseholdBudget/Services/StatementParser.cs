/*
 * Turns the text of bank and card statement PDFs into a draft Statement holding transactions,
 * closing balances, warnings and reconciliation checks. Parse opens the PDF with PdfPig, rebuilds
 * each page into ordered text lines through Lines, hashes the raw bytes, and passes everything to
 * ParseLines. ParseLines sends one layout to ParseAmex and parses the remaining bank and card
 * layouts itself. Both paths walk the lines page by page and give each Transaction a SHA-256
 * source key, with an ordinal that keeps identical rows apart. They mark rows already present in,
 * or suppressed by, the budget state, and compare extracted totals with the statement's summary
 * figures through Check. A failed check sets HasParseErrors and adds a warning, and a statement
 * that yields no rows throws.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using HouseholdBudget.Domain;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace HouseholdBudget.Services;

/// <summary>
/// Holds no instance state: the regexes are static and read-only, and each parse keeps its working
/// state in locals. Calls on one instance therefore do not affect each other.
/// </summary>
public sealed class StatementParser
{
    /// <summary>
    /// Group 1 is the date with a two- or four-digit year, group 2 an optional asterisk right after
    /// it, and group 3 the rest of the line. For example, "01/05/24* STORE $12.00" gives
    /// "01/05/24", "*" and "STORE $12.00".
    /// </summary>
    private static readonly Regex AmexDate = new(@"^(\d{2}/\d{2}/\d{2,4})(\*)?\s+(.+)$");
    /// <summary>
    /// A dollar sign is required. A sign may come before it, between it and the digits, or after
    /// the cents, and both the hyphen and the Unicode minus count. Matches "-$45.10", "$1,200.00"
    /// and "+$3.00".
    /// </summary>
    private static readonly Regex AmexDollars = new(@"[+−-]?\$[−-]?[\d,]+\.\d{2}[−-]?");
    /// <summary>
    /// Needs at least one page, because the closing date, account ending, cardholder line and every
    /// summary figure are read from pages[0] only. It throws when the closing date or account
    /// ending is missing, or when no rows are drafted.
    /// </summary>
    internal Statement ParseAmex(List<List<string>> pages,
        string fileName, BudgetState state, string hash)
    {
        // AMEX rows may wrap onto continuation lines. Assemble those rows,
        // then reconcile each section and the balance movement against the
        // statement's own summary.
        var first = string.Join('\n', pages[0]);
        var closingDate = Regex.Match(first,
            @"Closing Date\s*(\d{2}/\d{2}/\d{2,4})", RegexOptions.IgnoreCase);
        if (!closingDate.Success)
            throw new InvalidOperationException("Could not read the AMEX closing date.");
        // The closing date fixes the statement period and the balance date, and it is the limit
        // used to flag later-dated rows.
        var end = AmexDay(closingDate.Groups[1].Value);
        var card = Regex.Match(first, @"Account Ending\s*([\d*-]+)",
            RegexOptions.IgnoreCase).Groups[1].Value;
        // A failed match yields an empty group value, so this length test is what detects a
        // missing account ending.
        if (card.Length == 0)
            throw new InvalidOperationException("Could not identify the AMEX account ending. "
                + "Please use the original statement PDF.");
        var account = "AMEX · " + card;
        // The cardholder name is taken from the line directly above the first "Closing Date" line,
        // with anything from "Customer Care" onward cut off. When the marker is on the first line
        // or is absent, no name line is read.
        var markerIndex = pages[0].FindIndex(l => l.Contains("Closing Date", StringComparison.OrdinalIgnoreCase));
        var nameLine = markerIndex > 0
            ? Regex.Split(pages[0][markerIndex - 1], @"\s+Customer Care",
                RegexOptions.IgnoreCase)[0].Trim() : "";
        // An active member matches when the name line equals their name or starts with it followed
        // by a space. The longest name wins, so with members "Sam" and "Sam Ray", the line "SAM
        // RAY JONES" is owned by "Sam Ray".
        var matchingMembers = state.Members.Where(m => !m.Archived && (
            nameLine.Equals(m.Name, StringComparison.OrdinalIgnoreCase)
            || nameLine.StartsWith(m.Name + " ", StringComparison.OrdinalIgnoreCase)))
            .OrderByDescending(m => m.Name.Length).ToList();
        var owner = matchingMembers.Count > 0 ? matchingMembers[0].Name : "Unassigned";
        var result = new Statement
        {
            Bank = "AMEX",
            FileName = Path.GetFileName(fileName),
            Owner = owner,
            Pages = pages.Count,
            Period = end.ToString("MMMM yyyy", CultureInfo.InvariantCulture),
            Hash = hash
        };
        // This warning does not set HasParseErrors, so an unmatched owner alone leaves the rows
        // reviewed.
        if (owner == "Unassigned")
            result.Warnings.Add("The AMEX cardholder does not match an active budget member. Choose the buyer or set an account default in Settings.");
        decimal? Summary(string label)
        {
            // The label must start at a word boundary and be followed by an amount. A label that
            // is not found returns null, which Reconcile and the balance check treat as an
            // unverified summary.
            var match = Regex.Match(first, @"\b" + Regex.Escape(label) + @"\s*(" + AmexDollars + ")",
                RegexOptions.IgnoreCase);
            // AMEX may lead the old balance with a positive sign. It stays a
            // positive credit; do not negate it as if it were a debt balance.
            return match.Success
                ? SignedBalance(match.Groups[1].Value.Replace("+", "")) : null;
        }
        var beginning = Summary("Previous Balance");
        var closing = Summary("New Balance");
        // The balance is recorded at the closing date as a debt even when "New Balance" could not
        // be read and Current stays null.
        result.Balances.Add(new AccountBalance
        {
            AccountKey = "statement:" + account, AccountName = account,
            Date = end, Current = closing, Available = Summary("Available Credit"),
            Limit = Summary("Credit Limit"), Debt = true,
            Source = "Statement closing balance", StatementId = result.Id
        });
        // Parse state shared by the local functions. section is one of "charges", "payments",
        // "credits", "fees" or "interest", or empty while rows are ignored. inDetail is on only
        // inside a detail table. totals holds the signed sum for each section.
        var section = "";
        var inDetail = false;
        var totals = new Dictionary<string, decimal>();
        // A dated line that did not yet parse as a full row. Following lines are appended to it
        // until it parses or a boundary abandons it, and pendingPage keeps the page where it
        // began.
        string? pending = null;
        int pendingPage = 0;
        var ordinals = new Dictionary<string, int>();
        // Every call marks the statement as having parse errors, which later unmarks all drafted
        // rows as reviewed.
        void Add(string issue)
        {
            result.HasParseErrors = true;
            result.Warnings.Add(issue);
        }
        // Returns true when the line was consumed as a complete row, including zero-amount rows
        // that are totalled but not drafted. Returns false so the caller keeps the line pending
        // for a continuation.
        bool AmexRow(string line, int page)
        {
            var match = AmexDate.Match(line);
            if (!match.Success) return false;
            var rest = match.Groups[3].Value;
            var dollars = AmexDollars.Matches(rest);
            // The final money value is the billed USD amount for AMEX. A
            // foreign-spend subtitle is useful context, not a second charge.
            if (dollars.Count == 0 || rest[(dollars[^1].Index + dollars[^1]
                .Length)..].Trim().Length > 0) return false;
            // The row must end exactly at its last dollar amount. Trailing text returns false
            // above, so a wrapped row is retried once more text has been joined.
            var amount = dollars[^1];
            var magnitude = Amount(amount.Value);
            // The magnitude is always stored unsigned. Direction comes only from the sign, and a
            // negative signed value means a payment or credit.
            var moneyIn = SignedBalance(amount.Value.Replace("+", "")) < 0;
            var body = rest[..amount.Index].Trim();
            var notes = "AMEX card transaction: a charge increases the balance owed; a payment or credit reduces it.";
            // A bare trailing number with no dollar sign is the foreign-currency amount. For
            // example, "CAFE PARIS 23.50 $25.40" leaves the body "CAFE PARIS" and notes 23.50,
            // while 25.40 is imported.
            var foreign = Regex.Match(body, @"\s+([\d,]+\.\d{2})$");
            if (foreign.Success)
            {
                notes += " Original foreign amount: " + foreign.Groups[1].Value + ". Imported the billed USD amount.";
                body = body[..foreign.Index].Trim();
            }
            if (body.Length == 0) return false;
            DateOnly date;
            // An impossible date such as "13/40/24" rejects the row instead of throwing, so the
            // line can stay pending.
            try { date = AmexDay(match.Groups[1].Value); }
            catch (FormatException) { return false; }
            // The row is still imported. The warning only forces review.
            if (date > end) Add($"Page {page}: a transaction is later than the closing date. Verify its date.");
            if (section is "payments" or "credits" && !moneyIn && magnitude != 0)
                Add($"Page {page}: a payment/credit has an unexpected positive sign. Verify money in/out.");
            // The total is added before the zero-amount exit, so every parsed row counts toward
            // the section checks and the closing balance check.
            totals[section] = totals.GetValueOrDefault(section) + SignedBalance(amount.Value.Replace("+", ""));
            if (magnitude == 0) return true;
            // Rows in the payments section are card payments whatever their sign. Elsewhere money
            // in is a refund and money out an expense, and the transfer pattern below overrides
            // both.
            var kind = section == "payments" ? TransactionKind.CardPayment
                : moneyIn ? TransactionKind.Refund : TransactionKind.Expense;
            if (Regex.IsMatch(body, @"^Amex Send:\s*(Add Money|Transfer to Card)\b", RegexOptions.IgnoreCase))
                kind = TransactionKind.Transfer;
            var row = new Transaction
            {
                Date = date, Posted = match.Groups[2].Success ? date : null,
                MoneyIn = moneyIn, Amount = magnitude, Original = body, Buyer = owner,
                Kind = kind, Account = account, StatementId = result.Id, Page = page,
                Notes = notes + (match.Groups[2].Success
                    ? " AMEX marks this as a posting date; no separate transaction date was provided." : "")
            };
            // The ordinal separates identical rows within one statement. For example, two same-day
            // coffees of 4.50 get ordinals 1 and 2 and so different keys. Reimporting the same
            // statement rebuilds the same keys, which lets the duplicate test below find them.
            var stem = $"{account}|{date:yyyy-MM-dd}|{magnitude.ToString(CultureInfo.InvariantCulture)}|{kind}|{body}";
            var ordinal = ordinals.GetValueOrDefault(stem) + 1;
            ordinals[stem] = ordinal;
            row.SourceKey = Convert.ToHexString(SHA256.HashData(
                Encoding.UTF8.GetBytes(stem + "|" + ordinal)));
            // A row is a duplicate when its key already exists in the budget, or belongs to a
            // statement row deleted with reimport suppression.
            row.Duplicate = state.Transactions.Any(t => t.SourceKey == row.SourceKey)
                || state.Deleted.Any(d => d.FromStatement && d.SuppressReimport && d.Row.SourceKey == row.SourceKey);
            Categorizer.Apply(state, row);
            result.Draft.Add(row);
            return true;
        }
        // Walks every line as a small state machine. Headings switch the section and the detail
        // flag, dated lines start rows, and undated lines may complete a pending row.
        for (var pageIndex = 0; pageIndex < pages.Count; pageIndex++)
        {
            foreach (var raw in pages[pageIndex])
            {
                var line = raw.Trim();
                // "Payments and Credits" clears the section until a Payments or Credits subheading
                // follows, while "New Charges" selects charges. Both turn off the detail flag
                // until a "Detail" line turns it back on.
                if (Regex.IsMatch(line, @"^(Payments and Credits|New Charges)(?:\s+Continued)?$",
                    RegexOptions.IgnoreCase))
                {
                    if (pending != null) Add($"Page {pendingPage}: a dated AMEX row could not be read. Check the original PDF.");
                    pending = null;
                    section = line.StartsWith("New", StringComparison.OrdinalIgnoreCase) ? "charges" : "";
                    inDetail = false; continue;
                }
                // Fee and interest headings open their tables immediately, with no "Detail" line
                // needed.
                if (Regex.IsMatch(line, @"^(Fees|Interest Charged)$", RegexOptions.IgnoreCase))
                {
                    if (pending != null) Add($"Page {pendingPage}: a dated AMEX row could not be read. Check the original PDF.");
                    pending = null;
                    section = line.Equals("Fees", StringComparison.OrdinalIgnoreCase) ? "fees" : "interest";
                    inDetail = true; continue;
                }
                // These blocks contain dated text that is not transactions, so the section is
                // cleared and their rows are skipped.
                if (Regex.IsMatch(line, @"^(About Trailing Interest|\d{4} Fees and Interest|Interest Charge Calculation|IMPORTANT NOTICES|SkyMiles.*Account)",
                    RegexOptions.IgnoreCase))
                {
                    if (pending != null) Add($"Page {pendingPage}: a dated AMEX row could not be read. Check the original PDF.");
                    pending = null;
                    section = ""; inDetail = false; continue;
                }
                // "Summary" leaves the detail table but keeps the section, so a later "Detail"
                // line resumes that same section.
                if (Regex.IsMatch(line, @"^Summary$", RegexOptions.IgnoreCase)) { if (pending != null) Add($"Page {pendingPage}: a dated AMEX row could not be read. Check the original PDF."); pending = null; inDetail = false; continue; }
                if (Regex.IsMatch(line, @"^Detail\b", RegexOptions.IgnoreCase)) { inDetail = true; continue; }
                // Only inside a detail table do these subheadings split payments from credits,
                // which are reconciled together later.
                if (inDetail && Regex.IsMatch(line, @"^(Payments|Credits)(?:\s+Amount)?$",
                    RegexOptions.IgnoreCase))
                {
                    if (pending != null) Add($"Page {pendingPage}: a dated AMEX row could not be read. Check the original PDF.");
                    pending = null;
                    section = line.StartsWith("Payments", StringComparison.OrdinalIgnoreCase) ? "payments" : "credits";
                    continue;
                }
                // Lines outside a detail table or a known section are ignored, including dated
                // ones.
                if (!inDetail || section.Length == 0) continue;
                // A new dated line abandons any older pending row with a warning before the new
                // line is tried.
                if (AmexDate.IsMatch(line))
                {
                    if (pending != null)
                        Add($"Page {pendingPage}: a dated AMEX row could not be read. Check the original PDF.");
                    pending = null;
                    if (!AmexRow(line, pageIndex + 1))
                    {
                        pending = line;
                        pendingPage = pageIndex + 1;
                    }
                }
                else if (pending != null)
                {
                    // These words mark table furniture, not a wrapped description, so the pending
                    // row is given up instead of being joined to them.
                    if (Regex.IsMatch(line, @"^(Continued|Closing Date|Account Ending|Card Ending|Total|Amount|Foreign|Spend Amount)\b", RegexOptions.IgnoreCase))
                    {
                        Add($"Page {pendingPage}: a dated AMEX row could not be read. Check the original PDF.");
                        pending = null;
                    }
                    else
                    {
                        // For example, "01/05/24 AIRLINE TICKET" followed by "NEW YORK NY $320.00"
                        // joins into one line that parses. The row keeps the page where it
                        // started.
                        pending += " " + line;
                        if (AmexRow(pending, pendingPage)) pending = null;
                    }
                }
            }
        }
        if (pending != null) Add($"Page {pendingPage}: a dated AMEX row could not be read. Check the original PDF.");
        // A missing summary figure is an error, because the extracted rows then cannot be checked.
        void Reconcile(string label, decimal? expected, decimal actual)
        {
            if (expected.HasValue) Check(result, label, expected.Value, actual);
            else Add(label + ": summary not found. Compare the imported rows with the original PDF.");
        }
        Reconcile("AMEX new charges", Summary("New Charges"),
            totals.GetValueOrDefault("charges"));
        // Payments and credits share one summary line, so their two section totals are compared as
        // a sum.
        Reconcile("AMEX payments and credits", Summary("Payments/Credits"),
            totals.GetValueOrDefault("payments") + totals.GetValueOrDefault("credits"));
        Reconcile("AMEX fees", Summary("Fees"), totals.GetValueOrDefault("fees"));
        Reconcile("AMEX interest", Summary("Interest Charged"), totals.GetValueOrDefault("interest"));
        // The previous balance plus every section total must equal the new balance. For example,
        // 100.00 + 50.00 charges − 30.00 payments must equal 120.00.
        if (beginning is not null && closing is not null)
            Check(result, "AMEX closing balance", closing.Value, beginning.Value + totals.Values.Sum());
        else
            Add("AMEX opening/closing balance could not be fully verified.");
        // Any parse error unmarks every drafted row as reviewed, not only the rows involved.
        if (result.HasParseErrors)
            foreach (var row in result.Draft)
            {
                row.Reviewed = false;
                row.Suggestion = "Review AMEX statement checks";
            }
        // This check comes after all the others, so a statement with no rows throws before its
        // warnings are returned.
        if (result.Draft.Count == 0)
            throw new InvalidOperationException("No AMEX transaction details were found. This layout may not be supported; use the original text-based PDF.");
        return result;
    }
    /// <summary>
    /// Accepts two- and four-digit years, and throws FormatException for anything else.
    /// </summary>
    private static DateOnly AmexDay(string date) => DateOnly.ParseExact(date,
        new[] { "MM/dd/yy", "MM/dd/yyyy" }, CultureInfo.InvariantCulture, DateTimeStyles.None);
    public static List<string> Lines(Page page)
    {
        // Keep the table's columns in their original horizontal order.
        var rows = new List<(double Y, List<Word> Words)>();
        // Keeps only words whose letters start and end on the same baseline height (within .5),
        // which drops rotated text. Words are visited from the top of the page down.
        foreach (var word in page.GetWords().Where(w =>
            w.Letters.All(l => Math.Abs(l.StartBaseLine.Y - l.EndBaseLine.Y) < .5)).OrderByDescending(w => w.BoundingBox.Bottom))
        {
            // A word joins the first row whose reference height, taken from the row's first word,
            // lies within 2.5 of the word's bottom. Otherwise it starts a new row.
            var row = rows.FindIndex(r => Math.Abs(r.Y - word.BoundingBox.Bottom) < 2.5);
            if (row < 0) rows.Add((word.BoundingBox.Bottom, [word]));
            else rows[row].Words.Add(word);
        }
        // Rows are emitted top to bottom, with words left to right joined by single spaces. Each
        // word is built from its letters, minus any hidden sign characters.
        return rows.OrderByDescending(r => r.Y).Select(r =>
            string.Join(" ", r.Words.OrderBy(w => w.BoundingBox.Left)
                .Select(w => string.Concat(w.Letters
                    .Where(l => !HiddenSign(l))
                    .Select(l => l.Value))))).ToList();
    }
    /// <summary>
    /// Unlike AmexDollars, the dollar sign is optional and the amount may sit in parentheses.
    /// SignedBalance and Amount interpret the sign forms.
    /// </summary>
    private static readonly Regex Money = new(@"\(?[−-]?\$?[−-]?[\d,]+\.\d{2}[−-]?\)?");
    /// <summary>
    /// The date has no year, and InYear supplies it from the statement end date.
    /// </summary>
    private static readonly Regex DateStart = new(@"^(\d{2}/\d{2})\s+(.*)$");

    /// <summary>
    /// Only hyphen and minus characters are tested. One drawn in near-white or in the exact gray is
    /// removed, so it cannot flip the sign of the amount it sits beside.
    /// </summary>
    private static bool HiddenSign(Letter letter)
    {
        if (letter.Value is not ("-" or "−")) return false;
        var (red, green, blue) = letter.Color.ToRGBValues();
        // White and the gray mask are never value-bearing text.
        return red > .98 && green > .98 && blue > .98
            || (Math.Abs(red - .878) < .003 && Math.Abs(green - .878) < .003 && Math.Abs(blue - .878) < .003);
    }
    public Statement Parse(byte[] bytes, string fileName, BudgetState state)
    {
        // The limits are 30 MB of raw bytes and 100 pages, checked before any text is extracted.
        if (bytes.Length > 30 * 1024 * 1024) throw new InvalidOperationException("Please use a PDF smaller than 30 MB.");
        using var document = PdfDocument.Open(bytes);
        if (document.NumberOfPages > 100)
            throw new InvalidOperationException("Please import statements with at most 100 pages.");
        var pages = document.GetPages().Select(Lines).ToList();
        // The hash of the raw bytes identifies the file, and ParseAmex stores it on the Statement.
        return ParseLines(pages, fileName, state, Convert.ToHexString(SHA256.HashData(bytes)));
    }
    /// <summary>
    /// Takes already extracted lines, so text can be parsed without a PDF. The first page decides
    /// the ParseAmex route, and otherwise the bank is detected from the whole text.
    /// </summary>
    internal Statement ParseLines(List<List<string>> pages,
        string fileName, BudgetState state, string hash = "test")
    {
        var all = string.Join('\n', pages.SelectMany(p => p));
        var firstText = string.Join('\n', pages[0]);
        // The name or web address and a numeric closing date must both appear on the first page
        // before the ParseAmex route is taken.
        if (Regex.IsMatch(firstText, @"americanexpress\.com|American Express", RegexOptions.IgnoreCase)
            && Regex.IsMatch(firstText, @"Closing Date\s*\d", RegexOptions.IgnoreCase))
        {
            return ParseAmex(pages, fileName, state, hash);
        }
        // The first web address is tested before the second bank's address or name, so text naming
        // both picks the first.
        var bank = all.Contains("usaa.com", StringComparison.OrdinalIgnoreCase) ? "USAA"
            : all.Contains("macu.com", StringComparison.OrdinalIgnoreCase)
              || all.Contains("Mountain America", StringComparison.OrdinalIgnoreCase) ? "MACU" : "";
        if (bank.Length == 0) throw new InvalidOperationException(
            "This PDF is not a supported MACU, USAA, or American Express statement, or it has no readable text. Scanned PDFs are not supported yet.");
        // One bank is always treated as a card. The other is a card only when a credit card number
        // line appears, and otherwise its share and loan sections are parsed.
        var card = bank == "USAA" || all.Contains("Credit Card Number:");
        // Two fixed first-name patterns give a starting owner. Exactly one active member whose
        // name starts a first-page line replaces it, while zero or several matches keep the
        // starting value.
        var owner = Regex.IsMatch(firstText, @"(?m)^Harriet\s", RegexOptions.IgnoreCase) ? "Hattie"
            : Regex.IsMatch(firstText, @"(?m)^Oliver\s", RegexOptions.IgnoreCase) ? "Oliver" : "Unassigned";
        var matchingMembers = state.Members.Where(m => !m.Archived
            && Regex.IsMatch(firstText, "(?im)^" + Regex.Escape(m.Name) + @"\b")).ToList();
        if (matchingMembers.Count == 1) owner = matchingMembers[0].Name;
        // The end date of a printed period wins. Otherwise the statement closing date is used, and
        // without either the year cannot be inferred, so parsing stops.
        var period = Regex.Match(all, @"(?i)(?:Statement For:|Statement Period:|STATEMENT\s*DATE:)\s*(\d{2}/\d{2}/\d{2,4})\s*-\s*(\d{2}/\d{2}/\d{2,4})");
        DateOnly end;
        if (period.Success) end = DateOnly.ParseExact(period.Groups[2].Value,
            new[] { "MM/dd/yyyy", "MM/dd/yy" }, CultureInfo.InvariantCulture, DateTimeStyles.None);
        else {
            period = Regex.Match(all, @"Statement Closing Date\s+(\d{2}/\d{2}/\d{2,4})");
            if (!period.Success) throw new InvalidOperationException("Could not determine the statement year. Please use an original bank PDF.");
            end = DateOnly.ParseExact(period.Groups[1].Value, new[] { "MM/dd/yy", "MM/dd/yyyy" }, CultureInfo.InvariantCulture, DateTimeStyles.None);
        }
        var result = new Statement { FileName = Path.GetFileName(fileName), Bank = bank,
            Owner = owner, Pages = pages.Count, Period = end.ToString("MMMM yyyy"), Hash = hash };
        if (owner == "Unassigned") result.Warnings.Add("Primary owner could not be read. Choose a buyer for these transactions.");
        // Only the digits after the masked X's are kept, and they become part of each share
        // account name.
        var memberNumber = Regex.Match(firstText, @"(?i)(?:Member Number(?:-Loan ID)?|ACCOUNT\s*NUMBER):\s*X+(\d+)").Groups[1].Value;
        var lastFour = Regex.Match(all, bank == "USAA" ? @"Account Number\s+\d{4}\s+XXXX\s+XXXX\s+(\d{4})"
            : @"Credit Card Number:\s*XXXX-XXXX-XXXX-(\d{4})").Groups[1].Value;
        // Card statements use one fixed account. Non-card accounts stay empty until a section
        // header names one, and dated rows before that are skipped.
        var account = card ? bank + " Visa · " + lastFour : "";
        // Both flags persist across pages, since a loan or summary table can continue onto the
        // next page.
        var loan = false;
        var summaryTable = false;
        // Track each account's closing balance, and each transaction amount, so
        // every imported statement can prove its own receipts and spending.
        var statementBalance = new Dictionary<string, (decimal Start, decimal? End)>();
        // moved holds the signed sum of non-card row amounts per account. runningBalance and
        // runningBalanceDate hold the last printed balance and its row date. unverifiedRowIds
        // collects rows whose direction could not be proven.
        var moved = new Dictionary<string, decimal>();
        var runningBalance = new Dictionary<string, decimal>();
        var runningBalanceDate = new Dictionary<string, DateOnly>();
        var unverifiedRowIds = new HashSet<string>();
        var ordinals = new Dictionary<string, int>();

        for (var pageIndex = 0; pageIndex < pages.Count; pageIndex++)
        {
            // The last drafted row on this page, which later reference lines extend. It resets on
            // each page and on each account header.
            Transaction? carry = null;
            foreach (var raw in pages[pageIndex])
            {
                if (!card)
                {
                    // Matches an account title followed by "ID" and two digits, then either
                    // "Beginning Balance", "Continued from" or the end of the line. The title
                    // decides whether the account is a loan.
                    var header = Regex.Match(raw, @"^(.+?)\s+(?:-\s*)?ID\s*(\d{2})(?:\s+(?:will mature on \S+\s+)?(Beginning Balance|Continued from)|\s*$)");
                    if (header.Success)
                    {
                        loan = Regex.IsMatch(header.Groups[1].Value, "LOAN|VOLKSWAGEN|VISA|CREDIT", RegexOptions.IgnoreCase);
                        account = $"MACU · {memberNumber} · {(loan ? "loan" : "share")} {header.Groups[2].Value}";
                        if (raw.Contains("Beginning Balance") && !loan)
                        {
                            // The offset 17 is the length of "Beginning Balance", so only the text
                            // after the label is searched for the amount.
                            var beginning = Money.Match(raw[(raw.IndexOf("Beginning Balance") + 17)..]);
                            if (beginning.Success)
                            {
                                statementBalance[account] = (SignedBalance(beginning.Value), null);
                                runningBalance[account] = SignedBalance(beginning.Value);
                            }
                        }
                        carry = null;
                    }
                    // An ending balance is recorded only for an account that already has a
                    // starting balance.
                    if (Regex.IsMatch(raw, "^Ending\\s*Balance") && statementBalance.TryGetValue(account, out var os))
                    {
                        var ending = Money.Match(raw);
                        if (ending.Success) statementBalance[account] = (os.Start, SignedBalance(ending.Value));
                    }
                    // Some loan lines are recognised without a full header match, and their rows
                    // are then skipped.
                    if (Regex.IsMatch(raw, @"^(2018 VOLKSWAGEN|.*LOAN.* ID\s*\d{2})", RegexOptions.IgnoreCase))
                        loan = true;
                }
                if (!card)
                {
                    // Summary tables repeat amounts without descriptions. Everything from their
                    // heading until a "Transaction Description" heading is skipped.
                    if (Regex.IsMatch(raw, @"^(Deposits and Other Credits|Withdrawals and Other Charges|Date\s+Amount)", RegexOptions.IgnoreCase))
                        summaryTable = true;
                    if (Regex.IsMatch(raw, @"^Date\s+Transaction Description", RegexOptions.IgnoreCase)) summaryTable = false;
                    if (summaryTable) continue;
                }
                // A date followed by a long digit run continues the previous row. Its text, with
                // the prefix removed, is appended to that row's description.
                if (!card && Regex.IsMatch(raw, @"^\d{2}/\d{2}\s*\d{15,}"))
                {
                    if (carry is not null) carry.Original += " " + Regex.Replace(raw, @"^\d{2}/\d{2}\s*\d{15,}\s*", "");
                    continue;
                }
                var match = DateStart.Match(raw);
                if (!match.Success)
                {
                    // Only undated lines carrying a "Ref:" marker are appended to the previous
                    // row. That reference later becomes part of its key.
                    if (carry is not null && (raw.Contains("Ref:") || Regex.IsMatch(raw, @"^[A-Za-z .]+ [A-Z][a-z]? Ref:")))
                        carry.Original += " " + raw;
                    continue;
                }
                if (loan || account.Length == 0) continue;
                var text = match.Groups[2].Value;
                // A previous-balance row restarts the account's start and running balance and
                // clears the last row date, so the next row is checked against it.
                if (!card && Regex.IsMatch(text, @"^Previous\s*Balance", RegexOptions.IgnoreCase))
                {
                    var balances = Money.Matches(text);
                    if (balances.Count > 0)
                    {
                        var start = SignedBalance(balances[^1].Value);
                        statementBalance[account] = (start, null);
                        runningBalance[account] = start;
                        runningBalanceDate.Remove(account);
                    }
                    continue;
                }
                DateOnly? posted = null;
                // Card rows need a second, posting date after the transaction date. Without one,
                // only fee and interest rows survive, and they take the transaction date as
                // posted.
                if (card)
                {
                    var postedDate = DateStart.Match(text);
                    if (!postedDate.Success)
                    {
                        if (!Regex.IsMatch(text, "Fee|Interest Charge", RegexOptions.IgnoreCase)) continue;
                        posted = InYear(match.Groups[1].Value, end);
                    }
                    else { posted = InYear(postedDate.Groups[1].Value, end); text = postedDate.Groups[2].Value; }
                    if (Regex.IsMatch(text, "^See (Fees|Interest) Below", RegexOptions.IgnoreCase)) continue;
                }
                if (text.StartsWith("Comment")) continue;
                var amounts = Money.Matches(text);
                // Non-card rows need an amount plus a running balance. Dropping the running
                // balance makes the next row on the account unverifiable rather than compared
                // across the gap.
                if (amounts.Count < (card ? 1 : 2))
                {
                    result.Warnings.Add($"Page {pageIndex + 1}: a dated row could not be read. Check the original PDF.");
                    result.HasParseErrors = true;
                    runningBalance.Remove(account);
                    continue;
                }
                // On non-card rows the last amount is the balance after the row, so the amount
                // itself is the one before it.
                var main = amounts[card ? amounts.Count - 1 : amounts.Count - 2];
                var value = Amount(main.Value);
                var description = text[..main.Index].Trim().TrimEnd('.', '-').Trim();
                var sourceRef = "";
                // A leading reference code of fifteen or more capitals or digits is moved out of
                // the description into the source key, which then drives the row's key.
                if (bank == "USAA")
                {
                    var refMatch = Regex.Match(description, @"^([A-Z0-9]{15,})\s+(.+)$");
                    if (refMatch.Success) { sourceRef = refMatch.Groups[1].Value; description = refMatch.Groups[2].Value; }
                }
                // --- Direction ---------------------------------------------
                // On checking and savings statements the printed sign is not
                // reliable on its own, so each row is verified instead. A
                // deposit raises the balance, a withdrawal lowers it, and the
                // statement prints the running balance after every line, so
                // the change from the previous balance on the same account has
                // to equal this amount in exactly one direction. If it equals
                // it in NEITHER direction, the row is flagged for review.
                // Credit cards stay on the printed sign: there a charge raises
                // the balance and a payment lowers it, the reverse mapping.
                var printedOut = StatementDirection.Negative(main.Value);
                var moneyOut = card ? !printedOut : printedOut;
                var basis = "";
                var warned = false;
                if (!card)
                {
                    // The running balance and the row date are read even when the row is not
                    // compared, because they become the reference for the next row.
                    var balanceAfter = SignedBalance(amounts[^1].Value);
                    var rowDate = InYear(match.Groups[1].Value, end);
                    // Only compare with the previous balance when this row is
                    // not dated earlier than the last one on the account;
                    // otherwise the printed sign is kept and the row flagged.
                    var chronological = !runningBalanceDate.TryGetValue(account, out var latest)
                        || rowDate >= latest;
                    // For example, a previous balance of 500.00, a new balance of 450.00 and an
                    // amount of 50.00 fit only a withdrawal, so moneyOut becomes true.
                    if (chronological && runningBalance.TryGetValue(account, out var previous))
                    {
                        var direction = StatementDirection.FromBalances(
                            previous, balanceAfter, value, false);
                        if (direction == null)
                        {
                            warned = true;
                            basis = "Running balance change does not match this amount. Review money in/out against the original statement.";
                        }
                        else
                        {
                            moneyOut = !direction.Value;
                            basis = $"Money {(direction.Value ? "in" : "out")} verified by running balance: {previous:C2} → {balanceAfter:C2}.";
                            // A warning is raised when the printed sign says out but the balances
                            // prove money in.
                            if (printedOut && direction.Value)
                            {
                                warned = true;
                                basis += " The printed amount sign conflicts; review the original statement.";
                            }
                        }
                    }
                    else
                    {
                        // Without a reliable preceding balance, keep the
                        // printed sign and flag the row for review.
                        warned = true;
                        basis = "No reliable preceding balance in chronological order. Review money in/out against the original statement.";
                    }
                    if (warned)
                    {
                        result.Warnings.Add($"Page {pageIndex + 1}, {account}: {basis}");
                        result.HasParseErrors = true;
                    }
                    // The balance is stored even for flagged rows, so each row is compared only
                    // with the balance printed just before it.
                    runningBalance[account] = balanceAfter;
                    runningBalanceDate[account] = rowDate;
                }
                // moved later must equal the ending minus the starting balance for each account.
                if (!card) moved[account] = moved.GetValueOrDefault(account) + (moneyOut ? -value : value);
                var kind = moneyOut ? TransactionKind.Expense : TransactionKind.Income;
                // The transfer and card-payment patterns override the direction-based kind, and
                // the card-payment pattern runs last of the two. The refund rule then applies only
                // to money coming in.
                if (Regex.IsMatch(description, @"Transfer (From|To)|Usaa Fsb Trnsfer", RegexOptions.IgnoreCase)) kind = TransactionKind.Transfer;
                if (Regex.IsMatch(description, @"CREDIT CARD PAYMENT|VISA PAYMENT|PAYMENT THANK YOU", RegexOptions.IgnoreCase)) kind = TransactionKind.CardPayment;
                if (!moneyOut && ((card && kind != TransactionKind.CardPayment) ||
                    Regex.IsMatch(description, "Refund|Reversed|Card Credit", RegexOptions.IgnoreCase))) kind = TransactionKind.Refund;
                // Zero-amount rows are dropped only after the running balance and moved have been
                // updated.
                if (value == 0) continue;
                var transaction = new Transaction {
                    MoneyIn = !moneyOut, Date = InYear(match.Groups[1].Value, end), Posted = posted, Amount = value, Original = description,
                    Buyer = owner, Kind = kind, Account = account, StatementId = result.Id, Page = pageIndex + 1, SourceKey = sourceRef
                };
                carry = transaction;
                transaction.Notes = basis;
                if (warned) unverifiedRowIds.Add(transaction.Id);
                // Records the printed balance after this row, taken from the running balance just
                // stored.
                if (!card) transaction.BalanceAfter = runningBalance.GetValueOrDefault(account);
                result.Draft.Add(transaction);
            }
        }
        // Only accounts with both a start and an end balance get a closing balance.
        foreach (var accountBalance in statementBalance.Where(e => e.Value.End.HasValue))
            result.Balances.Add(new AccountBalance {
                AccountKey = "statement:" + accountBalance.Key, AccountName = accountBalance.Key, Date = end,
                Current = accountBalance.Value.End, Source = "Statement closing balance", StatementId = result.Id
            });
        if (card)
        {
            // A minus sign anywhere in the captured value makes the card balance negative.
            var closing = Regex.Match(all, @"(?im)^New Balance\s*[:=]?\s*(\$?-?[\d,]+\.\d{2}-?)");
            if (closing.Success)
                result.Balances.Add(new AccountBalance { AccountKey = "statement:" + account, AccountName = account,
                    Date = end, Current = closing.Groups[1].Value.Contains('-') ? -Amount(closing.Groups[1].Value) : Amount(closing.Groups[1].Value),
                    Debt = true, Source = "Statement closing balance", StatementId = result.Id });
        }
        // Keys are built once all pages are done, so continuation text added to a row is final. A
        // reference from a source code or "Ref:" marker replaces the description in the key.
        foreach (var transaction in result.Draft)
        {
            var reference = transaction.SourceKey.Length > 0 ? transaction.SourceKey : Regex.Match(transaction.Original, @"Ref:\s*(\w+)").Groups[1].Value;
            var stem = $"{transaction.Account}|{transaction.Date:yyyy-MM-dd}|{transaction.Amount.ToString(CultureInfo.InvariantCulture)}|{transaction.Kind}|{(reference.Length > 0 ? reference : transaction.Original)}";
            var ordinal = ordinals.GetValueOrDefault(stem) + 1;
            ordinals[stem] = ordinal;
            transaction.SourceKey = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(stem + "|" + ordinal)));
            transaction.Duplicate = state.Transactions.Any(t => t.SourceKey == transaction.SourceKey)
                || state.Deleted.Any(d => d.FromStatement && d.SuppressReimport && d.Row.SourceKey == transaction.SourceKey);
            Categorizer.Apply(state, transaction);
            // A row whose direction could not be proven keeps the printed one,
            // but is pulled out of the reviewed queue so a person checks it
            // against the statement instead of counting it as confirmed.
            if (unverifiedRowIds.Contains(transaction.Id))
            {
                transaction.Reviewed = false;
                transaction.Suggestion = "Review money in/out — balance not verified";
            }
        }
        // Only expenses whose description does not mention interest charges or fees are summed, to
        // match the statement's purchases figure.
        if (card)
        {
            var purchases = Regex.Match(all,
                bank == "USAA" ? @"New Purchases\s*\+?\s*\$([\d,]+\.\d{2})"
                : @"(?m)^Purchases\s*\$([\d,]+\.\d{2})");
            if (purchases.Success)
            {
                var charges = result.Draft.Where(t => t.Kind is TransactionKind.Expense
                    && !Regex.IsMatch(t.Original, "Interest Charge|Fee", RegexOptions.IgnoreCase)).Sum(t => t.Amount);
                Check(result, "Card purchases", Amount(purchases.Groups[1].Value), charges);
            }
            else { result.Warnings.Add("No purchase summary found; compare the rows with the original PDF."); result.HasParseErrors = true; }
        }
        else
        {
            // Each account's ending balance minus its starting balance must equal the net of its
            // extracted rows.
            foreach (var accountBalance in statementBalance.Where(e => e.Value.End.HasValue))
                Check(result, accountBalance.Key, accountBalance.Value.End!.Value - accountBalance.Value.Start, moved.GetValueOrDefault(accountBalance.Key));
            if (statementBalance.Count == 0)
            {
                result.Warnings.Add("Account balance summaries were not found. Check the original PDF.");
                result.HasParseErrors = true;
            }
            // This note is added to every non-card statement and does not set HasParseErrors.
            result.Warnings.Add("Loan repayment tables are excluded. Transfers and card payments stay visible without affecting spending.");
        }
        if (result.Draft.Count == 0) throw new InvalidOperationException("No transactions could be extracted. Please check the PDF format.");
        return result;
    }
    /// <summary>
    /// Allows a one-cent difference. Expected 100.00 reconciles with 99.99 but not with 99.98, and
    /// the check then adds a warning with both figures.
    /// </summary>
    private static void Check(Statement s, string label, decimal expected, decimal actual)
    {
        if (Math.Abs(expected - actual) <= .01m) s.Checks.Add(label + ": reconciled");
        else
        {
            s.HasParseErrors = true;
            s.Warnings.Add($"{label}: statement movement {expected:C2}, extracted {actual:C2}. Review before importing.");
        }
    }
    /// <summary>
    /// SignedBalance keeps the sign that StatementDirection reads, while Amount returns only the
    /// magnitude.
    /// </summary>
    internal static decimal SignedBalance(string value) => StatementDirection.Balance(value);
    private static decimal Amount(string value) => StatementDirection.Amount(value);
    /// <summary>
    /// Gives the month and day the statement end year, then moves the date back a year when it
    /// falls more than five days after the end. For example, with an end of 2024-01-03, "12/28"
    /// becomes 2023-12-28 and "01/07" stays in 2024.
    /// </summary>
    private static DateOnly InYear(string mmdd, DateOnly end)
    {
        var date = DateOnly.ParseExact($"{mmdd}/{end.Year}", "MM/dd/yyyy", CultureInfo.InvariantCulture);
        return date > end.AddDays(5) ? date.AddYears(-1) : date;
    }
}
