using System.Text.Json;
using System.Threading.Tasks;
using Rhino;
using Rhino.Commands;
using Rhino.UI;

namespace ObveZo;

/// <summary>
/// The headline command — build jewellery from a typed brief without touching
/// the panel UI. The brief is dispatched to the panel page as a build event and
/// the build watchdog is armed.
/// </summary>
public class SolvolinBuildCommand : Command
{
    /// <summary>
    /// Remembered across runs so the edit box reopens with the previous brief; it holds the trimmed
    /// text, never a blank one.
    /// </summary>
    private static string _lastBrief = "";

    public override string EnglishName => "SolvolinBuild";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        // Opening the panel does not make the page ready at once, so this run stops and asks for a
        // rerun.
        if (!PanelChannel.IsOpen)
        {
            Panels.OpenPanel(SolvolinPlugin.PanelId);
            RhinoApp.WriteLine(
                "Solvolin: opening the panel — run SolvolinBuild again once it has loaded (and make sure you are signed in, on the 3D stage).");
            return Result.Cancel;
        }

        if (!Dialogs.ShowEditBox("Solvolin", "Describe the jewellery to build:", _lastBrief, true, out var brief)
            || string.IsNullOrWhiteSpace(brief))
        {
            return Result.Cancel;
        }
        _lastBrief = brief.Trim();

        // Serializing through JSON escapes quotes and newlines in the brief, so the text cannot
        // break out of the script literal below.
        var detailJson = JsonSerializer.Serialize(new { text = _lastBrief });
        // Reset the acknowledgement flag first, then dispatch and read it back —
        // a missing ack means the page had no Rhino-build listener.
        var script =
            "(function(){ window.__solvolinBuildAck = false;" +
            " window.dispatchEvent(new CustomEvent('solvolin:rhino-build', { detail: " + detailJson + " }));" +
            " return String(window.__solvolinBuildAck === true); })()";
        // Armed before dispatch so an acknowledgement arriving quickly finds the watchdog already
        // in its ack phase.
        BuildWatchdog.Armed();
        // Only a faulted script call is reported here; the returned ack string is not read, so a
        // silent page is left to the watchdog's ack timeout.
        PanelChannel.ExecuteScript(script).ContinueWith(t =>
        {
            if (t.IsFaulted)
            {
                // The continuation runs on a pool thread, so console output is marshalled back to
                // the UI thread.
                RhinoApp.InvokeOnUiThread(() => RhinoApp.WriteLine(
                    "Solvolin: could not reach the panel page (" +
                    t.Exception?.GetBaseException().Message +
                    ") — run SolvolinReload, then rerun SolvolinBuild."));
            }
        }, TaskScheduler.Default);
        RhinoApp.WriteLine(
            "Solvolin: brief sent — waiting for the panel to confirm (a confirmation line appears here;" +
            " if none arrives, open the Solvolin panel and sign in, then rerun).");
        return Result.Success;
    }
}
