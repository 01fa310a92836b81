/*
 * Hosts a locally started web server inside a WebView2 window. Once the form is shown, StartAsync
 * launches the bundled server executable with a data folder and a loopback address, then polls its
 * login page until a marker string appears. It then creates a browser environment under the data
 * folder and opens the login page, keeping navigation on the server's own address. In smoke mode a
 * separate folder and port are used, and Finish records PASS or FAIL in a file, sets the exit code
 * and closes the form. Closing cancels startup and kills the server process tree.
 */
using Microsoft.Web.WebView2.Core;
using System.Diagnostics;
using System.Net.Http;

internal sealed class BudgetWindow : Form
{
    private readonly bool smoke;
    /// <summary>
    /// Signaled from outside to bring this window forward; the timer polls it instead of blocking
    /// on it.
    /// </summary>
    private readonly EventWaitHandle activate;
    private readonly Microsoft.Web.WebView2.WinForms.WebView2 view = new() { Dock = DockStyle.Fill };
    private readonly ToolStrip navigation = new() { Dock = DockStyle.Top, GripStyle = ToolStripGripStyle.Hidden };
    private readonly ToolStripButton back = new("← Back") { Enabled = false, ToolTipText = "Go back (Alt+Left)" };
    private readonly ToolStripButton home = new("Return to budget") { Enabled = false };
    private readonly Label loading = new() { Text = "Opening Brilemex…", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter };
    private readonly System.Windows.Forms.Timer timer = new() { Interval = 300 };
    /// <summary>
    /// Cancelled only in OnFormClosed; the awaits in StartAsync observe it, so closing the form
    /// stops the startup sequence.
    /// </summary>
    private readonly CancellationTokenSource closing = new();
    private Process? server;
    private readonly string root;
    private readonly string url;
    /// <summary>
    /// Makes Finish run once, so the first smoke result wins over later navigation events or the
    /// timeout.
    /// </summary>
    private bool finished;

