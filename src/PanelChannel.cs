using System;
using System.Threading.Tasks;

namespace ObveZo;

/// <summary>
/// Late-bound access from the Rhino commands to the open panel's web page. The
/// panel control sets these while its page is available and clears them on
/// teardown — so a command can ask "is the panel open?" and steer the page
/// without referencing UI classes.
/// </summary>
public static class PanelChannel
{
    /// <summary>Runs a script in the panel page; null when closed.</summary>
    public static Func<string, Task>? ExecuteScript { get; set; }

    /// <summary>Replaces the panel page with a fresh one; null when closed.</summary>
    public static Action? ReloadPage { get; set; }

    /// <summary>
    /// ReloadPage is not checked; the panel is treated as open whenever a script runner is set.
    /// </summary>
    public static bool IsOpen => ExecuteScript is not null;
}
