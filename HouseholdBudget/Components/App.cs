/*
 * Renders the root HTML document of the app: the head with its metadata, stylesheets, import map
 * and head outlet, and the body with the router, reconnect dialog and Blazor script. The head
 * outlet and the router both run in interactive server mode, so pages and head content update over
 * the server connection. Asset paths are resolved through Assets rather than written out
 * literally.
 */
using HouseholdBudget.Components.Layout;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace HouseholdBudget.Components;

public class App : ComponentBase
{
    /// <summary>
    /// Order matters because later stylesheets override earlier ones for rules of equal
    /// specificity.
    /// </summary>
    private static readonly string[] Stylesheets = ["app.css", "transactions.css", "budgets.css", "themes.css", "HouseholdBudget.styles.css"];

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, "<!DOCTYPE html>\n");
        builder.OpenElement(1, "html");
        builder.AddAttribute(2, "lang", "en");
        builder.OpenElement(3, "head");
        // The base href precedes the links so relative asset paths resolve from the site root.
        builder.AddMarkupContent(4, "<meta charset=\"utf-8\">\n    <meta name=\"viewport\" content=\"width=device-width, initial-scale=1.0\">\n    <base href=\"/\">\n    ");
        builder.OpenComponent<ResourcePreloader>(5);
        builder.CloseComponent();
        foreach (var stylesheet in Stylesheets)
        {
            builder.AddMarkupContent(6, "\n    ");
            builder.OpenElement(7, "link");
            builder.AddAttribute(8, "rel", "stylesheet");
            // Assets maps each logical file name to the path the app serves it under.
            builder.AddAttribute(9, "href", Assets[stylesheet]);
            builder.CloseElement();
        }
        builder.AddMarkupContent(10, "\n    ");
        builder.OpenComponent<ImportMap>(11);
        builder.CloseComponent();
        builder.AddMarkupContent(12, "\n    <link rel=\"icon\" type=\"image/svg+xml\" href=\"icon.svg\">\n    ");
        builder.OpenComponent<HeadOutlet>(13);
        builder.AddComponentRenderMode(RenderMode.InteractiveServer);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(14, "\n\n");
        builder.OpenElement(15, "body");
        // Routes is interactive on the server, so page components inside it can handle events.
        builder.OpenComponent<Routes>(16);
        builder.AddComponentRenderMode(RenderMode.InteractiveServer);
        builder.CloseComponent();
        builder.AddMarkupContent(17, "\n    ");
        builder.OpenComponent<ReconnectModal>(18);
        builder.CloseComponent();
        builder.AddMarkupContent(19, "\n    ");
        builder.OpenElement(20, "script");
        // The Blazor script comes last in the body, after the markup it attaches to.
        builder.AddAttribute(21, "src", Assets["_framework/blazor.web.js"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }
}
