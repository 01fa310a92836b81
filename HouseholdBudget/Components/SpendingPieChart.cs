/*
 * Renders an interactive SVG pie chart of one month's spending by budget, with filters for income
 * basis, member and budget group. Each render reads the Data property once; it passes State, the
 * month, the basis and both filters to SpendingPie.Build and draws slices, a remaining-income
 * slice, an optional coverage ring, totals and a legend from the result. The filter dropdowns
 * write into private fields and clear the current selection. Slice paths, legend buttons and
 * keyboard handlers all write the selected slice name, which the status readout and legend
 * highlight then read on the next render.
 */
using System.Globalization;
using HouseholdBudget.Domain;
using HouseholdBudget.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
namespace HouseholdBudget.Components
{
    public class SpendingPieChart : ComponentBase
    {
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Sequence numbers are fixed literals, one per source position, and stay the same
            // inside loops; Blazor's diffing relies on this, so new elements need new constant
            // numbers rather than computed ones.
            builder.OpenElement(0, "section");
            builder.AddAttribute(1, "class", "panel spending-pie-panel");
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "section-heading");
            builder.OpenElement(4, "div");
            builder.AddMarkupContent(5, "<p class=\"eyebrow\">YOUR INCOME, IN PERSPECTIVE</p>");
            builder.AddMarkupContent(6, "<h2>Spending by budget</h2>");
            builder.OpenElement(7, "p");
            builder.AddAttribute(8, "class", "fine");
            builder.AddContent(9, Month.ToString("MMMM yyyy"));
            builder.AddMarkupContent(10, " · net spending after refunds");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(11, "\n    ");
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "pie-filters");
            builder.OpenElement(14, "label");
            builder.AddContent(15, "Income basis");
            builder.OpenElement(16, "select");
            builder.AddAttribute(17, "value", BindConverter.FormatValue(basis));
            // The binder assigns the chosen value to basis and then runs Clear, so a slice picked
            // under the old filter does not stay selected after the data changes.
            builder.AddAttribute(18, "onchange", EventCallback.Factory.CreateBinder(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter<string>(value =>
            {
                basis = value;
                return Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.InvokeAsynchronousDelegate(Clear);
            }, basis), basis));
            // Marks the preceding onchange as the handler that updates the select's value
            // attribute, which keeps the two-way binding in sync during diffing.
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(19, "option");
            builder.AddAttribute(20, "value", "actual");
            builder.AddMarkupContent(21, "Received · month to date");
            builder.CloseElement();
            builder.OpenElement(22, "option");
            builder.AddAttribute(23, "value", "expected");
            builder.AddMarkupContent(24, "Expected · projection");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(25, "\n        ");
            builder.OpenElement(26, "label");
            builder.AddContent(27, "Member");
            builder.OpenElement(28, "select");
            builder.AddAttribute(29, "value", BindConverter.FormatValue(member));
            builder.AddAttribute(30, "onchange", EventCallback.Factory.CreateBinder(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter<string>(value =>
            {
                member = value;
                return Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.InvokeAsynchronousDelegate(Clear);
            }, member), member));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(31, "option");
            // This option stands for no filter; an empty member is the state that RemainingLabel,
            // Build and the closing note treat as unfiltered.
            builder.AddAttribute(32, "value");
            builder.AddContent(33, "All members");
            builder.CloseElement();
            foreach (string name in PeopleOperations.ReportingNames(State))
            {
                // The name options carry no value attribute, so the browser submits their text,
                // which is the same string OnParametersSet checks against ReportingNames.
                builder.OpenElement(34, "option");
                builder.AddContent(35, name);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(36, "\n        ");
            builder.OpenElement(37, "label");
            builder.AddContent(38, "Budget group");
            builder.OpenElement(39, "select");
            builder.AddAttribute(40, "value", BindConverter.FormatValue(group));
            builder.AddAttribute(41, "onchange", EventCallback.Factory.CreateBinder(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter<string>(value =>
            {
                group = value;
                return Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.InvokeAsynchronousDelegate(Clear);
            }, group), group));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(42, "option");
            builder.AddAttribute(43, "value");
            builder.AddContent(44, "All groups");
            builder.CloseElement();
            foreach (string name in GroupOperations.Names(State))
            {
                builder.OpenElement(45, "option");
                builder.AddContent(46, name);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(47, "\n    ");
            builder.AddMarkupContent(48, "<p class=\"fine\">Filters select spending. Income is the shared total for all members. Expected income uses your saved monthly plan; spending always uses recorded transactions.</p>");
            // Data rebuilds the chart data on every access, so reading it once keeps every value
            // in this render consistent and avoids repeated builds.
            var data = Data;
            // Copying to a list lets the remaining-income slice be appended without touching the
            // built data.
            var slices = data.Slices.ToList();
            // The remaining slice is added only for a positive Remaining; its label reads "Income
            // outside this selection" once any member or group filter is set.
            if (data.Remaining > 0)
            {
                slices.Add(new SpendingSlice(RemainingLabel, "#E1E6DF", data.Remaining));
            }
            // Running holds the cumulative fraction of the circle already drawn, so each wedge
            // starts where the previous one ended.
            decimal running = 0;
            builder.OpenElement(49, "div");
            builder.AddAttribute(50, "class", "pie-layout");
            builder.OpenElement(51, "div");
            builder.OpenElement(52, "svg");
            builder.AddAttribute(53, "class", "spending-pie");
            builder.AddAttribute(54, "viewBox", "0 0 320 320");
            builder.AddAttribute(55, "role", "group");
            builder.AddAttribute(56, "aria-label", "Spending by budget pie chart");
            // With a zero scale a grey placeholder disc and a message are drawn instead of
            // meaningful wedges.
            if (data.Scale == 0)
            {
                builder.AddMarkupContent(57, "<circle cx=\"160\" cy=\"160\" r=\"126\" fill=\"#E1E6DF\"></circle>");
                builder.AddMarkupContent(58, "<g><text x=\"160\" y=\"160\" text-anchor=\"middle\">No spending or income</text></g>");
            }
            foreach (var slice in slices)
            {
                decimal start = running;
                // Example: with a scale of 1000 and slices of 250 and 500, the first wedge covers
                // 0 to 0.25 and the second 0.25 to 0.75.
                decimal share = slice.Amount / data.Scale;
                running += share;
                builder.OpenElement(59, "path");
                builder.AddAttribute(60, "d", Wedge(start, share));
                builder.AddAttribute(61, "fill", slice.Color);
                builder.AddAttribute(62, "stroke", "white");
                builder.AddAttribute(63, "stroke-width", "2");
                builder.AddAttribute(64, "tabindex", "0");
                builder.AddAttribute(65, "role", "button");
                builder.AddAttribute(66, "aria-label", Describe(slice, data.Scale));
                // Click, focus and mouse-enter all select the same slice, so the readout works for
                // touch, keyboard and pointer users alike.
                builder.AddAttribute(67, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => selected = slice.Name));
                builder.AddAttribute(68, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, () => selected = slice.Name));
                builder.AddAttribute(69, "onmouseenter", EventCallback.Factory.Create<MouseEventArgs>(this, () => selected = slice.Name));
                builder.AddAttribute(70, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, e => SelectKey(e, slice.Name)));
                builder.OpenElement(71, "title");
                builder.AddContent(72, Describe(slice, data.Scale));
                builder.CloseElement();
                builder.CloseElement();
            }
            // The ring is drawn only when OverIncome is true; a full grey track at radius 146 sits
            // under a green arc sized by Coverage.
            if (data.OverIncome)
            {
                builder.AddMarkupContent(73, "<circle cx=\"160\" cy=\"160\" r=\"146\" fill=\"none\" stroke=\"#E1E6DF\" stroke-width=\"8\"></circle>\n                    ");
                builder.OpenElement(74, "circle");
                builder.AddAttribute(75, "cx", "160");
                builder.AddAttribute(76, "cy", "160");
                builder.AddAttribute(77, "r", "146");
                builder.AddAttribute(78, "fill", "none");
                builder.AddAttribute(79, "stroke", "#426B5B");
                builder.AddAttribute(80, "stroke-width", "8");
                // Setting pathLength to 100 makes the dash array read in percent of the
                // circumference; a Coverage of 0.75 becomes "75 100", drawing three quarters of
                // the ring.
                builder.AddAttribute(81, "pathLength", "100");
                builder.AddAttribute(82, "stroke-dasharray", F((double)data.Coverage * 100) + " 100");
                // Rotating by -90 degrees moves the stroke's start from 3 o'clock to 12 o'clock,
                // as the caption below tells the reader.
                builder.AddAttribute(83, "transform", "rotate(-90 160 160)");
                builder.OpenElement(84, "title");
                builder.AddContent(85, "Income covers ");
                builder.AddContent(86, data.Coverage.ToString("P1"));
                builder.AddContent(87, " of selected spending");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            if (data.OverIncome)
            {
                builder.OpenElement(88, "p");
                builder.AddAttribute(89, "class", "pie-coverage");
                builder.AddContent(90, "Income covers ");
                builder.OpenElement(91, "strong");
                builder.AddContent(92, data.Coverage.ToString("P1"));
                builder.CloseElement();
                builder.AddMarkupContent(93, " of spending. The outer ring starts at 12 o’clock.");
                builder.CloseElement();
            }
            // The wording follows basis, so "expected" reports missing expected income and any
            // other value reports missing approved income.
            if (data.Income == 0)
            {
                builder.OpenElement(94, "p");
                builder.AddAttribute(95, "class", "fine");
                builder.AddContent(96, "No ");
                builder.AddContent(97, basis == "expected" ? "expected" : "approved");
                builder.AddContent(98, " income for this month. ");
                if (data.Spending > 0)
                {
                    builder.AddMarkupContent(99, "<span>Slices show shares of spending; income coverage is 0%.</span>");
                }
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(100, "\n        ");
            builder.OpenElement(101, "div");
            builder.OpenElement(102, "div");
            builder.AddAttribute(103, "class", "pie-totals");
            builder.OpenElement(104, "div");
            builder.AddMarkupContent(105, "<small>Selected spending</small>");
            builder.OpenElement(106, "strong");
            builder.AddContent(107, data.Spending.ToString("C2"));
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(108, "div");
            builder.OpenElement(109, "small");
            builder.AddContent(110, basis == "expected" ? "Expected income" : "Approved income");
            builder.CloseElement();
            builder.OpenElement(111, "strong");
            builder.AddContent(112, data.Income.ToString("C2"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(113, "\n            ");
            builder.OpenElement(114, "p");
            builder.AddAttribute(115, "class", "fine");
            builder.AddContent(116, "Percentages are of ");
            builder.AddContent(117, data.OverIncome ? "selected spending" : "income");
            builder.AddContent(118, ". Tap, hover, or focus a slice for details.");
            builder.CloseElement();
            builder.AddMarkupContent(119, "\n            ");
            builder.OpenElement(120, "div");
            builder.AddAttribute(121, "class", "pie-readout");
            builder.AddAttribute(122, "role", "status");
            // The readout shows the first slice whose name matches selected; an empty selection,
            // or a name no longer present after the data changes, falls back to the prompt.
            builder.AddContent(123,
                    slices.FirstOrDefault(s => s.Name == selected) is { } s
                        ? Describe(s, data.Scale)
                        : "Choose a slice or budget below.");
            builder.CloseElement();
            builder.AddMarkupContent(124, "\n            ");
            builder.OpenElement(125, "div");
            builder.AddAttribute(126, "class", "pie-legend");
            foreach (var slice in slices)
            {
                builder.OpenElement(127, "button");
                // The legend highlights the same selection that the pie readout uses, so both
                // views stay in step.
                builder.AddAttribute(128, "class", selected == slice.Name ? "selected" : "");
                builder.AddAttribute(129, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => selected = slice.Name));
                builder.OpenElement(130, "span");
                builder.AddAttribute(131, "class", "pie-swatch");
                builder.AddAttribute(132, "style", "background:" + slice.Color);
                builder.CloseElement();
                builder.OpenElement(133, "span");
                builder.AddContent(134, slice.Name);
                builder.CloseElement();
                builder.OpenElement(135, "strong");
                builder.AddContent(136, slice.Amount.ToString("C2"));
                builder.CloseElement();
                builder.OpenElement(137, "span");
                // The percentage uses the same scale as the wedges, so legend figures match wedge
                // sizes.
                builder.AddContent(138, (slice.Amount / data.Scale).ToString("P1"));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            if (data.Spending == 0)
            {
                builder.AddMarkupContent(139, "<p class=\"fine\">No spending matches these filters.</p>");
            }
            // The note explaining the remaining slice's wording appears only when a member or
            // group filter is active, matching RemainingLabel.
            if (member.Length > 0 || group.Length > 0)
            {
                builder.AddMarkupContent(140, "<p class=\"fine\">“Income outside this selection” includes unspent income and income available for other members or groups.</p>");
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(141, "\n    ");
            builder.AddMarkupContent(142, "<p class=\"fine\">Includes special-budget spending in the selected month, even when its target is outside the monthly overview. Ignored budgets, transfers, card payments, and savings contributions are excluded.</p>");
            builder.CloseElement();
        }

        [Parameter]
        public BudgetState State { get; set; } = new();
        [Parameter]
        public DateTime Month { get; set; }
        /// <summary>
        /// basis holds the option values "actual" or "expected"; an empty member or group means no
        /// filter, and an empty selected means no slice is chosen.
        /// </summary>
        string basis = "actual", member = "", group = "", selected = "";
        string RemainingLabel => member.Length == 0 && group.Length == 0
            ? "Remaining income"
            : "Income outside this selection";
        /// <summary>
        /// Computed on every access, so each render reflects the current State, Month and filter
        /// fields without caching.
        /// </summary>
        SpendingPieData Data => SpendingPie.Build(
            State,
            Month.ToString("yyyy-MM"),
            basis == "expected",
            member,
            group);
        void Clear() => selected = "";
        /// <summary>
        /// After new parameters arrive, any member or group filter no longer found in the new State
        /// is reset to empty, so a stale name is not passed to Build.
        /// </summary>
        protected override void OnParametersSet()
        {
            if (member.Length > 0 && !PeopleOperations.ReportingNames(State).Contains(member))
            {
                member = "";
            }
            if (group.Length > 0 && !GroupOperations.Names(State).Contains(group))
            {
                group = "";
            }
        }
        void SelectKey(KeyboardEventArgs e, string name)
        {
            // Enter and Space select the slice, the keys expected from an element with role
            // "button".
            if (e.Key is "Enter" or " ")
            {
                selected = name;
            }
        }
        static string Describe(SpendingSlice s, decimal scale)
            => $"{s.Name}: {s.Amount:C2} · {(scale > 0 ? s.Amount / scale : 0):P1}";
        static string F(double n)
            => n.ToString("0.####", CultureInfo.InvariantCulture);
        static string Wedge(decimal start, decimal share)
        {
            // A single arc whose start and end points are the same draws nothing in SVG, so a full
            // share is drawn as two half-circle arcs from top to bottom and back.
            if (share >= 1) return "M160 34 A126 126 0 1 1 160 286 A126 126 0 1 1 160 34 Z";
            // Subtracting a quarter turn puts fraction 0 at 12 o'clock; since SVG y grows
            // downward, increasing angles then run clockwise.
            double a = (double)start * Math.PI * 2 - Math.PI / 2;
            double b = a + (double)share * Math.PI * 2;
            // Example: start 0.25 and share 0.5 give a = 0 and b = π, an arc from (286, 160) to
            // (34, 160); the large-arc flag is set only for shares over one half, and the sweep
            // flag 1 keeps the arc clockwise.
            return $"M160 160 L{F(160 + 126 * Math.Cos(a))} {F(160 + 126 * Math.Sin(a))} A126 126 0 {
                (share > .5m ? 1 : 0)} 1 {F(160 + 126 * Math.Cos(b))} {
                F(160 + 126 * Math.Sin(b))} Z";
        }
    }
}
