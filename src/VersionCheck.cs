/*
 * Fetches a JSON manifest once in the background and prints at most one line to the Rhino command
 * line. A bridge api number above BridgeContract.BridgeApiVersion sets BridgeApiStale and skips
 * the version notice. Otherwise IsNewer compares the manifest version with PluginVersion. Any
 * exception, such as a timeout or bad JSON, is swallowed.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Rhino;

namespace ObveZo;

/// <summary>
/// Best-effort update nudge (never blocks Rhino start). Failures are silent —
/// the plugin works offline exactly as before.
/// </summary>
public static class VersionCheck
{
    private const string ManifestUrl = "https://solvolin.example/api/plugin/version";

    public static bool BridgeApiStale { get; private set; } = false;

    public static void RunInBackground()
    {
        // The task is discarded rather than awaited, so the caller returns at once.
        _ = Task.Run(async () =>
        {
            try
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
                var raw = await http.GetStringAsync(ManifestUrl);
                using var doc = JsonDocument.Parse(raw);
                var root = doc.RootElement;
                // A missing version becomes an empty string, which parses as 0.0.0 and is never
                // newer.
                var latest = root.TryGetProperty("version", out var v) ? v.GetString() ?? "" : "";

                // A manifest without bridge.api is treated as api 1.
                int api = root.TryGetProperty("bridge", out var b) &&
                          b.TryGetProperty("api", out var a) ? a.GetInt32() : 1;
                if (api > BridgeContract.BridgeApiVersion)
                {
                    BridgeApiStale = true;
                    RhinoApp.WriteLine(
                        "Solvolin: this plugin is too old for the current Solvolin server — update it (PackageManager → Solvolin) to keep Send-to-Rhino working.");
                    return;
                }
                if (IsNewer(latest, SolvolinPlugin.PluginVersion))
                {
                    RhinoApp.WriteLine(
                        $"Solvolin: version {latest} is available (you have {SolvolinPlugin.PluginVersion}) — " +
                        "update via PackageManager → Solvolin.");
                }
            }
            catch
            {
                // offline / blocked / anything: never surfaces to the designer
            }
        });
    }

    /// <summary>True when 'candidate' is a later version than 'current'.</summary>
    internal static bool IsNewer(string candidate, string current)
    {
        // Drops any suffix after '-', counts a non-numeric part as 0, and pads or truncates to
        // three parts. For example, "2.10-beta" gives [2,10,0] and "1.x" gives [1,0,0].
        static int[] Parts(string s) =>
            s.Split('-')[0].Split('.')
             .Select(p => int.TryParse(p, out var n) ? n : 0)
             .Concat(new[] { 0, 0, 0 }).Take(3).ToArray();

        var c = Parts(candidate);
        var u = Parts(current);
        for (int i = 0; i < 3; i++)
        {
            // The first differing part decides, compared numerically, so 2.10 beats 2.9. Equal
            // versions return false.
            if (c[i] != u[i]) return c[i] > u[i];
        }
        return false;
    }
}
