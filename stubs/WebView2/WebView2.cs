// Stands in for Microsoft.Web.WebView2.WinForms.WebView2, the Windows Forms control that hosts the Edge WebView2
// browser. This control shows the text of the page its CoreWebView2 (stubs/WebView2/CoreWebView2.cs) loaded, in a
// read-only text box that fills it. It is a UserControl: under Mono a multiline text box docked in a plain Control
// keeps a single line's height.
namespace Microsoft.Web.WebView2.WinForms;

using Microsoft.Web.WebView2.Core;

public class WebView2 : UserControl
{
    private readonly TextBox page = new() { Multiline = true, Dock = DockStyle.Fill, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BackColor = SystemColors.Window };

    public WebView2() => Controls.Add(page);

#nullable disable
    // Null until EnsureCoreWebView2Async; unannotated, as in the real library.
    public CoreWebView2 CoreWebView2 { get; private set; }
#nullable restore

    public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
    {
        CoreWebView2 ??= new CoreWebView2(environment, text => page.Text = text.Replace("\n", "\r\n"));
        return Task.CompletedTask;
    }

    // Alt+Left goes back, as in the browser this stands in for.
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (keyData == (Keys.Alt | Keys.Left) && CoreWebView2 != null)
        {
            CoreWebView2.GoBack();
            return true;
        }

        return base.ProcessCmdKey(ref msg, keyData);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            CoreWebView2?.Close();
        }

        base.Dispose(disposing);
    }
}
