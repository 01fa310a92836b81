/*
 * Hosts a local web app in a native macOS window. Main runs the Cocoa event loop with BudgetApp as
 * delegate, and its launch handler builds the menu, window, web view and two buttons, then starts
 * StartServer without awaiting it. StartServer launches the bundled server as a child process,
 * polls it until it answers, and then points the web view at it, or reports the failure and quits.
 * WillTerminate cancels the shared token that ends that polling and kills the child's process
 * tree. IsLocal lets other types test whether a URL has the server's origin.
 */
using AppKit;
using WebKit;
using Foundation;
using System.Diagnostics;
using CoreGraphics;
using System.Net.Http;

internal class Program
{
    private static void Main(string[] args)
    {
        // Init must come before any other AppKit call, and the Regular policy gives the process a
        // Dock icon and a menu bar.
        NSApplication.Init();
        NSApplication.SharedApplication.ActivationPolicy = NSApplicationActivationPolicy.Regular;

        using var appDelegate = new BudgetApp();
        NSApplication.SharedApplication.Delegate = appDelegate;
        NSApplication.Main(args);
    }
}

sealed class BudgetApp : NSApplicationDelegate
{
    /// <summary>
    /// Has no trailing slash, so it matches what Uri.GetLeftPart(UriPartial.Authority) returns in
    /// IsLocal.
    /// </summary>
    internal const string Address = "http://127.0.0.1:5187";
    private readonly CancellationTokenSource stopping = new();
    /// <summary>
    /// Smoke mode is on only when the variable is exactly "1".
    /// </summary>
    private readonly bool smoke = Environment.GetEnvironmentVariable("BRILEMEX_SMOKE") == "1";
    private NSWindow? window;
    /// <summary>
    /// Assigned in DidFinishLaunching. Any code that runs earlier must not touch these fields.
    /// </summary>
    private WKWebView view = null!;
    private BrowserNavigation navigation = null!;
    private BrowserDialogs dialogs = null!;
    private Process? server;

    public override void DidFinishLaunching(NSNotification notification)
    {
        // Standard Cocoa main-menu structure: the first submenu is the
        // application menu, with Quit bound to Command-Q.
        var mainMenu = new NSMenu();
        var appMenuItem = new NSMenuItem();
        var appMenu = new NSMenu();
        appMenu.AddItem(new NSMenuItem(
            "Quit LanneVik", "q",
            (_, _) => NSApplication.SharedApplication.Terminate(this)));
        appMenuItem.Submenu = appMenu;
        mainMenu.AddItem(appMenuItem);
        var editMenuItem = new NSMenuItem("Edit");
        editMenuItem.Submenu = new NSMenu("Edit");
        // These items have selectors but no target, so AppKit sends them along the responder
        // chain. This gives text fields in the web page the usual Command-X/C/V/A shortcuts.
        foreach (var (title, action, key) in new[]
        {
            ("Cut", "cut:", "x"), ("Copy", "copy:", "c"),
            ("Paste", "paste:", "v"), ("Select All", "selectAll:", "a"),
        })
            editMenuItem.Submenu.AddItem(new NSMenuItem(title, new ObjCRuntime.Selector(action), key));
        mainMenu.AddItem(editMenuItem);
        NSApplication.SharedApplication.MainMenu = mainMenu;

        window = new NSWindow(
            new CGRect(0, 0, 1280, 860),
            NSWindowStyle.Titled | NSWindowStyle.Closable | NSWindowStyle.Miniaturizable | NSWindowStyle.Resizable,
            NSBackingStore.Buffered,
            false)
        {
            Title = "LanneVik",
            MinSize = new CGSize(640, 480),
        };
        window.Center();

        var content = window.ContentView;
        // The 860-point window leaves 44 points above this 816-point view. The buttons sit in that
        // strip at y 824 to 852, because Cocoa's origin is bottom-left. MinYMargin keeps the
        // buttons pinned to the top when the window is resized.
        view = new WKWebView(
            new CGRect(0, 0, 1280, 816),
            new WKWebViewConfiguration())
        {
            AutoresizingMask = NSViewResizingMask.WidthSizable | NSViewResizingMask.HeightSizable,
        };
        navigation = new BrowserNavigation(smoke);
        dialogs = new BrowserDialogs();
        view.NavigationDelegate = navigation;
        view.UIDelegate = dialogs;
        content.AddSubview(view);

        var back = new NSButton(new CGRect(12, 824, 90, 28))
        {
            Title = "← Back",
            BezelStyle = NSBezelStyle.Rounded,
            AutoresizingMask = NSViewResizingMask.MinYMargin,
        };
        back.Activated += (_, _) =>
        {
            if (view.CanGoBack) view.GoBack();
        };

        var home = new NSButton(new CGRect(110, 824, 160, 28))
        {
            Title = "Return to budget",
            BezelStyle = NSBezelStyle.Rounded,
            AutoresizingMask = NSViewResizingMask.MinYMargin,
        };
        // Loads the server root, not /login.
        home.Activated += (_, _) => view.LoadRequest(new NSUrlRequest(new NSUrl(Address)));

        content.AddSubview(back);
        content.AddSubview(home);

        // Placeholder page shown while the server starts. StartServer replaces it once the server
        // is ready.
        view.LoadHtmlString(
            "<html><body style='font:20px system-ui;padding:60px'>Opening Brilemex…</body></html>",
            null);
        window.MakeKeyAndOrderFront(this);
        NSApplication.SharedApplication.ActivateIgnoringOtherApps(true);
        // The task is discarded, so StartServer handles all of its own exceptions.
        _ = StartServer();
    }

