// Stand-in for the WebView2 WinForms control (Microsoft.Web.WebView2.WinForms): a real WinForms control
// that shows the address of the page it holds; the page is the runtime stand-in, CoreWebView2.
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control
{
    private readonly Label _address = new() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Text = "about:blank" };

    public WebView2() => Controls.Add(_address);

    public CoreWebView2 CoreWebView2 { get; private set; } = null!;

    public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment)
    {
        CoreWebView2 ??= new CoreWebView2(uri => _address.Text = uri);
        return Task.CompletedTask;
    }
}
