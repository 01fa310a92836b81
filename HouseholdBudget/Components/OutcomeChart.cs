/*
 * Renders an SVG line chart that compares budget with net spending, either as monthly totals over
 * a chosen span or as daily progress within Month, for one budget group or all of them. The points
 * come from OutcomeSeries.Build through the Series property, which runs again on every read, so
 * each render reflects the current State, Month, group, mode and span. Max fixes the vertical
 * scale, and X and Y place indexes and amounts inside the 900 by 280 viewBox. The same points also
 * feed the hover readout, the point tooltips and a table of exact figures.
 */
using HouseholdBudget.Domain;
using HouseholdBudget.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace HouseholdBudget.Components;
public class OutcomeChart : ComponentBase
{
    [Parameter] public BudgetState State { get; set; } = new();
    [Parameter] public DateTime Month { get; set; }
    /// <summary>
    /// State kept between renders: daily chooses day-by-day progress over monthly totals, months is
    /// the monthly span and starts at 6 to match one select option, hovered is the point shown in
    /// the readout, and group holds the selected tab's text, where "All groups" is the tab listed
    /// before the real group names.
    /// </summary>
    bool daily; int months = 6; OutcomePoint? hovered; string group = "All groups";
    List<OutcomePoint> Series => OutcomeSeries.Build(State, DateOnly.FromDateTime(Month), group, daily, months);
    /// <summary>
    /// Top of the vertical scale: the largest Budget or Spent value, rounded up to a whole hundred
    /// and never below 100. For a peak of 1234.50, 12.345 is ceiled to 13 and the scale becomes
    /// 1300; a series that peaks at 40 still gets 100.
    /// </summary>
    decimal Max => Math.Max(100, decimal.Ceiling(Series.Max(p => Math.Max(p.Spent, p.Budget)) / 100) * 100);
    /// <summary>
    /// Spreads indexes evenly from x 90 to x 860. With six points the step is 770 / 5 = 154, so
    /// index 5 lands on 860; Math.Max stops a single-point series from dividing by zero and puts
    /// its point at 90.
    /// </summary>
    double X(int i) => 90 + 770.0 * i / Math.Max(1, Series.Count - 1);
    /// <summary>
    /// Maps an amount onto the band from y 230 (zero) up to y 30 (Max), because SVG y grows
    /// downward; half of Max lands at 130. These are the same bounds the grid lines use.
    /// </summary>
    double Y(decimal v) => 230 - (double)(v / Max) * 200;
    /// <summary>
    /// Builds a polyline points attribute as space-separated x,y pairs from either each point's
    /// Budget or its Spent amount.
    /// </summary>
    string Points(bool budget) => string.Join(" ", Series.Select((p, i) => F(X(i)) + "," + F(Y(budget ? p.Budget : p.Spent))));
    /// <summary>
    /// Invariant culture with at most two decimals gives SVG a dot as the decimal separator
    /// whatever the current culture is.
    /// </summary>
    static string F(double v) => v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "panel outcome-chart");
        builder.AddAttribute(2, "id", "outcome-chart");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "section-heading");
        builder.AddMarkupContent(5, "<div><p class=\"eyebrow\">SEE HOW IT ADDS UP</p><h2>Spending limits by group</h2><p class=\"fine\">Minimum goals are tracked separately below.</p></div>\n    ");
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "chart-switch");
        builder.OpenElement(8, "button");
        builder.AddAttribute(9, "class", !daily ? "selected" : "");
        // Each mode switch clears hovered, because the selected point belongs to a series the next
        // render no longer draws.
        builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { daily = false; hovered = null; }));
        builder.AddContent(11, "Monthly totals");
        builder.CloseElement();
        builder.OpenElement(12, "button");
        builder.AddAttribute(13, "class", daily ? "selected" : "");
        builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { daily = true; hovered = null; }));
        builder.AddContent(15, "Daily progress");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(16, "\n    ");

        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "group-tabs");
        builder.AddAttribute(19, "role", "group");
        builder.AddAttribute(20, "aria-label", "Budget groups");
        // Each iteration's g is captured by its own click handler, so every tab sets exactly its
        // own group and clears the readout.
        foreach (var g in new[] { "All groups" }.Concat(GroupOperations.Names(State)))
        {
            builder.OpenElement(21, "button");
            builder.AddAttribute(22, "aria-pressed", group == g);
            builder.AddAttribute(23, "class", group == g ? "selected" : "");
            builder.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { group = g; hovered = null; }));
            builder.AddContent(25, g);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(26, "\n    ");

        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "class", "chart-caption");
        builder.OpenElement(29, "p");
        builder.AddContent(30, !daily ? months + " months through " + Month.ToString("MMMM yyyy") : Month.ToString("MMMM yyyy") + " · cumulative net spending");
        builder.CloseElement();
        // The span selector appears only for monthly totals; the daily caption names Month alone.
        if (!daily)
        {
            builder.AddMarkupContent(31, "<label class=\"sr-only\" for=\"chart-months\">Chart period</label>");
            builder.OpenElement(32, "select");
            builder.AddAttribute(33, "id", "chart-months");
            builder.AddAttribute(34, "value", BindConverter.FormatValue(months));
            // CreateBinder parses the chosen option into an int before it reaches months, and
            // SetUpdatesAttributeName keeps the select's value attribute in step with that field;
            // a new span also clears hovered.
            builder.AddAttribute(35, "onchange", EventCallback.Factory.CreateBinder(this, value => { months = value; hovered = null; }, months));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(36, "option"); builder.AddAttribute(37, "value", "3"); builder.AddContent(38, "3 months"); builder.CloseElement();
            builder.OpenElement(39, "option"); builder.AddAttribute(40, "value", "6"); builder.AddContent(41, "6 months"); builder.CloseElement();
            builder.OpenElement(42, "option"); builder.AddAttribute(43, "value", "12"); builder.AddContent(44, "12 months"); builder.CloseElement();
            builder.OpenElement(45, "option"); builder.AddAttribute(46, "value", "24"); builder.AddContent(47, "24 months"); builder.CloseElement();
            builder.CloseElement();
        }
        builder.AddMarkupContent(48, "<div class=\"chart-legend\"><span><i class=\"budget-dot\"></i>Budget</span><span><i class=\"spent-dot\"></i>Spending</span></div>");
        builder.CloseElement();
        builder.AddMarkupContent(49, "\n    ");

        builder.OpenElement(50, "div");
        builder.AddAttribute(51, "class", "chart-readout");
        builder.AddAttribute(52, "role", "status");
        // The readout is a status region, so its text changes as points are hovered or focused,
        // and it shows a hint while nothing is selected.
        if (hovered is not null)
        {
            builder.OpenElement(53, "span");
            builder.AddContent(54, hovered.Date.ToString(daily ? "MMM d, yyyy" : "MMM yyyy"));
            builder.CloseElement();
            builder.OpenElement(55, "strong");
            builder.AddContent(56, "Budget ");
            builder.AddContent(57, hovered.Budget.ToString("C2"));
            builder.CloseElement();
            builder.OpenElement(58, "strong");
            builder.AddContent(59, "Spent ");
            builder.AddContent(60, hovered.Spent.ToString("C2"));
            builder.CloseElement();
        }
        else builder.AddMarkupContent(61, "<span>Hover or focus a point to see exact amounts.</span>");
        builder.CloseElement();
        builder.AddMarkupContent(62, "\n    ");

        builder.OpenElement(63, "svg");
        builder.AddAttribute(64, "class", "budget-chart");
        builder.AddAttribute(65, "viewBox", "0 0 900 280");
        builder.AddAttribute(66, "role", "img");
        builder.AddAttribute(67, "aria-label", "Budget and spending in dollars over time");
        // Five grid lines sit at y 30, 80, 130, 180 and 230, and each is labelled with its share
        // of Max: with Max 1300 the labels read 1300, 975, 650, 325 and 0 in whole currency units.
        for (var step = 0; step <= 4; step++)
        {
            var y = 30 + step * 50;
            builder.OpenElement(68, "line");
            builder.AddAttribute(69, "x1", "90");
            builder.AddAttribute(70, "y1", y);
            builder.AddAttribute(71, "x2", "860");
            builder.AddAttribute(72, "y2", y);
            builder.AddAttribute(73, "class", "chart-grid");
            builder.CloseElement();
            builder.OpenElement(74, "g");
            builder.OpenElement(75, "text");
            builder.AddAttribute(76, "x", "78");
            builder.AddAttribute(77, "y", y + 4);
            builder.AddAttribute(78, "text-anchor", "end");
            builder.AddContent(79, (Max * (4 - step) / 4m).ToString("C0"));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.OpenElement(80, "polyline");
        builder.AddAttribute(81, "class", "chart-budget");
        builder.AddAttribute(82, "points", Points(true));
        builder.CloseElement();
        builder.OpenElement(83, "polyline");
        builder.AddAttribute(84, "class", "chart-spend");
        builder.AddAttribute(85, "points", Points(false));
        builder.CloseElement();
        for (var index = 0; index < Series.Count; index++)
        {
            // p is declared inside the loop body, so each point's handlers capture their own point
            // and not the last one.
            var p = Series[index];
            var x = X(index);
            builder.OpenElement(86, "circle");
            builder.AddAttribute(87, "cx", F(x));
            builder.AddAttribute(88, "cy", F(Y(p.Spent)));
            builder.AddAttribute(89, "r", "4");
            builder.AddAttribute(90, "class", "spent-point");
            // Only the spending dot is focusable and labelled, which gives keyboard and screen
            // reader users one stop per point; the budget dot below reacts to the mouse alone.
            builder.AddAttribute(91, "tabindex", "0");
            builder.AddAttribute(92, "aria-label", $"{p.Date:MMM d yyyy}, budget {p.Budget:C2}, spending {p.Spent:C2}");
            builder.AddAttribute(93, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, () => { hovered = p; }));
            builder.AddAttribute(94, "onmouseenter", EventCallback.Factory.Create<MouseEventArgs>(this, () => { hovered = p; }));
            builder.OpenElement(95, "title");
            builder.AddContent(96, p.Date.ToString("MMM d, yyyy"));
            builder.AddContent(97, ": Budget ");
            builder.AddContent(98, p.Budget.ToString("C2"));
            builder.AddContent(99, ", spent ");
            builder.AddContent(100, p.Spent.ToString("C2"));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(101, "\n            ");
            builder.OpenElement(102, "circle");
            builder.AddAttribute(103, "cx", F(x));
            builder.AddAttribute(104, "cy", F(Y(p.Budget)));
            builder.AddAttribute(105, "r", "3");
            builder.AddAttribute(106, "class", "budget-point");
            builder.AddAttribute(107, "onmouseenter", EventCallback.Factory.Create<MouseEventArgs>(this, () => { hovered = p; }));
            builder.OpenElement(108, "title");
            builder.AddContent(109, "Budget ");
            builder.AddContent(110, p.Budget.ToString("C2"));
            builder.CloseElement();
            builder.CloseElement();
            // && binds tighter than ||, so this reads as (monthly and its rule) or (daily and its
            // rule). Monthly charts label every month up to a 12-month span and every third month
            // beyond it, which gives 8 labels for 24 months; daily charts label indexes 0, 5, 10
            // and so on, plus the last point.
            if (!daily && (months <= 12 || index % 3 == 0) || daily && (index % 5 == 0 || index == Series.Count - 1))
            {
                builder.OpenElement(111, "g");
                builder.OpenElement(112, "text");
                builder.AddAttribute(113, "x", F(x));
                // Axis labels sit at y 257, below the zero line at 230.
                builder.AddAttribute(114, "y", "257");
                builder.AddAttribute(115, "text-anchor", "middle");
                builder.AddContent(116, p.Date.ToString(daily ? "d" : "MMM yy"));
                builder.CloseElement();
                builder.CloseElement();
            }
        }
        builder.CloseElement();
        builder.AddMarkupContent(117, "\n    ");
        builder.AddMarkupContent(118, "<p class=\"chart-note\">Both lines share the same dollar scale. Linked refunds reduce the original purchase month. Ignored categories and separate special budgets are excluded.</p>\n    ");

        builder.OpenElement(119, "details");
        builder.AddMarkupContent(120, "<summary>View exact figures</summary>");
        builder.OpenElement(121, "table");
        builder.OpenElement(122, "thead");
        builder.OpenElement(123, "tr");
        builder.OpenElement(124, "th");
        builder.AddContent(125, daily ? "Day" : "Month");
        builder.CloseElement();
        builder.AddMarkupContent(126, "<th>Budget</th>");
        builder.AddMarkupContent(127, "<th>Net spending</th>");
        builder.AddMarkupContent(128, "<th>Remaining</th>");
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(129, "tbody");
        foreach (var row in Series)
        {
            builder.OpenElement(130, "tr");
            builder.OpenElement(131, "td");
            builder.AddContent(132, row.Date.ToString(daily ? "MMM d" : "MMM yyyy"));
            builder.CloseElement();
            builder.OpenElement(133, "td");
            builder.AddContent(134, row.Budget.ToString("C2"));
            builder.CloseElement();
            builder.OpenElement(135, "td");
            builder.AddContent(136, row.Spent.ToString("C2"));
            builder.CloseElement();
            builder.OpenElement(137, "td");
            // Remaining is budget minus net spending and goes negative once spending passes the
            // budget: a budget of 500 with 620 spent shows -120.
            builder.AddContent(138, (row.Budget - row.Spent).ToString("C2"));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }
}
