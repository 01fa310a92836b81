// Stands in for Microsoft.Web.WebView2.Core.CoreWebView2Environment (the installed Edge WebView2 runtime plus a
// browser profile folder) and WebView2RuntimeNotFoundException. Here the "runtime" is System.Net.Http, which the
// stand-in browser loads pages with, and the profile is a user data folder plus the cookies its views share.
namespace Microsoft.Web.WebView2.Core;

using System.Net;

public class CoreWebView2Environment
{
    private CoreWebView2Environment()
    {
    }

    internal CookieContainer Cookies { get; } = new();

    public static string GetAvailableBrowserVersionString()
    {
        var http = Type.GetType("System.Net.Http.HttpClient, System.Net.Http, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a");
        return http?.Assembly.GetName().Version?.ToString()
            ?? throw new WebView2RuntimeNotFoundException("System.Net.Http, which the stand-in browser loads pages with, is not installed.");
    }

    public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder, string userDataFolder)
    {
        if (browserExecutableFolder != null)
        {
            throw new NotSupportedException("The stand-in browser has no separate browser build to load.");
        }

        GetAvailableBrowserVersionString();
        Directory.CreateDirectory(userDataFolder);
        return Task.FromResult(new CoreWebView2Environment());
    }
}

public class WebView2RuntimeNotFoundException(string message) : Exception(message);
