// Stand-in for Rhino (RhinoCommon): panels docked in the host's window, and the edit box, which asks on
// the command line.
using System.Drawing;
using System.Windows.Forms;
using Rhino.PlugIns;

namespace Rhino.UI;

public enum PanelType { System }

public static class Panels
{
    private static readonly Dictionary<Guid, (Type Type, string Caption)> Registered = new();
    private static readonly Dictionary<Guid, Control> Open = new();

    /// <summary>Where the host's window docks the open panels.</summary>
    internal static Panel Dock { get; } = new() { Dock = DockStyle.Right, Width = 420, BorderStyle = BorderStyle.Fixed3D };

    internal static IEnumerable<string> Captions => Registered.Values.Select(p => p.Caption);

    internal static IEnumerable<Control> OpenControls => Open.Values;

    public static void RegisterPanel(PlugIn plugin, Type type, string caption, Icon? icon, PanelType panelType) =>
        Registered[type.GUID] = (type, caption);

    /// <summary>Creates the registered control once (again once it was disposed) and docks it in the host's window.</summary>
    public static void OpenPanel(Guid panelId)
    {
        if (!Registered.TryGetValue(panelId, out var panel) || Open.TryGetValue(panelId, out var open) && !open.IsDisposed)
        {
            return;
        }

        RhinoApp.WriteLine($"Panel {panel.Caption} opened");
        var control = (Control)Activator.CreateInstance(panel.Type);
        control.Dock = DockStyle.Fill;
        Open[panelId] = control;
        Dock.Controls.Add(control);
    }

    /// <summary>The host's ClosePanel: disposes the open panel controls.</summary>
    internal static void CloseAll()
    {
        foreach (var control in Open.Values)
        {
            control.Dispose();
        }
        Open.Clear();
        RhinoApp.WriteLine("Panels closed");
    }
}

public static class Dialogs
{
    /// <summary>
    /// Prompts with the default text and reads the next line: an empty line keeps the default, a
    /// trailing backslash continues a multiline text on the next line, end of input cancels.
    /// </summary>
    public static bool ShowEditBox(string title, string message, string defaultText, bool multiline, out string text)
    {
        RhinoApp.WriteLine($"{title}: {message} <{defaultText}>");
        var line = Console.ReadLine();
        while (multiline && line is not null && line.EndsWith("\\"))
        {
            line = line.Substring(0, line.Length - 1) + "\n" + Console.ReadLine();
        }
        text = string.IsNullOrEmpty(line) ? defaultText : line!;
        return line is not null;
    }
}
