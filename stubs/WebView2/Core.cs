// Stand-in for the WebView2 runtime (Microsoft.Web.WebView2.Core), which exists only on Windows. It runs
// no JavaScript; it does what the browser does with navigations, and prints on the host's command line
// what reaches the page. The page's own side is typed on that command line (PageSide).
namespace Microsoft.Web.WebView2.Core;

public sealed class CoreWebView2Environment
{
    private CoreWebView2Environment()
    {
    }

    public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder, string? userDataFolder) =>
        Task.FromResult(new CoreWebView2Environment());
}

public sealed class CoreWebView2Settings
{
    public string UserAgent { get; set; } = "Mozilla/5.0 (stand-in) Edg/WebView2";
    public bool AreDefaultContextMenusEnabled { get; set; } = true;
    public bool IsStatusBarEnabled { get; set; } = true;
}

public enum CoreWebView2PermissionState { Default, Allow, Deny }

public class CoreWebView2NavigationStartingEventArgs : EventArgs
{
    internal CoreWebView2NavigationStartingEventArgs(string uri) => Uri = uri;

    public string Uri { get; }
    public bool Cancel { get; set; }
}

public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
{
    internal CoreWebView2NewWindowRequestedEventArgs(string uri) => Uri = uri;

    public string Uri { get; }
    public bool Handled { get; set; }
}

public class CoreWebView2PermissionRequestedEventArgs : EventArgs
{
    internal CoreWebView2PermissionRequestedEventArgs(string uri) => Uri = uri;

    public string Uri { get; }
    public CoreWebView2PermissionState State { get; set; }
}

public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
{
    internal CoreWebView2WebMessageReceivedEventArgs(string webMessageAsJson) => WebMessageAsJson = webMessageAsJson;

    public string WebMessageAsJson { get; }
}

public class CoreWebView2
{
    private readonly Action<string> _showAddress;
    private readonly Thread _uiThread = Thread.CurrentThread;
    private int _documentScripts;

    internal CoreWebView2(Action<string> showAddress) => _showAddress = showAddress;

    public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
    public event EventHandler<CoreWebView2PermissionRequestedEventArgs>? PermissionRequested;
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;

    public CoreWebView2Settings Settings { get; } = new();
    public string Source { get; private set; } = "about:blank";

    /// <summary>Kept for every page that loads; their count shows with each load.</summary>
    public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript) =>
        Task.FromResult("script" + ++_documentScripts);

    public Task<string> ExecuteScriptAsync(string javaScript)
    {
        Console.WriteLine("Page: script " + (javaScript.Length <= 240
            ? javaScript
            : javaScript.Substring(0, 160) + " … " + javaScript.Substring(javaScript.Length - 80)));
        return Task.FromResult("null");
    }

    /// <summary>As in the runtime, only the thread that created the page may post to it.</summary>
    public void PostWebMessageAsJson(string webMessageAsJson)
    {
        if (Thread.CurrentThread != _uiThread) throw new InvalidOperationException("CoreWebView2 can only be accessed from the UI thread.");
        Console.WriteLine("Page: message " + webMessageAsJson);
    }

    public void Reload()
    {
        Console.WriteLine("Page: reload");
        Navigate(Source);
    }

    /// <summary>A navigation that NavigationStarting does not cancel becomes the page's address.</summary>
    public void Navigate(string uri)
    {
        var navigation = new CoreWebView2NavigationStartingEventArgs(uri);
        NavigationStarting?.Invoke(this, navigation);
        if (navigation.Cancel)
        {
            Console.WriteLine("Page: cancelled " + uri);
            return;
        }

        Source = uri;
        _showAddress(uri);
        Console.WriteLine($"Page: loaded {uri} ({_documentScripts} script(s) run on document created)");
    }

    /// <summary>
    /// The page's side: "post JSON" (window.chrome.webview.postMessage), "navigate URL" (a link followed),
    /// "open URL" (window.open), "permission URL" (a permission the page asks for).
    /// </summary>
    public void PageSide(string verb, string argument)
    {
        switch (verb)
        {
            case "post":
                WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(argument));
                break;
            case "navigate":
                Navigate(argument);
                break;
            case "open":
                var window = new CoreWebView2NewWindowRequestedEventArgs(argument);
                NewWindowRequested?.Invoke(this, window);
                Console.WriteLine($"Page: new window {argument} " + (window.Handled ? "handled" : "opened"));
                break;
            case "permission":
                var permission = new CoreWebView2PermissionRequestedEventArgs(argument);
                PermissionRequested?.Invoke(this, permission);
                Console.WriteLine($"Page: permission {argument} {permission.State}");
                break;
            default:
                Console.WriteLine("Page: post JSON | navigate URL | open URL | permission URL");
                break;
        }
    }
}
