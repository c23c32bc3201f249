// Stand-in for Rhino (RhinoCommon): the application and its document, with only the members that the
// plug-in calls. Host.cs is the host program that loads the plug-in; Import.cs reads imported files.
using System.Text.RegularExpressions;
using Rhino.Display;
using Rhino.DocObjects;

namespace Rhino;

public static class RhinoApp
{
    public static Version Version { get; } = new(8, 0);

    /// <summary>The command line is standard output.</summary>
    public static void WriteLine(string message) => Console.WriteLine(message);

    /// <summary>Queues the call on the host's UI thread; with no host window running, calls it at once.</summary>
    public static void InvokeOnUiThread(Action method)
    {
        if (Host.Window is { IsHandleCreated: true } window)
        {
            window.BeginInvoke(method);
        }
        else
        {
            method();
        }
    }

    /// <summary>Runs <c>-_Import "file" _Enter</c> only; any other script, or a file it can't read, gives false.</summary>
    public static bool RunScript(string script, bool echo)
    {
        var import = Regex.Match(script, "^-_Import \"(.+)\" _Enter$");
        return import.Success && FileImport.Import(RhinoDoc.ActiveDoc, import.Groups[1].Value);
    }
}

public sealed class RhinoDoc
{
    private uint _undoRecords;

    private RhinoDoc() => Objects = new ObjectTable(Layers);

    public static RhinoDoc ActiveDoc { get; } = new();

    public LayerTable Layers { get; } = new();
    public ObjectTable Objects { get; }
    public MaterialTable Materials { get; } = new();
    public ViewTable Views { get; } = new();

    public uint BeginUndoRecord(string description) => ++_undoRecords;

    public bool EndUndoRecord(uint undoRecordSerialNumber) => true;
}
