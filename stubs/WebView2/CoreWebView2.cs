// Stands in for Microsoft.Web.WebView2.Core.CoreWebView2 (the Edge browser behind the WebView2 control) and its
// CoreWebView2Settings. It loads pages over HTTP, asking NavigationStarting before the first request and before each
// redirect, keeps the back history, hands each page's text to the control, and answers
// ExecuteScriptAsync("document.body.innerText") with that text as a JSON string. It runs no other script.
namespace Microsoft.Web.WebView2.Core;

using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;

public class CoreWebView2
{
    private readonly HttpClient http;
    private readonly Action<string> show;
    private readonly List<string> history = [];
    private int current = -1;
    private string text = "";
    private CancellationTokenSource? loading;
    private bool closed;

    internal CoreWebView2(CoreWebView2Environment environment, Action<string> show)
    {
        http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, CookieContainer = environment.Cookies }) { Timeout = TimeSpan.FromSeconds(30) };
        this.show = show;
    }

    public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;

    public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;

    public event EventHandler<object>? HistoryChanged;

#pragma warning disable CS0067 // Pages here run no script, so nothing opens a window or asks for a permission.
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;

    public event EventHandler<CoreWebView2PermissionRequestedEventArgs>? PermissionRequested;
#pragma warning restore CS0067

    // No developer tools, status bar or context menus exist here; the settings are kept as given.
    public CoreWebView2Settings Settings { get; } = new();

    public bool CanGoBack => current > 0;

    public void Navigate(string uri)
    {
        if (!Uri.TryCreate(uri, UriKind.Absolute, out var address))
        {
            throw new ArgumentException("Not an absolute address: " + uri, nameof(uri));
        }

        _ = LoadAsync(address, null);
    }

    public void GoBack()
    {
        if (CanGoBack)
        {
            _ = LoadAsync(new Uri(history[current - 1]), current - 1);
        }
    }

    /// <summary>
    /// Unlike the real method, which runs any JavaScript and returns its result as JSON, this stub
    /// only answers document.body.innerText. It also accepts that text with surrounding spaces or
    /// trailing semicolons. Any other script is not run: the call does not throw, but returns a
    /// task that fails with NotSupportedException.
    /// </summary>
    public Task<string> ExecuteScriptAsync(string javaScript) =>
        javaScript.Trim().TrimEnd(';').Trim() == "document.body.innerText"
            ? Task.FromResult(JsonString(text))
            : Task.FromException<string>(new NotSupportedException("The stand-in browser runs no script but document.body.innerText."));

    internal void Close()
    {
        closed = true;
        loading?.Cancel();
        http.Dispose();
    }

    // backTo is the history entry a Back navigation returns to; null for a new entry after the current one.
    private async Task LoadAsync(Uri address, int? backTo)
    {
        loading?.Cancel();
        var cancel = loading = new CancellationTokenSource();
        var status = CoreWebView2WebErrorStatus.Unknown;
        try
        {
            for (var redirects = 0; ; redirects++)
            {
                var starting = new CoreWebView2NavigationStartingEventArgs(address.AbsoluteUri);
                NavigationStarting?.Invoke(this, starting);
                if (starting.Cancel)
                {
                    status = CoreWebView2WebErrorStatus.OperationCanceled;
                    break;
                }

                using var response = await http.GetAsync(address, cancel.Token);
                var code = (int)response.StatusCode;
                if (code is >= 300 and < 400 && response.Headers.Location is { } location)
                {
                    address = new Uri(address, location);
                    if (redirects == 20)
                    {
                        status = CoreWebView2WebErrorStatus.RedirectFailed;
                        break;
                    }

                    continue;
                }

                var body = await response.Content.ReadAsStringAsync();
                if (cancel.IsCancellationRequested)
                {
                    return;
                }

                var html = response.Content.Headers.ContentType?.MediaType is null or "text/html";
                text = html ? PageText(body) : body;
                show(text);
                if (backTo is { } entry)
                {
                    current = entry;
                    history[current] = address.AbsoluteUri;
                }
                else
                {
                    history.RemoveRange(current + 1, history.Count - current - 1);
                    history.Add(address.AbsoluteUri);
                    current++;
                }

                HistoryChanged?.Invoke(this, EventArgs.Empty);
                NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(code < 400, status));
                return;
            }
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested)
        {
            // A newer navigation or closing the view took over.
            status = CoreWebView2WebErrorStatus.OperationCanceled;
        }
        catch (TaskCanceledException)
        {
            status = CoreWebView2WebErrorStatus.Timeout;
        }
        catch (HttpRequestException)
        {
            status = CoreWebView2WebErrorStatus.CannotConnect;
        }

        if (!closed)
        {
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(false, status));
        }
    }

    // What a reader sees of an HTML page: the body without scripts, styles and comments, block elements on
    // their own lines, entities decoded, blank lines dropped.
    private static string PageText(string html)
    {
        const RegexOptions options = RegexOptions.IgnoreCase | RegexOptions.Singleline;
        var body = Regex.Match(html, "<body[^>]*>(.*)</body>", options) is { Success: true } match ? match.Groups[1].Value : html;
        body = Regex.Replace(body, "<(script|style|template|head)\\b.*?</\\1\\s*>|<!--.*?-->", "", options);
        body = Regex.Replace(body, "</?(br|p|div|h[1-6]|li|ul|ol|tr|table|form|label|button|section|article|header|footer|nav|main|aside|hr|option|select|textarea|fieldset|legend)\\b[^>]*>", "\n", options);
        body = WebUtility.HtmlDecode(Regex.Replace(body, "<[^>]*>", ""));
        var lines = body.Split('\n').Select(line => Regex.Replace(line, "\\s+", " ").Trim()).Where(line => line.Length > 0);
        return string.Join("\n", lines);
    }

    private static string JsonString(string value)
    {
        var json = new StringBuilder("\"");
        foreach (var c in value)
        {
            json.Append(c switch
            {
                '"' => "\\\"",
                '\\' => "\\\\",
                '\n' => "\\n",
                '\r' => "\\r",
                '\t' => "\\t",
                < ' ' => $"\\u{(int)c:x4}",
                _ => c.ToString(),
            });
        }

        return json.Append('"').ToString();
    }
}

public class CoreWebView2Settings
{
    public bool AreDevToolsEnabled { get; set; } = true;

    public bool IsStatusBarEnabled { get; set; } = true;

    public bool AreDefaultContextMenusEnabled { get; set; } = true;
}
