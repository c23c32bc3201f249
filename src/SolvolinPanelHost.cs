using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Rhino;

namespace ObveZo;

/// <summary>
/// The dockable Solvolin panel — the website embedded inside Rhino (WebView2).
/// </summary>
[Guid("7A3E1B0C-5D2F-4B7A-9C64-AE0D5F8B21D9")]
public class SolvolinPanelHost : UserControl
{
    private readonly WebView2 _webView = new();
    private bool _initStarted = false;

    public SolvolinPanelHost()
    {
        _webView.Dock = DockStyle.Fill;
        Controls.Add(_webView);
        // HandleCreated can fire again when the handle is recreated; EnsureWebViewAsync runs its
        // setup only once.
        HandleCreated += async (_, _) => await EnsureWebViewAsync();
        // Teardown closes the channel, so the commands open the panel again instead of steering a gone page.
        Disposed += (_, _) => { PanelChannel.ExecuteScript = null; PanelChannel.ReloadPage = null; };
    }

    private async Task EnsureWebViewAsync()
    {
        if (_initStarted) return;
        // Set before the first await so a second HandleCreated during setup returns early.
        _initStarted = true;
        try
        {
            // Stable user-data folder so the designer stays signed in.
            var dataDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Solvolin", "RhinoWebView2");
            Directory.CreateDirectory(dataDir);

            // A null browser folder selects the installed WebView2 runtime; if none is installed
            // this throws into the fallback below.
            var env = await CoreWebView2Environment.CreateAsync(null, dataDir);
            await _webView.EnsureCoreWebView2Async(env);

            var core = _webView.CoreWebView2;
            core.Settings.UserAgent = core.Settings.UserAgent +
                                      " ObveZo/" + SolvolinPlugin.PluginVersion;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.IsStatusBarEnabled = false;

            // Keep the panel on the site: anything else opens the system
            // browser. Which hosts stay in the panel is named once, in
            // `NavigationPolicy`.
            core.NavigationStarting += (_, e) =>
            {
                if (!NavigationPolicy.ShouldOpenInPanel(e.Uri))
                {
                    e.Cancel = true;
                    NavigationPolicy.OpenExternal(e.Uri);
                }
            };
            core.NewWindowRequested += (_, e) =>
            {
                if (!NavigationPolicy.ShouldOpenInPanel(e.Uri))
                {
                    // Setting Handled suppresses the new window; allowed URIs fall through to
                    // WebView2's default new-window behaviour.
                    e.Handled = true;
                    NavigationPolicy.OpenExternal(e.Uri);
                }
            };
            // Permissions — site origins only.
            core.PermissionRequested += (_, e) =>
            {
                string host = Uri.TryCreate(e.Uri, UriKind.Absolute, out var u) ? u.Host : "";
                e.State = NavigationPolicy.IsSolvolinHost(host)
                    ? CoreWebView2PermissionState.Allow
                    : CoreWebView2PermissionState.Deny;
            };

            // Attach before Navigate so the API script is registered before the first document is
            // created.
            await RhinoBridge.AttachAsync(core);

            // `surface=rhino` tells the site this is the plugin; PanelHome is an app path the policy keeps in the panel.
            core.Navigate(NavigationPolicy.PanelHome);
        }
        catch (Exception ex)
        {
            RhinoApp.WriteLine("Solvolin: panel failed to start — " + ex.Message);
            // Setup is not retried: _initStarted stays true, so the label remains until the panel
            // is recreated.
            Controls.Remove(_webView);
            Controls.Add(new Label
            {
                Dock = DockStyle.Fill,
                Text = "Solvolin needs the Microsoft WebView2 runtime.\n" +
                       "Install it from https://developer.microsoft.com/microsoft-edge/webview2/\n" +
                       "then reopen this panel.",
                TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
            });
        }
    }
}
