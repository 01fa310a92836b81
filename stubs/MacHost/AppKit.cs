// Stands in for macOS AppKit: the application and its main loop, the window, views, buttons, menus, alerts and
// file panels the Mac launcher uses. Nothing is drawn: there is no screen here. Closing the last window is
// stood in for by Ctrl+C or SIGTERM; alerts and panels talk through the console.
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using CoreGraphics;
using Foundation;
using ObjCRuntime;

namespace AppKit;

public enum NSApplicationActivationPolicy { Regular }

public class NSApplicationDelegate : NSObject
{
    public virtual void DidFinishLaunching(NSNotification notification) { }
    public virtual bool ApplicationShouldTerminateAfterLastWindowClosed(NSApplication sender) => false;
    public virtual void WillTerminate(NSNotification notification) { }
}

public sealed class NSApplication : NSObject
{
    static readonly BlockingCollection<Action> queue = new();
    static Thread? mainThread;
    static readonly List<PosixSignalRegistration> signals = new();
    internal readonly List<NSWindow> Windows = new();

    public static NSApplication SharedApplication { get; } = new();
    public NSApplicationActivationPolicy ActivationPolicy { get; set; }
    public NSApplicationDelegate? Delegate { get; set; }
    public NSMenu? MainMenu { get; set; }

    /// <summary>Makes the calling thread the main thread.</summary>
    public static void Init() => mainThread = Thread.CurrentThread;

    /// <summary>Tells the delegate the app has launched, then runs posted work until Terminate ends the process.</summary>
    public static void Main(string[] args)
    {
        if (mainThread != Thread.CurrentThread)
            throw new InvalidOperationException("NSApplication.Init must be called on this thread first.");
        foreach (var signal in new[] { PosixSignal.SIGINT, PosixSignal.SIGTERM })
            signals.Add(PosixSignalRegistration.Create(signal, context =>
            {
                // With no window open (never shown, or kept running after the last one closed) the signal
                // ends the process as usual.
                context.Cancel = SharedApplication.Windows.Count > 0;
                if (context.Cancel) queue.Add(SharedApplication.CloseWindows);
            }));
        SharedApplication.Delegate?.DidFinishLaunching(new NSNotification());
        foreach (var action in queue.GetConsumingEnumerable())
            action();
    }

    internal static void RunOnMain(Action action)
    {
        if (Thread.CurrentThread == mainThread)
        {
            action();
            return;
        }
        using var done = new ManualResetEventSlim();
        queue.Add(() =>
        {
            try { action(); }
            finally { done.Set(); }
        });
        done.Wait();
    }

    internal static void Post(Action action) => queue.Add(action);

    /// <summary>Closing every window: the app quits when its delegate says so.</summary>
    void CloseWindows()
    {
        Windows.Clear();
        if (Delegate?.ApplicationShouldTerminateAfterLastWindowClosed(this) == true)
            Terminate(this);
    }

    public void ActivateIgnoringOtherApps(bool flag)
    {
        // The only app on this machine's (absent) screen is always the active one.
    }

    /// <summary>Tells the delegate the app will terminate, then ends the process with Environment.ExitCode.</summary>
    public void Terminate(NSObject? sender) => RunOnMain(() =>
    {
        Delegate?.WillTerminate(new NSNotification());
        Environment.Exit(Environment.ExitCode);
    });
}

[Flags]
public enum NSWindowStyle { Titled = 1, Closable = 2, Miniaturizable = 4, Resizable = 8 }

public enum NSBackingStore { Buffered }

[Flags]
public enum NSViewResizingMask { WidthSizable = 1, HeightSizable = 2, MinYMargin = 4 }

public enum NSBezelStyle { Rounded }

public class NSView(CGRect frame) : NSObject
{
    internal readonly List<NSView> Subviews = new();
    internal CGRect Frame => frame;
    public NSViewResizingMask AutoresizingMask { get; set; }
    public void AddSubview(NSView view) => Subviews.Add(view);
}

public sealed class NSWindow : NSObject
{
    public NSWindow(CGRect contentRect, NSWindowStyle style, NSBackingStore backing, bool defer) =>
        ContentView = new NSView(contentRect with { X = 0, Y = 0 });

    public string Title { get; set; } = "";
    public CGSize MinSize { get; set; }
    public NSView ContentView { get; }

    public void Center()
    {
        // There is no screen to centre on.
    }

