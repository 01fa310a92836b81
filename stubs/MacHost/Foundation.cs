// Stands in for macOS Foundation: the base object (disposal, running code on the main thread), the app bundle,
// URLs, requests, responses and notifications the Mac launcher uses.
namespace Foundation;

public class NSObject : IDisposable
{
    /// <summary>Runs the action on the main loop's thread and waits for it; runs it at once when already there.</summary>
    public void InvokeOnMainThread(Action action) => AppKit.NSApplication.RunOnMain(action);

    public void Dispose() => GC.SuppressFinalize(this);
}

public sealed class NSNotification : NSObject
{
}

public sealed class NSBundle : NSObject
{
    public static NSBundle MainBundle { get; } = new();

    /// <summary>The folder the launcher runs from, which holds its resources (the app/ folder).</summary>
    public string? ResourcePath => Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);
}

public sealed class NSUrl(string url) : NSObject
{
    public string? AbsoluteString => url;
}

public sealed class NSUrlRequest(NSUrl url) : NSObject
{
    public NSUrl Url => url;
}

public sealed class NSUrlResponse(NSUrl url) : NSObject
{
    public NSUrl Url => url;
}

/// <summary>What a script returns as a string.</summary>
internal sealed class NSString(string value) : NSObject
{
    public override string ToString() => value;
}
