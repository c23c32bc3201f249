using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace ObveZo;

/// <summary>
/// The panel WebView is a governed surface: Solvolin and its login/payment hosts
/// stay embedded; everything else opens the system browser.
/// </summary>
public static class NavigationPolicy
{
    /// <summary>Stable identity of the in-panel surface.</summary>
    public const string PanelHome = "https://app-studio.example/dashboard?surface=rhino";

    // Hosts allowed to stay in the panel: the app proper, its preview/dev
    // origins, and the payment + login surfaces the panel renders.
    private static readonly HashSet<string> AllowedInternalHosts = new(StringComparer.OrdinalIgnoreCase)
    {
        "app-studio.example", "www.app-studio.example", "app-studio-preview.example", "rhino-studio.example", "www.rhino-studio.example",
        "localhost", "127.0.0.1",
        "checkout.razorpay.com", "api.razorpay.com", "razorpay.com",
        // Google sign-in runs in the panel itself.
        "accounts.google.com",
    };

    private static readonly string[] AllowedUrlPrefixes =
    {
        "https://accounts.google.com/o/oauth2/",
        "https://accounts.google.com/signin/oauth",
    };

    // Solvolin URLs that are marketing — never part of the app experience. Being
    // on an approved host is not enough; these escape to the system browser.
    private static readonly string[] MarketingPaths =
    {
        "/brochure", "/client-pitch", "/event", "/leave-behind", "/marketing", "/press", "/pricing",
    };

    /// <summary>
    /// True when a navigation should stay inside the panel; false when it should
    /// escape to the system browser.
    /// </summary>
    public static bool ShouldOpenInPanel(string rawUrl)
    {
        // Unparseable or relative URLs escape to the browser path rather than staying in the
        // panel.
        if (!Uri.TryCreate(rawUrl, UriKind.Absolute, out var uri))
        {
            return false;
        }

        if (uri.Scheme is not ("https" or "http"))
        {
            return false;
        }

        // Matched against the raw string, before the host check, so these sign-in paths stay in
        // the panel whatever their host.
        if (AllowedUrlPrefixes.Any(p => rawUrl.StartsWith(p, StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        // Host comparison ignores case; ports are not part of Uri.Host, so any localhost port is
        // allowed.
        if (!AllowedInternalHosts.Contains(uri.Host))
        {
            return false;
        }

        // Solvolin hosts only stay in the panel on an app path: its marketing
        // pages are never part of the panel experience, so hand them to the
        // browser.
        if (IsSolvolinHost(uri.Host))
        {
            // AbsolutePath excludes query and fragment, so a query string cannot hide a marketing
            // path.
            var path = uri.AbsolutePath;
            // The bare site root has no app surface.
            if (path == "/")
            {
                // The root is handed out too, so PanelHome keeps a dashboard path.
                return false;
            }

            // Exact match or a segment prefix: "/pricing" and "/pricing/x" escape, but "/pricingx"
            // stays. Both ignore case.
            if (MarketingPaths.Any(m => path.Equals(m, StringComparison.OrdinalIgnoreCase) || path.StartsWith(m + "/", StringComparison.OrdinalIgnoreCase)))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// True for the Solvolin app hosts (main, branch and preview origins).
    /// </summary>
    public static bool IsSolvolinHost(string host) =>
        host.Equals("app-studio.example", StringComparison.OrdinalIgnoreCase)
        || host.Equals("www.app-studio.example", StringComparison.OrdinalIgnoreCase)
        || host.Equals("rhino-studio.example", StringComparison.OrdinalIgnoreCase)
        || host.Equals("www.rhino-studio.example", StringComparison.OrdinalIgnoreCase)
        || host.Equals("app-studio-preview.example", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Opens an http(s) URL in the system browser; anything else is ignored.
    /// </summary>
    public static void OpenExternal(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            return;
        }

        // Blocks file:, javascript: and custom schemes from reaching the shell.
        if (uri.Scheme is not ("https" or "http"))
        {
            return;
        }

        try
        {
            // UseShellExecute is required on .NET Core for a URL to open in the default browser.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch
        {
            // No browser association, or the OS refused — nothing to do from a panel.
        }
    }
}
