/*
 * Asks the user where to save each WebKit download in a modal save panel, then reports the chosen
 * location, or null, to WebKit.
 */
using System;
using System.IO;
using AppKit;
using Foundation;
using WebKit;

internal sealed class BrowserDownloads : WKDownloadDelegate
{
    public override void DecideDestination(WKDownload download, NSUrlResponse response, string suggestedFilename, Action<NSUrl?> complete)
    {
        using var panel = NSSavePanel.SavePanel;
        // Only the file-name part of the suggested name prefills the panel, with any directory
        // parts removed.
        panel.NameFieldStringValue = Path.GetFileName(suggestedFilename);
        // A result of 1 is the OK response; any other result passes null instead of a location.
        complete.Invoke(panel.RunModal() == 1 ? panel.Url : null);
    }
}
