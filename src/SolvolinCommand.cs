using Rhino;
using Rhino.Commands;
using Rhino.UI;

namespace ObveZo;

/// <summary>
/// The command behind the toolbar button — opens the Solvolin panel.
/// </summary>
public class SolvolinCommand : Command
{
    public override string EnglishName => "Solvolin";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        // Also used by the other commands to open the same registered panel.
        Panels.OpenPanel(SolvolinPlugin.PanelId);
        return Result.Success;
    }
}
