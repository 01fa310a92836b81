// Stands in for macOS WebKit: a web view that loads pages over HTTP, asks its navigation delegate before and
// after each load, keeps a back list and hands downloads to a download delegate. It runs no scripts: the one
// script it answers is document.body.innerText, the text of the page it shows.
using System.Net;
using System.Text.RegularExpressions;
using AppKit;
using CoreGraphics;
using Foundation;

namespace WebKit;

public sealed class WKWebViewConfiguration : NSObject
{
}

public sealed class WKNavigation : NSObject
{
}

public sealed class WKFrameInfo : NSObject
{
}

public sealed class WKWindowFeatures : NSObject
{
}

public sealed class WKOpenPanelParameters(bool allowsMultipleSelection) : NSObject
{
    public bool AllowsMultipleSelection => allowsMultipleSelection;
}

public sealed class WKNavigationAction(NSUrlRequest request, bool shouldPerformDownload) : NSObject
{
    public NSUrlRequest Request => request;
    public bool ShouldPerformDownload => shouldPerformDownload;
}

public sealed class WKNavigationResponse(NSUrlResponse response, bool canShowMimeType) : NSObject
{
    public NSUrlResponse Response => response;
    public bool CanShowMimeType => canShowMimeType;
}

public enum WKNavigationActionPolicy { Cancel, Allow, Download }

public enum WKNavigationResponsePolicy { Cancel, Allow, Download }

public sealed class WKDownload : NSObject
{
    public WKDownloadDelegate? Delegate { get; set; }
}

public class WKDownloadDelegate : NSObject
{
    /// <summary>Without an answer from a subclass the download gets no destination and is dropped.</summary>
    public virtual void DecideDestination(WKDownload download, NSUrlResponse response, string suggestedFilename, Action<NSUrl?> complete) => complete(null);
}

public class WKNavigationDelegate : NSObject
{
    public virtual void DecidePolicy(WKWebView webView, WKNavigationAction action, Action<WKNavigationActionPolicy> decide) => decide(WKNavigationActionPolicy.Allow);
    public virtual void DecidePolicy(WKWebView webView, WKNavigationResponse response, Action<WKNavigationResponsePolicy> decide) => decide(WKNavigationResponsePolicy.Allow);
    public virtual void NavigationActionDidBecomeDownload(WKWebView webView, WKNavigationAction action, WKDownload download) { }
    public virtual void NavigationResponseDidBecomeDownload(WKWebView webView, WKNavigationResponse response, WKDownload download) { }
    public virtual void DidFinishNavigation(WKWebView webView, WKNavigation navigation) { }
}

/// <summary>Pages open panels, alerts, confirmations and new windows through this; the stand-in runs no scripts
/// and nothing clicks, so it never asks.</summary>
public class WKUIDelegate : NSObject
{
    public virtual void RunOpenPanel(WKWebView webView, WKOpenPanelParameters parameters, WKFrameInfo frame, Action<NSUrl[]> complete) => complete([]);
    public virtual void RunJavaScriptConfirmPanel(WKWebView webView, string message, WKFrameInfo frame, Action<bool> complete) => complete(false);
    public virtual void RunJavaScriptAlertPanel(WKWebView webView, string message, WKFrameInfo frame, Action complete) => complete();
    public virtual WKWebView? CreateWebView(WKWebView webView, WKWebViewConfiguration configuration, WKNavigationAction action, WKWindowFeatures features) => null;
}

public sealed class WKWebView(CGRect frame, WKWebViewConfiguration configuration) : NSView(frame)
{
    // Redirects are followed here, so that each hop is put to the navigation delegate first.
    static readonly HttpClient http = new(new SocketsHttpHandler { AllowAutoRedirect = false });
    readonly List<NSUrl> backList = new();
    int current = -1;
    string text = "";

    internal WKWebViewConfiguration Configuration => configuration;
    public WKNavigationDelegate? NavigationDelegate { get; set; }
    public WKUIDelegate? UIDelegate { get; set; }
    public NSUrl? Url { get; private set; }
    public bool CanGoBack => current > 0;

    /// <summary>
    /// Only the request's URL is used: every load is a plain GET with no headers or body, whereas
    /// WebKit sends the request as it was built.
    /// </summary>
    public WKNavigation LoadRequest(NSUrlRequest request) => Start(request.Url, null);

    public WKNavigation? GoBack() => CanGoBack ? Start(backList[current - 1], current - 1) : null;

    /// <summary>Shows the markup at once, with baseUrl as the address; it takes no place in the back list.</summary>
    public WKNavigation LoadHtmlString(string html, NSUrl? baseUrl)
    {
        var navigation = new WKNavigation();
        NSApplication.Post(() =>
        {
            Url = baseUrl;
            text = InnerText(html);
            Report();
            Delegate.DidFinishNavigation(this, navigation);
        });
        return navigation;
    }

    public Task<NSObject> EvaluateJavaScriptAsync(string script) => script == "document.body.innerText"
        ? Task.FromResult<NSObject>(new NSString(text))
        : Task.FromException<NSObject>(new NotSupportedException("The stand-in runs no script but document.body.innerText."));

    WKNavigationDelegate Delegate => NavigationDelegate ?? new WKNavigationDelegate();

