/*
 * Blazor component that lets the user pick a budget color from a popover: a trigger button opens a
 * panel with fixed swatches, a native color input and three RGB number inputs. Every control
 * funnels into Choose, which clears the error, passes the color through
 * Domain.BudgetColor.Normalize and raises ValueChanged. The component never assigns Value itself,
 * so the display only updates when the parent passes the new value back, as with @bind-Value. One
 * per-instance id ties the button to its popover, both for toggling and for CSS anchor
 * positioning.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace HouseholdBudget.Components;

public class BudgetColorPicker : ComponentBase
{
    /// <summary>
    /// Swatch colors; a swatch shows aria-pressed only when the normalized current value equals its
    /// string exactly.
    /// </summary>
    private static readonly string[] Palette =
    [
        "#64816F", "#2563EB", "#0891B2", "#0D9488", "#65A30D", "#CA8A04",
        "#EA580C", "#DC2626", "#DB2777", "#9333EA", "#4F46E5", "#64748B"
    ];

    /// <summary>
    /// Position is the channel index passed to Channel and WithChannel: 0 is R, 1 is G, 2 is B.
    /// </summary>
    private static readonly string[] ChannelNames = ["R", "G", "B"];
    /// <summary>
    /// Unique per instance so several pickers on one page never share a popover id or anchor name;
    /// the "N" format has no hyphens.
    /// </summary>
    private readonly string pickerId = "budget-color-" + Guid.NewGuid().ToString("N");
    /// <summary>
    /// Empty means no alert; ChangeChannel sets it on bad input and Choose clears it.
    /// </summary>
    private string error = "";

    [Parameter]
    public string Value { get; set; } = Domain.BudgetColor.Default;

    [Parameter]
    public EventCallback<string> ValueChanged { get; set; }

    [Parameter]
    public string Label { get; set; } = "budget";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Normalized once and reused for the dot, the swatch pressed state, the color input and
        // the hex label.
        var current = Domain.BudgetColor.Normalize(Value);

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "budget-color-picker");

        // Trigger button showing the current color
        builder.OpenElement(2, "button");
        builder.AddAttribute(3, "type", "button");
        builder.AddAttribute(4, "class", "budget-color-trigger");
        // Lets the browser toggle the popover with the matching id without any script.
        builder.AddAttribute(5, "popovertarget", pickerId);
        builder.AddAttribute(6, "style", "anchor-name:--" + pickerId);
        builder.AddAttribute(7, "aria-label", "Color for " + Label);
        builder.OpenElement(8, "span");
        builder.AddAttribute(9, "class", "budget-color-dot");
        builder.AddAttribute(10, "style", "background:" + current);
        builder.CloseElement();
        builder.AddContent(11, " Color ");
        builder.AddMarkupContent(12, "<span aria-hidden=\"true\">⌄</span>");
        builder.CloseElement();
        builder.AddMarkupContent(13, "\n    ");

        // Popover with the controls
        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "id", pickerId);
        builder.AddAttribute(16, "popover", "auto");
        builder.AddAttribute(17, "class", "budget-color-controls");
        builder.AddAttribute(18, "style", "position-anchor:--" + pickerId);
        builder.AddAttribute(19, "aria-label", "Budget color for " + Label);
        builder.AddMarkupContent(20, "<span class=\"fine\">Budget color · all months</span>\n        ");

        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "budget-color-palette");
        // Sequence numbers 23 to 29 repeat on each pass, which Blazor accepts because sibling
        // elements in a loop are matched in order.
        foreach (var color in Palette)
        {
            builder.OpenElement(23, "button");
            builder.AddAttribute(24, "type", "button");
            builder.AddAttribute(25, "style", "background:" + color);
            builder.AddAttribute(26, "title", color);
            builder.AddAttribute(27, "aria-label", "Use color " + color + " for " + Label);
            builder.AddAttribute(28, "aria-pressed", current == color);
            builder.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Choose(color)));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(30, "\n        ");

        builder.OpenElement(31, "label");
        builder.AddContent(32, "Custom color");
        builder.OpenElement(33, "input");
        builder.AddAttribute(34, "type", "color");
        builder.AddAttribute(35, "aria-label", "Custom color for " + Label);
        builder.AddAttribute(36, "value", current);
        // oninput fires repeatedly while the native picker is dragged, so the parent gets a
        // ValueChanged for each movement.
        builder.AddAttribute(37, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => Choose(e.Value?.ToString())));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(38, "\n        ");

        builder.OpenElement(39, "div");
        builder.AddAttribute(40, "class", "budget-color-rgb");
        for (var i = 0; i < ChannelNames.Length; i++)
        {
            // Copy of i so each handler keeps its own channel; capturing i directly would leave
            // every handler seeing 3 after the loop, past the last channel.
            var channel = i;
            builder.OpenElement(41, "label");
            builder.AddContent(42, ChannelNames[channel]);
            builder.OpenElement(43, "input");
            builder.AddAttribute(44, "type", "number");
            builder.AddAttribute(45, "min", "0");
            builder.AddAttribute(46, "max", "255");
            builder.AddAttribute(47, "step", "1");
            builder.AddAttribute(48, "aria-label", ChannelNames[channel] + " for " + Label);
            // Reads the raw Value rather than the normalized current.
            builder.AddAttribute(49, "value", Domain.BudgetColor.Channel(Value, channel));
            // onchange commits only when the field is left or confirmed, not on every keystroke.
            builder.AddAttribute(50, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => ChangeChannel(channel, e.Value?.ToString())));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(51, "\n        ");

        builder.OpenElement(52, "small");
        builder.AddContent(53, current);
        builder.CloseElement();

        if (error.Length > 0)
        {
            builder.OpenElement(54, "small");
            builder.AddAttribute(55, "role", "alert");
            builder.AddContent(56, error);
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    private async Task Choose(string? color)
    {
        // Cleared first so a successful change removes a message left by earlier RGB input.
        error = "";
        await ValueChanged.InvokeAsync(Domain.BudgetColor.Normalize(color));
    }

    private async Task ChangeChannel(int channel, string? text)
    {
        // byte.TryParse rejects empty, negative, fractional and too-large text; for example "300"
        // sets the message and leaves Value unchanged.
        if (!byte.TryParse(text, out var v)) { error = "RGB values must be whole numbers from 0 to 255."; return; }
        // Rebuilds the color from the current Value with one channel replaced, e.g. channel 1 with
        // 128 replaces green.
        await Choose(Domain.BudgetColor.WithChannel(Value, channel, v));
    }
}