    /// <summary>Shows the window: it counts as open until the last window is closed.</summary>
    public void MakeKeyAndOrderFront(NSObject? sender) => NSApplication.SharedApplication.Windows.Add(this);
}

public sealed class NSButton(CGRect frame) : NSView(frame)
{
    public string Title { get; set; } = "";
    public NSBezelStyle BezelStyle { get; set; }
    /// <summary>Raised when the button is clicked; nothing clicks here, so nothing raises it.</summary>
#pragma warning disable CS0067
    public event EventHandler? Activated;
#pragma warning restore CS0067
}

public sealed class NSMenu(string title) : NSObject
{
    internal readonly List<NSMenuItem> Items = new();
    internal string Title => title;
    public NSMenu() : this("") { }
    public void AddItem(NSMenuItem item) => Items.Add(item);
}

public sealed class NSMenuItem(string title) : NSObject
{
    internal string Title => title;
    internal string KeyEquivalent { get; } = "";
    internal EventHandler? Handler { get; }
    internal Selector? Action { get; }
    public NSMenu? Submenu { get; set; }

    public NSMenuItem() : this("") { }
    public NSMenuItem(string title, string charCode, EventHandler handler) : this(title)
    {
        KeyEquivalent = charCode;
        Handler = handler;
    }
    public NSMenuItem(string title, Selector action, string charCode) : this(title)
    {
        Action = action;
        KeyEquivalent = charCode;
    }
}

/// <summary>A modal alert: writes its text to the console; with several buttons it reads the chosen one's title
/// (an empty line or end of input picks the first, as Return would).</summary>
public sealed class NSAlert : NSObject
{
    readonly List<string> buttons = new();
    public string MessageText { get; set; } = "";
    public string InformativeText { get; set; } = "";

    public void AddButton(string title) => buttons.Add(title);

    /// <summary>1000 for the first button, 1001 for the second, and so on.</summary>
    public nint RunModal()
    {
        Console.WriteLine(MessageText + ": " + InformativeText);
        if (buttons.Count < 2) return 1000;
        Console.WriteLine("[" + string.Join(" / ", buttons) + "]");
        var answer = Console.ReadLine()?.Trim();
        return 1000 + Math.Max(0, buttons.FindIndex(b => b.Equals(answer, StringComparison.OrdinalIgnoreCase)));
    }
}

/// <summary>A modal save panel: asks on the console for a path; an empty line or end of input cancels.</summary>
public sealed class NSSavePanel : NSObject
{
    public static NSSavePanel SavePanel => new();
    public string NameFieldStringValue { get; set; } = "";
    public NSUrl? Url { get; private set; }

    /// <summary>1 for OK, 0 for Cancel.</summary>
    public nint RunModal()
    {
        Url = ConsolePanel.Ask($"Save {NameFieldStringValue} as (a path; empty cancels):").FirstOrDefault();
        return Url is null ? 0 : 1;
    }
}

/// <summary>A modal open panel: asks on the console for paths (separated by the path separator); the existing
/// files, or folders where allowed, are chosen; none chosen cancels.</summary>
public sealed class NSOpenPanel : NSObject
{
    public static NSOpenPanel OpenPanel => new();
    public bool CanChooseFiles { get; set; }
    public bool CanChooseDirectories { get; set; }
    public bool AllowsMultipleSelection { get; set; }
    public NSUrl[] Urls { get; private set; } = [];

    /// <summary>1 for OK, 0 for Cancel.</summary>
    public nint RunModal()
    {
        Urls = ConsolePanel.Ask($"Open (paths separated by '{Path.PathSeparator}'; empty cancels):")
            .Where(u =>
            {
                var path = new Uri(u.AbsoluteString!).LocalPath;
                return CanChooseFiles && File.Exists(path) || CanChooseDirectories && Directory.Exists(path);
            })
            .Take(AllowsMultipleSelection ? int.MaxValue : 1).ToArray();
        return Urls.Length == 0 ? 0 : 1;
    }
}

static class ConsolePanel
{
    internal static NSUrl[] Ask(string prompt)
    {
        Console.WriteLine(prompt);
        var line = Console.ReadLine()?.Trim();
        return string.IsNullOrEmpty(line) ? [] : line.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Select(p => new NSUrl(new Uri(Path.GetFullPath(p)).AbsoluteUri)).ToArray();
    }
}