    public BudgetWindow(bool smoke, EventWaitHandle activate)
    {
        this.smoke = smoke;
        this.activate = activate;
        root = smoke
            ? Path.Combine(AppContext.BaseDirectory, "smoke-data")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Brilemex", "Demo");
        // Also passed to the server and compared in IsLocal, so it must stay scheme, host and port
        // with no trailing slash.
        url = smoke ? "http://127.0.0.1:5193" : "http://127.0.0.1:5187";
        Text = "LanneVik";
        Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath!);
        Size = new Size(1280, 860);
        MinimumSize = new Size(640, 480);
        StartPosition = FormStartPosition.CenterScreen;
        Controls.Add(view);
        Controls.Add(loading);
        navigation.Items.Add(back);
        navigation.Items.Add(home);
        Controls.Add(navigation);
        navigation.SendToBack();
        back.Click += (_, _) =>
        {
            if (view.CoreWebView2?.CanGoBack == true)
            {
                view.CoreWebView2.GoBack();
            }
        };
        home.Click += (_, _) => view.CoreWebView2?.Navigate($"{url}/");
        timer.Tick += (_, _) =>
        {
            // WaitOne(0) tests the handle without blocking the UI thread.
            if (activate.WaitOne(0))
            {
                // Activate alone does not restore a minimized window.
                if (WindowState == FormWindowState.Minimized)
                {
                    WindowState = FormWindowState.Normal;
                }

                Show();
                Activate();
            }
        };
        timer.Start();
        // Startup waits for Shown so the loading label is on screen while the server starts;
        // StartAsync handles its own errors.
        Shown += async (_, _) => await StartAsync();
    }

    private async Task StartAsync()
    {
        try
        {
            // Throws WebView2RuntimeNotFoundException when no runtime is installed, before any
            // server process is started.
            CoreWebView2Environment.GetAvailableBrowserVersionString();
            Directory.CreateDirectory(root);
            var contentRoot = Path.Combine(AppContext.BaseDirectory, "app");
            var serverStart = new ProcessStartInfo(Path.Combine(contentRoot, "HouseholdBudget.exe"))
            {
                WorkingDirectory = contentRoot,
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };
            // ArgumentList quotes each entry, so a data folder path with spaces reaches the server
            // intact.
            foreach (var argument in new[] { $"--contentRoot={contentRoot}", $"--BudgetRoot={root}", $"--BudgetUrl={url}", "--PlaidSandbox=false" })
            {
                serverStart.ArgumentList.Add(argument);
            }

            server = Process.Start(serverStart) ?? throw new InvalidOperationException("Could not start Brilemex.");
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(1) };
            var ready = false;
            // Up to 60 attempts, each a request of at most 1 s plus a 500 ms pause: about 30 to 90
            // s before giving up.
            for (var attempt = 0; attempt < 60; attempt++)
            {
                closing.Token.ThrowIfCancellationRequested();
                // An exited server will never answer, so fail at once instead of using up the
                // remaining attempts.
                if (server.HasExited)
                {
                    throw new InvalidOperationException("Brilemex could not start. Close any older copy of the Demo and try again.");
                }

                // Refused connections and the 1 s client timeout just mean "not ready yet"; a
                // cancellation caused by closing reaches the outer handler.
                try
                {
                    // A response counts only if it contains the marker string.
                    ready = (await http.GetStringAsync($"{url}/login", closing.Token)).Contains("Tallywoven");
                }
                catch (HttpRequestException)
                {
                }
                catch (TaskCanceledException) when (!closing.IsCancellationRequested)
                {
                }

                if (ready)
                {
                    break;
                }

                await Task.Delay(500, closing.Token);
            }

            if (!ready || server.HasExited)
            {
                throw new InvalidOperationException("The app did not finish starting. Close Brilemex and try again.");
            }

            // The browser profile lives under the data folder, so smoke and normal runs keep
            // separate cookies and cache.
            var environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(root, "DesktopWebView"));
            // Creating the environment can outlast the form; stop before touching a disposed view.
            closing.Token.ThrowIfCancellationRequested();
            await view.EnsureCoreWebView2Async(environment);
            view.CoreWebView2.Settings.AreDevToolsEnabled = false;
            view.CoreWebView2.Settings.IsStatusBarEnabled = false;
            view.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            // Any address outside the local server is cancelled.
            view.CoreWebView2.NavigationStarting += (_, e) =>
            {
                if (!IsLocal(e.Uri))
                {
                    e.Cancel = true;
                }
            };
            // No popup windows open; local targets load in this view and the rest are dropped.
            view.CoreWebView2.NewWindowRequested += (_, e) =>
            {
                e.Handled = true;
                if (IsLocal(e.Uri))
                {
                    view.CoreWebView2.Navigate(e.Uri);
                }
            };
            home.Enabled = true;
            view.CoreWebView2.HistoryChanged += (_, _) => back.Enabled = view.CoreWebView2.CanGoBack;
            // Every permission request (camera, location and so on) is refused.
            view.CoreWebView2.PermissionRequested += (_, e) => e.State = CoreWebView2PermissionState.Deny;
            view.CoreWebView2.NavigationCompleted += async (_, e) =>
            {
                // Only smoke runs check the page, and only until the first result.
                if (finished || !smoke)
                {
                    return;
                }

                if (!e.IsSuccess)
                {
                    Finish($"FAIL desktop navigation: {e.WebErrorStatus}");
                    return;
                }

                try
                {
                    // The result comes back JSON-encoded, hence a case-insensitive Contains rather
                    // than an exact match.
                    var text = await view.CoreWebView2.ExecuteScriptAsync("document.body.innerText");
                    Finish(text.Contains("Tallywoven", StringComparison.OrdinalIgnoreCase) ? "PASS desktop WebView rendered Tallywoven login" : "FAIL desktop login content missing");
                }
                catch (Exception ex)
                {
                    Finish("FAIL " + ex.Message);
                }
            };
            loading.Visible = false;
            view.CoreWebView2.Navigate($"{url}/login");
            if (smoke)
            {
                // Watchdog: if no navigation completes within 30 s, a timeout failure is recorded.
                // If Finish already closed the form, this Delay is cancelled and the first catch
                // swallows it.
                await Task.Delay(TimeSpan.FromSeconds(30), closing.Token);
                if (!finished)
                {
                    Finish("FAIL desktop navigation timeout");
                }
            }
        }
        catch (OperationCanceledException) when (closing.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // Errors raised while the form is closing, such as on a disposed view, are ignored.
            if (closing.IsCancellationRequested)
            {
                return;
            }

            var message = ex is WebView2RuntimeNotFoundException
                ? "Microsoft Edge WebView2 Runtime is required. Run the Brilemex installer while connected to the internet to install it."
                : ex.Message;
            if (smoke)
            {
                Finish("FAIL " + message);
            }
            else
            {
                MessageBox.Show(this, message, "LanneVik", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // Closing the form also stops the server in OnFormClosed.
                Close();
            }
        }
    }

    private bool IsLocal(string address) => Uri.TryCreate(address, UriKind.Absolute, out var uri) && uri.GetLeftPart(UriPartial.Authority) == url;

    private void Finish(string result)
    {
        if (finished)
        {
            return;
        }

        finished = true;
        // Exit code 0 only when the result starts with PASS, otherwise 1.
        Environment.ExitCode = result.StartsWith("PASS") ? 0 : 1;
        // Written next to the executable and overwritten on each run.
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "smoke-result.txt"), result);
        Close();
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Cancel first so pending awaits in StartAsync stop before the view is disposed.
        closing.Cancel();
        timer.Stop();
        timer.Dispose();
        view.Dispose();
        if (server is { HasExited: false })
        {
            // Kills any child processes too, then waits up to 5 s for the exit.
            server.Kill(entireProcessTree: true);
            server.WaitForExit(5000);
        }

        // Null when startup failed before the server was launched.
        server?.Dispose();
        base.OnFormClosed(e);
    }
}
