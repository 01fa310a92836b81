// Stands in for the Microsoft.Web.WebView2.Core event argument types and enums that the CoreWebView2 events carry
// (navigation starting and completed, new window and permission requests).
namespace Microsoft.Web.WebView2.Core;

public class CoreWebView2NavigationStartingEventArgs(string uri) : EventArgs
{
    public string Uri { get; } = uri;

    public bool Cancel { get; set; }
}

public class CoreWebView2NavigationCompletedEventArgs(bool isSuccess, CoreWebView2WebErrorStatus webErrorStatus) : EventArgs
{
    public bool IsSuccess { get; } = isSuccess;

    public CoreWebView2WebErrorStatus WebErrorStatus { get; } = webErrorStatus;
}

public class CoreWebView2NewWindowRequestedEventArgs(string uri) : EventArgs
{
    public string Uri { get; } = uri;

    public bool Handled { get; set; }
}

public class CoreWebView2PermissionRequestedEventArgs : EventArgs
{
    public CoreWebView2PermissionState State { get; set; }
}

public enum CoreWebView2PermissionState
{
    Default,
    Allow,
    Deny,
}

public enum CoreWebView2WebErrorStatus
{
    Unknown,
    Timeout,
    CannotConnect,
    OperationCanceled,
    RedirectFailed,
}
