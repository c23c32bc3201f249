using System;
using Rhino.PlugIns;
using Rhino.UI;

namespace ObveZo;

/// <summary>
/// Rhino plugin: registers the Solvolin panel plus the Solvolin, SolvolinSend,
/// SolvolinBuild and SolvolinReload commands.
/// </summary>
public class SolvolinPlugin : PlugIn
{
    public const string PluginVersion = "0.2.1";

    public SolvolinPlugin()
    {
        Instance = this;
    }

    public static SolvolinPlugin? Instance { get; private set; }

    /// <summary>The panel's component id — also what Panels.OpenPanel takes.</summary>
    public static Guid PanelId => typeof(SolvolinPanelHost).GUID;

    protected override LoadReturnCode OnLoad(ref string errorMessage)
    {
        // Registration must happen in OnLoad, before any command can call OpenPanel with PanelId.
        Panels.RegisterPanel(
            this,
            typeof(SolvolinPanelHost),
            "Solvolin",
            null,
            PanelType.System);
        // Runs in the background so a slow check never delays plugin load; its result feeds
        // BridgeApiStale.
        VersionCheck.RunInBackground();
        return LoadReturnCode.Success;
    }
}
