using System.Globalization;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace HouseholdBudget.Tests;

/// <summary>
/// Small statement PDFs with fictional data, written at test time: every line is drawn at a fixed
/// position 14 points below the last, so StatementParser.Lines reads back the same lines. The
/// builder writes a random document ID, so two calls give the same text in different bytes.
/// </summary>
public static class StatementPdfs
{
    public static byte[] Write(IEnumerable<IEnumerable<string>> pages)
    {
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        foreach (var lines in pages)
        {
            var page = builder.AddPage(PageSize.Letter);
            var y = 740.0;
            foreach (var line in lines) { page.AddText(line, 10, new PdfPoint(40, y), font); y -= 14; }
        }
        return builder.Build();
    }

    /// <summary>The AMEX statement of AmexStatementTests; a charge of 49 instead of 50 leaves it unreconciled.</summary>
    public static byte[] Amex(bool reconciled = true) => Write(
    [
        ["American Express americanexpress.com", "ALEX SAMPLE Customer Care: 1-800-000-0000", "Closing Date 01/02/26",
         "Account Ending 1-23456", "Previous Balance $100.00", "Payments/Credits -$70.00", "New Charges +$150.00",
         "Fees +$5.00", "Interest Charged +$2.00", "New Balance $187.00", "Credit Limit $1,000.00", "Available Credit $813.00"],
        ["Payments and Credits", "Summary", "Payments -$60.00", "Credits -$10.00", "Detail *Indicates posting date",
         "Payments Amount", "01/02/26* MOBILE PAYMENT - THANK YOU -$60.00",
         "Credits Amount", "01/01/26 Shop return -$10.00",
         "New Charges", "Summary", "Total New Charges $150.00", "Detail", "Card Ending 1-23456",
         "12/31/25 MOUNTAIN AMERICA MERCHANT $100.00"],
        ["Detail Continued", reconciled ? "01/01/26 Foreign merchant 400.00 $50.00" : "01/01/26 Foreign merchant $49.00", "Foreign Currency",
         "Fees", "Amount", "01/02/26 ANNUAL FEE $5.00", "Total Fees for this Period $5.00",
         "Interest Charged", "01/02/26 INTEREST CHARGE $2.00", "Total Interest Charged for this Period $2.00",
         "About Trailing Interest", "01/02/26 illustrative disclosure $900.00"]
    ]);

    /// <summary>
    /// The MACU checking and savings statement of StatementDirectionTests with its owner on a line of
    /// its own, plus `purchases` card purchases at four stores (1 to 4 dollars each) after 09/03.
    /// </summary>
    public static byte[] Macu(int purchases = 0)
    {
        string[] stores = ["Corner Market", "Fuel Stop", "Book Nook", "Cafe Lumen"];
        List<string> rows = [];
        var balance = 100m;
        for (var i = 1; i <= purchases; i++)
        {
            var amount = 1 + i % 4;
            balance -= amount;
            rows.Add($"09/{3 + i / 2:00} Card Purchase {stores[i % 4]} Terminal ID: {1000 + i} {amount}.00 {Money(balance)}");
        }
        return Write(
        [
            ["Mountain America Credit Union", "Alex Sample", "Statement For: 09/01/2026 - 09/30/2026", "Member Number: XXX123",
             "CHECKING ID 01 Beginning Balance 100.00", "09/01 Shop 25.00 75.00", "09/02 Deposit 50.00 125.00"],
            ["CHECKING ID 01 Continued from previous page", "09/03 Shop -25.00 100.00", .. rows, $"Ending Balance {Money(balance)}",
             "SAVINGS ID 02 Beginning Balance 20.00", "09/04 Deposit 5.00 25.00", "Ending Balance 25.00"]
        ]);
    }

    /// <summary>A USAA card: three purchases (95.50), a payment and a refund; a wrong New Purchases leaves it unreconciled.</summary>
    public static byte[] Usaa(bool reconciled = true) => Write(
    [
        ["USAA Savings Bank usaa.com", "Alex Sample", "Account Number 4000 XXXX XXXX 1234", "Statement Closing Date 09/20/26",
         "Previous Balance $100.00", "Payments and Credits -$105.00", reconciled ? "New Purchases $95.50" : "New Purchases $99.50",
         "New Balance $90.50", "Transactions",
         "08/25 08/26 CORNER MARKET $40.00", "08/28 08/29 PAYMENT THANK YOU -$100.00", "09/02 09/03 BOOK NOOK $30.50",
         "09/05 09/06 BOOK NOOK RETURN -$5.00", "09/10 09/11 FUEL STOP $25.00"]
    ]);

    /// <summary>A PDF with readable text that is no statement.</summary>
    public static byte[] Letter() => Write([["Dear neighbour,", "The garden club meets on Thursday."]]);

    static string Money(decimal value) => value.ToString("0.00", CultureInfo.InvariantCulture);
}
