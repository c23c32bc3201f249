using System;
using System.Text.Json;
using System.Threading.Tasks;
using Rhino;

namespace ObveZo;

/// <summary>
/// The versioned contract the panel page speaks to the plugin.
/// </summary>
public static class BridgeContract
{
    public const int BridgeApiVersion = 1;

    /// <summary>
    /// Stages the model the panel sends and imports it on the UI thread, then
    /// replies with whether it worked and a user-facing message. A successful
    /// import completes the build the watchdog is tracking.
    /// </summary>
    public static void HandleSendToRhino(JsonElement payload, Action<bool, string> reply)
    {
        // Every success path goes through this wrapper so the watchdog is completed before the
        // panel hears back.
        void Reply(bool ok, string message)
        {
            if (ok)
            {
                BuildWatchdog.Complete();
            }

            reply(ok, message);
        }

        // A stale bridge replies before any fetch and leaves the watchdog running.
        if (VersionCheck.BridgeApiStale)
        {
            // Calls the raw reply, since a refusal must not complete the tracked build.
            reply(false, "The Solvolin plugin is outdated for this server — " +
                         "update it from the Package Manager, then retry.");
            return;
        }

        // The fetch can take a moment — keep it off the UI thread.
        _ = Task.Run(async () =>
        {
            try
            {
                // Fetch first, then import on the UI thread.
                var staged = await SendToRhino.StageAsync(payload);
                // Document changes must happen on the UI thread, so only the import is marshalled
                // there.
                RhinoApp.InvokeOnUiThread(() =>
                {
                    try
                    {
                        var outcome = SendToRhino.ImportStaged(staged);
                        Reply(outcome.Ok, outcome.Message);
                    }
                    catch (Exception ex)
                    {
                        // Caught inside the UI callback, because an exception there would not
                        // reach the outer catch.
                        Reply(false, "Import failed: " + ex.Message);
                    }
                });
            }
            catch (Exception ex)
            {
                // Anything unexpected must still reply, so the panel's request
                // does not sit pending; the reply reaches the web view on the UI thread.
                RhinoApp.InvokeOnUiThread(() => Reply(false, "Could not fetch the model: " + ex.Message));
            }
        });
    }
}
