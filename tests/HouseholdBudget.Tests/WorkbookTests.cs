using System.IO.Compression;
using HouseholdBudget.Domain;
using HouseholdBudget.Services;

namespace HouseholdBudget.Tests;

/// <summary>A new budget starts from the reference workbook under the data root.</summary>
public class WorkbookTests
{
    const string Main = "xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"";

    /// <summary>
    /// A small workbook with the parts WorkbookReference reads: a sheet that is no month, then two
    /// month sheets (income in L1; names in K, amounts in M, group flags in Q from row 3). Cells
    /// starting with '#' index the shared strings, one of which is rich text in two runs.
    /// </summary>
    static void Write(string path)
    {
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        void Part(string name, string xml) { using var writer = new StreamWriter(zip.CreateEntry(name).Open()); writer.Write(xml); }
        static string Cell(string at, string value) => value.StartsWith('#') ? $"<c r=\"{at}\" t=\"s\"><v>{value[1..]}</v></c>"
            : char.IsDigit(value[0]) ? $"<c r=\"{at}\"><v>{value}</v></c>" : $"<c r=\"{at}\" t=\"inlineStr\"><is><t>{value}</t></is></c>";
        static string Sheet(string income, params (string Name, string Amount, string Group)[] rows) =>
            $"<worksheet {Main}><sheetData><row>{Cell("L1", income)}{string.Concat(rows.Select((r, i) => Cell($"K{3 + i}", r.Name) + Cell($"M{3 + i}", r.Amount) + Cell($"Q{3 + i}", r.Group)))}</row></sheetData></worksheet>";
        Part("xl/workbook.xml", $"<workbook {Main} xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><sheets>" +
            "<sheet name=\"Summary\" r:id=\"rId1\"/><sheet name=\"Nov '26\" r:id=\"rId2\"/><sheet name=\"December '26\" r:id=\"rId3\"/></sheets></workbook>");
        Part("xl/_rels/workbook.xml.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" +
            "<Relationship Id=\"rId1\" Target=\"worksheets/sheet1.xml\"/><Relationship Id=\"rId2\" Target=\"worksheets/sheet2.xml\"/><Relationship Id=\"rId3\" Target=\"/xl/worksheets/sheet3.xml\"/></Relationships>");
        Part("xl/sharedStrings.xml", $"<sst {Main}><si><t>Groceries</t></si><si><r><t>Fix</t></r><r><t>ed</t></r></si></sst>");
        Part("xl/worksheets/sheet1.xml", Sheet("1", ("Totals", "9", "Y")));
        Part("xl/worksheets/sheet2.xml", Sheet("5000", ("Tithing", "500", "N"), ("#0", "400", "Y"), ("Rent", "1400", "#1")));
        Part("xl/worksheets/sheet3.xml", Sheet("5200", ("Tithing", "520", "N"), ("#0", "450", "Y"), ("Rent", "1500", "#1"), ("Gifts", "200", "Y")));
    }

    [Fact]
    public async Task ANewBudgetStartsFromTheReferenceWorkbook()
    {
        using var app = new ServerApp();
        Directory.CreateDirectory(Path.Combine(app.Root, "Refrences"));
        Write(Path.Combine(app.Root, "Refrences", "Budgeting Spread Sheet.xlsx"));
        var client = app.CreateClient();
        await ServerApp.Setup(client);
        await client.GetStringAsync("/");
        Assert.True(File.Exists(Path.Combine(app.Root, "App_Data", "budget.db")));

        var state = new BudgetStore(app.Root).Read();
        Assert.Equal(["Tithing:Expense:520", "Groceries:Spending:450", "Rent:Fixed:1500", "Gifts:Spending:200", "Uncategorized:Other:0", "Transfers:Other:0", "Credit card payments:Other:0"],
            state.Categories.Select(c => $"{c.Name}:{c.Group}:{c.DefaultBudget}"));
        Assert.Equal(["2026-11:5000", "2026-12:5200"], state.Plans.Select(p => $"{p.Month}:{p.ExpectedIncome}"));
        var november = state.Plans[0];
        Assert.True(november.Targets["Groceries"] == 400 && november.Targets["Rent"] == 1400 && !november.Targets.ContainsKey("Gifts"));
        // Tithing follows its formula: ten percent of the month's expected income.
        Assert.Equal(500, BudgetMath.Target(november, state.Categories[0]));
        Assert.Equal(200, BudgetMath.Target(BudgetMath.Plan(state, "2027-01"), state.Categories.Single(c => c.Name == "Gifts")));
    }
}
