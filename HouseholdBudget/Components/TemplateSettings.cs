using System.Globalization;
using HouseholdBudget.Domain;
using HouseholdBudget.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
namespace HouseholdBudget.Components
{
    /// <summary>
    /// Settings panel that lists template budgets for the chosen type and adds the checked ones to
    /// the store. Names already present, compared case-insensitively, are shown disabled.
    /// </summary>
    public class TemplateSettings : Microsoft.AspNetCore.Components.ComponentBase
    {
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "people-settings");
            __builder.AddMarkupContent(2, "<p class=\"muted\">Start with suggestions for a household or business. Choose additions below. Existing budgets and their settings stay intact; new targets start at zero for you to set.</p>\n");
            __builder.OpenElement(3, "label");
            __builder.AddContent(4, "Template");
            __builder.OpenElement(5, "select");
            __builder.AddAttribute(6, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(type));
            __builder.AddAttribute(7, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter<string>(__value =>
            {
                // Switching templates clears the checked names, since they belong to the other
                // template's list.
                type = __value;
                return Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.InvokeAsynchronousDelegate(() => selected.Clear());
            }, type), type));
            __builder.SetUpdatesAttributeName("value");
            __builder.OpenElement(8, "option");
            __builder.AddAttribute(9, "value", "personal");
            __builder.AddContent(10, "Personal / family");
            __builder.CloseElement();
            __builder.OpenElement(11, "option");
            __builder.AddAttribute(12, "value", "business");
            __builder.AddContent(13, "Business");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            if (message.Length > 0)
            {
                __builder.OpenElement(14, "p");
                __builder.AddAttribute(15, "role", "status");
                __builder.AddAttribute(16, "class", "notice");
                __builder.AddContent(17, message);
                __builder.CloseElement();
            }
            foreach (var suggestion in BudgetTemplates.Get(type))
            {
                // Matching ignores case, so "Groceries" counts as existing when "groceries" is
                // present.
                bool exists = snapshot.Categories.Any(c => c.Name.Equals(suggestion.Name, StringComparison.OrdinalIgnoreCase));
                __builder.OpenElement(18, "label");
                __builder.AddAttribute(19, "class", "check-label");
                __builder.OpenElement(20, "input");
                __builder.AddAttribute(21, "type", "checkbox");
                __builder.AddAttribute(22, "disabled", exists);
                __builder.AddAttribute(23, "checked", selected.Contains(suggestion.Name));
                // A checkbox change carries a bool. Any other value is treated as unchecked.
                __builder.AddAttribute(24, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, e => Toggle(suggestion.Name, e.Value is bool v && v)));
                __builder.CloseElement();
                __builder.OpenElement(25, "span");
                __builder.AddContent(26, suggestion.Name);
                __builder.AddMarkupContent(27, " · ");
                __builder.AddContent(28, suggestion.Group);
                __builder.AddMarkupContent(29, " · ");
                __builder.AddContent(30, suggestion.Goal ? "Goal" : "Limit");
                __builder.AddContent(31, " ");
                __builder.AddContent(32, exists ? "(already exists)" : "");
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.OpenElement(33, "button");
            __builder.AddAttribute(34, "class", "primary");
            __builder.AddAttribute(35, "disabled", selected.Count == 0);
            __builder.AddAttribute(36, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, Apply));
            __builder.AddContent(37, "Add ");
            __builder.AddContent(38, selected.Count);
            __builder.AddContent(39, " selected budgets");
            __builder.CloseElement();
            __builder.AddMarkupContent(40, "<p class=\"fine\">Goals can use a fixed amount or percentage of expected income. Business templates are budgeting suggestions, not bookkeeping or tax calculations.</p>");
            __builder.CloseElement();
        }

        [Inject]
        BudgetStore Store { get; set; } = default!;
        [Parameter]
        public EventCallback Changed { get; set; }
        HouseholdBudget.Domain.BudgetState snapshot = new();
        string type = "personal";
        string message = "";
        HashSet<string> selected = new();
        /// <summary>
        /// The snapshot is read once here. It drives the "already exists" checks and supplies the
        /// revision passed to Store.Update, so it must be re-read after each successful update.
        /// </summary>
        protected override void OnInitialized() => snapshot = Store.Read();
        void Toggle(string name, bool value)
        {
            // selected is a set, so repeated checks or unchecks of the same name have no extra
            // effect.
            if (value) selected.Add(name);
            else selected.Remove(name);
        }
        async Task Apply()
        {
            try
            {
                int count = 0;
                // count is only set if Update runs the lambda. The message below reports whatever
                // it holds afterwards.
                Store.Update(s => count = BudgetTemplates.Apply(
                    s,
                    BudgetTemplates.Get(type).Where(c => selected.Contains(c.Name))),
                    snapshot.Revision);
                // Re-reading picks up the new budgets and the new revision before any further
                // apply.
                snapshot = Store.Read();
                selected.Clear();
                message = $"Added {count} budgets. Set their amounts on the Budgets page.";
                // Changed is raised only after a successful update and message change, so the
                // parent refreshes once per add.
                await Changed.InvokeAsync();
            }
            catch (Exception ex)
            {
                // On failure the checked names and the old snapshot are kept, and the exception
                // text is shown in the status notice.
                message = ex.Message;
            }
        }
    }
}
