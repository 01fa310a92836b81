/*
 * Renders a picker for adding suggested budget categories from BudgetTemplates. On init the
 * component reads one snapshot of the budget. It disables any suggestion whose name already exists
 * there, ignoring case, and keeps the checked names in a set. Switching templates empties that
 * set. Apply passes the chosen suggestions to Store.Update with the snapshot's revision, then
 * re-reads the snapshot and raises Changed.
 */
using System.Globalization;
using HouseholdBudget.Domain;
using HouseholdBudget.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
namespace HouseholdBudget.Components
{
    public class TemplateSettings : ComponentBase
    {
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "people-settings");
            builder.AddMarkupContent(2, "<p class=\"muted\">Start with suggestions for a household or business. Choose additions below. Existing budgets and their settings stay intact; new targets start at zero for you to set.</p>\n");
            builder.OpenElement(3, "label");
            builder.AddContent(4, "Template");
            builder.OpenElement(5, "select");
            builder.AddAttribute(6, "value", BindConverter.FormatValue(type));
            // The binder writes the chosen option into type and then empties selected, so names
            // checked under the previous template are not added from the new one.
            builder.AddAttribute(7, "onchange", EventCallback.Factory.CreateBinder(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter<string>(value =>
            {
                type = value;
                return Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.InvokeAsynchronousDelegate(() => selected.Clear());
            }, type), type));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(8, "option");
            builder.AddAttribute(9, "value", "personal");
            builder.AddContent(10, "Personal / family");
            builder.CloseElement();
            builder.OpenElement(11, "option");
            builder.AddAttribute(12, "value", "business");
            builder.AddContent(13, "Business");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            // message is empty until Apply sets it, either to a success line or to an exception's
            // text.
            if (message.Length > 0)
            {
                builder.OpenElement(14, "p");
                builder.AddAttribute(15, "role", "status");
                builder.AddAttribute(16, "class", "notice");
                builder.AddContent(17, message);
                builder.CloseElement();
            }
            foreach (var suggestion in BudgetTemplates.Get(type))
            {
                // Uses the same case-insensitive name test as BudgetTemplates.Apply, so a disabled
                // box marks a name that Apply would skip against this snapshot.
                bool exists = snapshot.Categories.Any(c => c.Name.Equals(suggestion.Name, StringComparison.OrdinalIgnoreCase));
                builder.OpenElement(18, "label");
                builder.AddAttribute(19, "class", "check-label");
                builder.OpenElement(20, "input");
                builder.AddAttribute(21, "type", "checkbox");
                builder.AddAttribute(22, "disabled", exists);
                builder.AddAttribute(23, "checked", selected.Contains(suggestion.Name));
                // Any change value that is not a boolean true counts as unchecked and removes the
                // name.
                builder.AddAttribute(24, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => Toggle(suggestion.Name, e.Value is bool v && v)));
                builder.CloseElement();
                builder.OpenElement(25, "span");
                builder.AddContent(26, suggestion.Name);
                builder.AddMarkupContent(27, " · ");
                builder.AddContent(28, suggestion.Group);
                builder.AddMarkupContent(29, " · ");
                builder.AddContent(30, suggestion.Goal ? "Goal" : "Limit");
                builder.AddContent(31, " ");
                // A row reads, for example, "Groceries · Spending · Limit (already exists)".
                builder.AddContent(32, exists ? "(already exists)" : "");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.OpenElement(33, "button");
            builder.AddAttribute(34, "class", "primary");
            // The button stays disabled with nothing checked; with three names checked its label
            // is "Add 3 selected budgets".
            builder.AddAttribute(35, "disabled", selected.Count == 0);
            builder.AddAttribute(36, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Apply));
            builder.AddContent(37, "Add ");
            builder.AddContent(38, selected.Count);
            builder.AddContent(39, " selected budgets");
            builder.CloseElement();
            builder.AddMarkupContent(40, "<p class=\"fine\">Goals can use a fixed amount or percentage of expected income. Business templates are budgeting suggestions, not bookkeeping or tax calculations.</p>");
            builder.CloseElement();
        }

        [Inject]
        BudgetStore Store { get; set; } = default!;
        [Parameter]
        public EventCallback Changed { get; set; }
        BudgetState snapshot = new();
        string type = "personal";
        string message = "";
        HashSet<string> selected = new();
        /// <summary>
        /// The snapshot is read once here; it drives the exists flags and supplies the revision
        /// handed to Update in Apply.
        /// </summary>
        protected override void OnInitialized() => snapshot = Store.Read();
        void Toggle(string name, bool value)
        {
            // Because selected is a set, checking a name twice keeps it once, and removing an
            // absent name does nothing.
            if (value) selected.Add(name);
            else selected.Remove(name);
        }
        async Task Apply()
        {
            try
            {
                // count is set inside the update lambda. Apply skips names already present, so it
                // can be smaller than selected.Count. For example, if three names are checked and
                // one was added elsewhere after the snapshot, the message reads "Added 2 budgets."
                int count = 0;
                Store.Update(s => count = BudgetTemplates.Apply(
                    s,
                    BudgetTemplates.Get(type).Where(c => selected.Contains(c.Name))),
                    snapshot.Revision);
                // Re-reading refreshes the exists flags and the revision used by the next Apply.
                snapshot = Store.Read();
                selected.Clear();
                message = $"Added {count} budgets. Set their amounts on the Budgets page.";
                // Changed is raised only after the store update has succeeded.
                await Changed.InvokeAsync();
            }
            catch (Exception ex)
            {
                // If Update fails, selected is left as it was so the user can retry. If a Changed
                // handler fails, the selection has already been cleared, and its error replaces
                // the success message.
                message = ex.Message;
            }
        }
    }
}