    private async Task StartServer()
    {
        try
        {
            // In smoke mode each run gets a fresh temporary folder, so runs share no data.
            // Otherwise data persists in a fixed folder in the user's Application Support.
            string root = smoke
                ? Path.Combine(Path.GetTempPath(), "BrilemexSmoke-" + Guid.NewGuid().ToString("N"))
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    "Library", "Application Support", "Brilemex", "Demo");
            Directory.CreateDirectory(root);

            string content = Path.Combine(NSBundle.MainBundle.ResourcePath!, "app");
            var psi = new ProcessStartInfo
            {
                FileName = Path.Combine(content, "HouseholdBudget"),
                WorkingDirectory = content,
                UseShellExecute = false,
            };
            foreach (var argument in new[]
            {
                "--contentRoot=" + content,
                "--BudgetRoot=" + root,
                "--BudgetUrl=" + Address,
                "--PlaidSandbox=false",
            })
                psi.ArgumentList.Add(argument);
            server = Process.Start(psi) ?? throw new InvalidOperationException("Could not start Brilemex.");

            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(1) };
            bool ready = false;
            // Waits at most 90 rounds of up to a 1 s request plus a 500 ms pause, so roughly 45 to
            // 135 s. Only a page containing "Tallywoven" counts as ready, so another program
            // answering on the port is not mistaken for the server.
            for (int attempt = 0; attempt < 90 && !stopping.IsCancellationRequested; attempt++)
            {
                if (server.HasExited)
                    throw new InvalidOperationException("Brilemex could not start. Close any other copy of the demo and try again.");
                try
                {
                    var html = await client.GetStringAsync(Address + "/login", stopping.Token);
                    ready = html.Contains("Tallywoven");
                }
                catch (HttpRequestException) { }
                catch (TaskCanceledException) when (!stopping.IsCancellationRequested) { }
                if (ready) break;
                await Task.Delay(500, stopping.Token);
            }
            // The server is checked again here, since it may have died right after answering.
            if (!ready || server.HasExited)
                throw new InvalidOperationException("The local app did not finish starting.");
            // AppKit and WebKit objects belong to the main thread, and this continuation may not
            // be running on it.
            InvokeOnMainThread(() => view.LoadRequest(new NSUrlRequest(new NSUrl(Address + "/login"))));
        }
        catch (OperationCanceledException) when (stopping.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            InvokeOnMainThread(() =>
            {
                if (smoke) Console.Error.WriteLine("FAIL " + ex.Message);
                else new NSAlert { MessageText = "Unable to open Brilemex", InformativeText = ex.Message }.RunModal();
                // ExitCode is set before Terminate, which runs WillTerminate and so still stops
                // the child process.
                Environment.ExitCode = 1;
                NSApplication.SharedApplication.Terminate(this);
            });
        }
    }

    /// <summary>
    /// Closing the only window quits the app, which also shuts the server down through
    /// WillTerminate.
    /// </summary>
    public override bool ApplicationShouldTerminateAfterLastWindowClosed(NSApplication sender) => true;

    public override void WillTerminate(NSNotification notification)
    {
        // Cancelling first stops the polling loop before the process is killed.
        stopping.Cancel();
        if (server is { HasExited: false })
        {
            server.Kill(entireProcessTree: true);
            // Waits at most 5 seconds for the killed process tree.
            server.WaitForExit(5000);
        }
        server?.Dispose();
    }

    internal static bool IsLocal(NSUrl? url)
    {
        return Uri.TryCreate(url?.AbsoluteString, UriKind.Absolute, out var uri)
            && uri.GetLeftPart(UriPartial.Authority) == Address;
    }
}
