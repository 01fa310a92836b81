/*
 * Imports an .xlsx workbook into a new BudgetState by reading its XML parts straight from the zip.
 * The shared strings and workbook relationships are loaded first, so each sheet can be located and
 * its cells turned into text. Sheets whose name begins with a month become MonthPlans. Their
 * category rows feed one shared category list, so for each category the last matching sheet in
 * workbook order sets its group and default budget.
 */
using System.Globalization;
using System.IO.Compression;
using System.Xml.Linq;
using HouseholdBudget.Domain;

namespace HouseholdBudget.Services;

/// <summary>
/// Reads month sheets from a budget workbook into monthly plans and categories.
/// </summary>
public static class WorkbookReference
{
    public static BudgetState Read(string path)
    {
        using var zip = ZipFile.OpenRead(path);
        XNamespace n = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        XDocument Xml(string name)
        {
            using var stream = zip.GetEntry(name)!.Open();
            return XDocument.Load(stream);
        }
        // A string item may be split into formatted runs, so all its text elements are joined;
        // workbooks without this part get an empty table.
        var shared = zip.GetEntry("xl/sharedStrings.xml") is null ? [] : Xml("xl/sharedStrings.xml").Descendants(n + "si")
            .Select(s => string.Concat(s.Descendants(n + "t").Select(t => t.Value))).ToArray();
        var rels = Xml("xl/_rels/workbook.xml.rels").Root!.Elements()
            .ToDictionary(e => e.Attribute("Id")!.Value, e => e.Attribute("Target")!.Value);
        var state = new BudgetState();
        foreach (var sheet in Xml("xl/workbook.xml").Descendants(n + "sheet"))
        {
            var rel = sheet.Attributes().First(a => a.Name.LocalName == "id").Value;
            var target = rels[rel];
            // Relationship targets are either package-absolute with a leading slash or relative to
            // the xl folder.
            var xml = Xml(target.StartsWith('/') ? target.TrimStart('/') : "xl/" + target);
            var cells = xml.Descendants(n + "c").ToDictionary(c => (string)c.Attribute("r")!);
            string Text(string key)
            {
                if (!cells.TryGetValue(key, out var c)) return "";
                var value = c.Element(n + "v")?.Value ?? c.Element(n + "is")?.Value ?? "";
                // Type s marks an index into the shared string table; missing cells give empty
                // text, which Money reads as 0.
                return c.Attribute("t")?.Value == "s" ? shared[int.Parse(value)] : value;
            }
            decimal Money(string key) => decimal.TryParse(Text(key), NumberStyles.Any, CultureInfo.InvariantCulture, out var v) ? v : 0;
            var nameParts = ((string)sheet.Attribute("name")!).Split(' ');
            // The first word must be a short or full month name such as Mar or March, otherwise
            // the sheet is skipped.
            if (!DateTime.TryParseExact(nameParts[0], ["MMM", "MMMM"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)) continue;
            var yearToken = ((string)sheet.Attribute("name")!).Split('\'');
            // Digits after the last apostrophe are a two-digit year, so Mar '25 becomes 2025-03;
            // otherwise the year is 2026.
            var year = int.TryParse(yearToken[^1], out var y) ? 2000 + y : 2026;
            var plan = new MonthPlan { Month = $"{year:D4}-{d.Month:D2}", ExpectedIncome = Money("L1") };
            // Rows 3 to 28 hold the name in K, the target in M and the group in Q, where Y and N
            // become Spending and Expense.
            for (var row = 3; row <= 28; row++)
            {
                var category = Text($"K{row}");
                if (category.Length == 0) continue;
                var group = Text($"Q{row}");
                group = group == "Y" ? "Spending" : group == "N" ? "Expense" : group;
                plan.Targets[category] = Money($"M{row}");
                var c = state.Categories.FirstOrDefault(x => x.Name == category);
                if (c is null) state.Categories.Add(c = new Category { Name = category });
                c.Group = group;
                c.UsesTitheFormula = category == "Tithing";
                c.DefaultBudget = plan.Targets[category];
            }
            state.Plans.Add(plan);
        }
        state.Categories.Add(new Category { Name = "Uncategorized", Group = "Other" });
        state.Categories.Add(new Category { Name = "Transfers", Group = "Other", IgnoreInOutcome = true });
        state.Categories.Add(new Category { Name = "Credit card payments", Group = "Other", IgnoreInOutcome = true });
        return state;
    }
}