    WKNavigation Start(NSUrl url, int? backTo)
    {
        var navigation = new WKNavigation();
        _ = Load(url, backTo, navigation);
        return navigation;
    }

    async Task Load(NSUrl url, int? backTo, WKNavigation navigation)
    {
        try
        {
            WKNavigationAction action;
            WKNavigationActionPolicy actionPolicy;
            HttpResponseMessage reply;
            for (int hop = 0; ; hop++)
            {
                action = new WKNavigationAction(new NSUrlRequest(url), false);
                actionPolicy = await Ask<WKNavigationActionPolicy>(decide => Delegate.DecidePolicy(this, action, decide));
                if (actionPolicy == WKNavigationActionPolicy.Cancel) return;
                reply = await http.GetAsync(url.AbsoluteString);
                // After twenty followed redirects, a further 3xx reply is taken as the final
                // response and goes on to the response policy; WebKit fails such a navigation
                // instead.
                if ((int)reply.StatusCode is < 300 or >= 400 || reply.Headers.Location is null || hop == 20) break;
                url = new NSUrl(new Uri(new Uri(url.AbsoluteString!), reply.Headers.Location).AbsoluteUri);
                reply.Dispose();
            }
            using (reply)
            {
                var mime = reply.Content.Headers.ContentType?.MediaType ?? "";
                // Whether a type can be shown comes from this fixed list, not from what a
                // rendering engine supports, as it does in WebKit.
                var canShow = mime.StartsWith("text/") || mime.StartsWith("image/")
                    || mime is "application/pdf" or "application/json" or "application/xhtml+xml";
                var response = new WKNavigationResponse(new NSUrlResponse(url), canShow);
                var download = new WKDownload();
                if (actionPolicy == WKNavigationActionPolicy.Download)
                    NSApplication.Post(() => Delegate.NavigationActionDidBecomeDownload(this, action, download));
                else
                {
                    var responsePolicy = await Ask<WKNavigationResponsePolicy>(decide => Delegate.DecidePolicy(this, response, decide));
                    if (responsePolicy == WKNavigationResponsePolicy.Cancel) return;
                    if (responsePolicy == WKNavigationResponsePolicy.Allow)
                    {
                        var body = await reply.Content.ReadAsStringAsync();
                        // Only text is kept: HTML becomes its body text, other text/ types stay as
                        // they are, and images, PDFs and JSON show as empty text, where WebKit
                        // would render them.
                        NSApplication.Post(() => Show(url, mime.Contains("html") ? InnerText(body) : mime.StartsWith("text/") ? body : "", backTo, navigation));
                        return;
                    }
                    NSApplication.Post(() => Delegate.NavigationResponseDidBecomeDownload(this, response, download));
                }
                var disposition = reply.Content.Headers.ContentDisposition;
                var name = (disposition?.FileNameStar ?? disposition?.FileName)?.Trim('"') is { Length: > 0 } given
                    ? given : Path.GetFileName(new Uri(url.AbsoluteString!).LocalPath);
                var destination = await Ask<NSUrl?>(complete =>
                {
                    if (download.Delegate is { } saver) saver.DecideDestination(download, response.Response, name, complete);
                    else complete(null);
                });
                if (destination is not null)
                    await File.WriteAllBytesAsync(new Uri(destination.AbsoluteString!).LocalPath, await reply.Content.ReadAsByteArrayAsync());
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            // A failed load is only written to standard error and the navigation delegate is never
            // told, unlike WebKit, which reports failed navigations to that delegate.
            Console.Error.WriteLine($"WebKit: could not load {url.AbsoluteString}: {ex.Message}");
        }
    }

    /// <summary>Puts a question to a delegate on the main thread and waits for its answer.</summary>
    static Task<T> Ask<T>(Action<Action<T>> ask)
    {
        var answer = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        NSApplication.Post(() => ask(value => answer.TrySetResult(value)));
        return answer.Task;
    }

    void Show(NSUrl url, string pageText, int? backTo, WKNavigation navigation)
    {
        if (backTo is int index)
            current = index;
        else
        {
            backList.RemoveRange(current + 1, backList.Count - current - 1);
            backList.Add(url);
            current++;
        }
        Url = url;
        text = pageText;
        Report();
        Delegate.DidFinishNavigation(this, navigation);
    }

    /// <summary>There is no screen: the view says on the console what it now shows.</summary>
    void Report() => Console.WriteLine($"[web view] {Url?.AbsoluteString ?? "markup"}: {(text.Length > 80 ? text[..80] + "…" : text)}");

    /// <summary>The text a reader sees in the body: no tags, scripts, styles or comments; spaces collapsed.</summary>
    static string InnerText(string html)
    {
        var body = Regex.Match(html, @"<body\b[^>]*>(.*)</body>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
        var inner = Regex.Replace(body.Success ? body.Groups[1].Value : html,
            @"<(script|style|template|noscript)\b.*?</\1\s*>|<!--.*?-->", " ", RegexOptions.Singleline | RegexOptions.IgnoreCase);
        inner = Regex.Replace(inner, "<[^>]*>", " ");
        // All whitespace collapses to single spaces, so block and line breaks are lost, unlike a
        // browser's innerText, which keeps them.
        return Regex.Replace(WebUtility.HtmlDecode(inner), @"\s+", " ").Trim();
    }
}
