/*
 * Keeps a WKWebView on local pages and replaces browser chrome with native macOS pieces. The
 * navigation delegate lets local requests through, sends downloads to one shared BrowserDownloads
 * and cancels everything else. The UI delegate backs file inputs, confirm and alert with modal
 * panels, and opens new-window requests in the same view. In smoke mode, a finished local page is
 * checked for rendered text before the app quits.
 */
using AppKit;
using Foundation;
using WebKit;

internal sealed class BrowserNavigation(bool smoke) : WKNavigationDelegate
{
    /// <summary>
    /// Both download callbacks hand their downloads to this one instance.
    /// </summary>
    readonly BrowserDownloads downloads = new();
    /// <summary>
    /// Non-local URLs are cancelled; a local action becomes a download only when it asks for one.
    /// </summary>
    public override void DecidePolicy(WKWebView webView, WKNavigationAction action, Action<WKNavigationActionPolicy> decide) => decide(BudgetApp.IsLocal(action.Request.Url) ? action.ShouldPerformDownload ? WKNavigationActionPolicy.Download : WKNavigationActionPolicy.Allow : WKNavigationActionPolicy.Cancel);
    /// <summary>
    /// A local response the view cannot display is downloaded rather than rejected.
    /// </summary>
    public override void DecidePolicy(WKWebView webView, WKNavigationResponse response, Action<WKNavigationResponsePolicy> decide) => decide(BudgetApp.IsLocal(response.Response.Url) ? response.CanShowMimeType ? WKNavigationResponsePolicy.Allow : WKNavigationResponsePolicy.Download : WKNavigationResponsePolicy.Cancel);
    public override void NavigationActionDidBecomeDownload(WKWebView webView, WKNavigationAction action, WKDownload download) => download.Delegate = downloads;
    public override void NavigationResponseDidBecomeDownload(WKWebView webView, WKNavigationResponse response, WKDownload download) => download.Delegate = downloads;
    public override async void DidFinishNavigation(WKWebView webView, WKNavigation navigation)
    {
        // Outside smoke mode, or on a non-local page, navigation finishes with no check.
        if (!smoke || !BudgetApp.IsLocal(webView.Url)) return;
        try
        {
            var raw = await webView.EvaluateJavaScriptAsync("document.body.innerText");
            // A null result or missing text counts as failure.
            var ok = raw?.ToString()?.Contains("Tallywoven") == true;
            Console.WriteLine(ok ? "PASS Mac desktop rendered Tallywoven login" : "FAIL Mac login content missing");
            Environment.ExitCode = ok ? 0 : 1;
        }
        catch (Exception ex) { Console.Error.WriteLine("FAIL " + ex.Message); Environment.ExitCode = 1; }
        // Quits after both pass and fail, so a smoke run never stays open.
        NSApplication.SharedApplication.Terminate(this);
    }
}

internal sealed class BrowserDialogs : WKUIDelegate
{
    public override void RunOpenPanel(WKWebView webView, WKOpenPanelParameters parameters, WKFrameInfo frame, Action<NSUrl[]> complete)
    {
        using var panel = NSOpenPanel.OpenPanel;
        panel.CanChooseFiles = true;
        panel.CanChooseDirectories = false;
        panel.AllowsMultipleSelection = parameters.AllowsMultipleSelection;
        // A cancelled panel still completes, with an empty array, so the page gets no files.
        complete(panel.RunModal() == 1 ? panel.Urls : Array.Empty<NSUrl>());
    }
    public override void RunJavaScriptConfirmPanel(WKWebView webView, string message, WKFrameInfo frame, Action<bool> complete)
    {
        using var alert = new NSAlert { MessageText = "Tallywoven", InformativeText = message };
        alert.AddButton("Continue"); alert.AddButton("Cancel");
        // 1000 is the first added button, so only Continue confirms.
        complete(alert.RunModal() == 1000);
    }
    public override void RunJavaScriptAlertPanel(WKWebView webView, string message, WKFrameInfo frame, Action complete)
    {
        using var alert = new NSAlert { MessageText = "Tallywoven", InformativeText = message };
        alert.RunModal(); complete();
    }
    public override WKWebView? CreateWebView(WKWebView webView, WKWebViewConfiguration configuration, WKNavigationAction action, WKWindowFeatures features)
    {
        if (BudgetApp.IsLocal(action.Request.Url))
            webView.LoadRequest(action.Request);
        // Returning null opens no window, and non-local targets are simply dropped.
        return null;
    }
}
