using Rhino;
using Rhino.Commands;
using Rhino.UI;

namespace ObveZo;

/// <summary>
/// Escape hatch for a panel page the plugin can no longer steer. Opening the
/// panel when it is not open already loads a fresh page; when the panel is open,
/// this replaces its page with a fresh one.
/// </summary>
public class SolvolinReloadCommand : Command
{
    public override string EnglishName => "SolvolinReload";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        // Read once into a local so a teardown between the null check and the call cannot clear
        // it.
        var reload = PanelChannel.ReloadPage;
        if (reload is null)
        {
            // A closed panel has no page to reload; opening it loads a fresh page, which gives the
            // same result.
            Panels.OpenPanel(SolvolinPlugin.PanelId);
            RhinoApp.WriteLine(
                "Solvolin: the panel was not open — opening it now (that loads a fresh page, which is what a reload would do).");
            return Result.Success;
        }

        reload();
        RhinoApp.WriteLine(
            "Solvolin: reloading the panel page — sign-in and your last project restore automatically. " +
            "If a build was running, an interruption note will print here; run SolvolinBuild again to retry it.");
        return Result.Success;
    }
}
