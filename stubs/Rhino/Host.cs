// Stand-in for Rhino: the host program, which is the start. Given the plug-in assembly, it does what Rhino
// does: creates the plug-in's PlugIn class and calls OnLoad, registers its commands by EnglishName, opens
// the main window (panels dock there) and reads a command line on stdin. Its own commands: List,
// ClosePanel, and Page (the panel page's side; see CoreWebView2.PageSide).
using System.Drawing;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Rhino.Commands;
using Rhino.PlugIns;
using Rhino.UI;

namespace Rhino;

internal static class Host
{
    private static readonly Dictionary<string, Command> Commands = new(StringComparer.OrdinalIgnoreCase);

    internal static Form? Window { get; private set; }

    [STAThread]
    private static void Main(string[] args)
    {
        Console.SetOut(new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true });
        var types = Assembly.LoadFrom(args[0]).GetTypes().Where(t => !t.IsAbstract).ToList();
        foreach (var type in types.Where(typeof(PlugIn).IsAssignableFrom))
        {
            var error = "";
            var code = ((PlugIn)Activator.CreateInstance(type)).Load(ref error);
            RhinoApp.WriteLine($"{type.Name}: OnLoad {code} {error}".TrimEnd());
        }
        foreach (var type in types.Where(typeof(Command).IsAssignableFrom))
        {
            var command = (Command)Activator.CreateInstance(type);
            Commands[command.EnglishName] = command;
        }
        RhinoApp.WriteLine($"Panels: {string.Join(", ", Panels.Captions)}. Commands: {string.Join(", ", Commands.Keys)}; List, ClosePanel, Page.");

        // Only a label stands where Rhino draws its four viewports.
        var window = new Form { Text = "Rhino (stand-in)", ClientSize = new Size(1100, 650) };
        window.Controls.Add(new Label { Dock = DockStyle.Fill, Text = "Top | Front | Right | Perspective", TextAlign = ContentAlignment.MiddleCenter });
        window.Controls.Add(Panels.Dock);
        window.Shown += (_, _) => new Thread(ReadCommandLine) { IsBackground = true }.Start();
        Window = window;
        Application.Run(window);
    }

    /// <summary>Each line runs on the UI thread, as Rhino runs a command; end of input closes the window.</summary>
    private static void ReadCommandLine()
    {
        string? line;
        while ((line = Console.ReadLine()) is not null)
        {
            var text = line.Trim();
            if (text.Length > 0)
            {
                Window!.Invoke(new Action(() => Run(text)));
            }
        }
        Window!.BeginInvoke(new Action(Window.Close));
    }

    private static void Run(string line)
    {
        // At most three words; a command receives none of them, where in Rhino words typed after a
        // command's name go on to answer its prompts.
        var words = line.Split(new[] { ' ' }, 3);
        if (Commands.TryGetValue(words[0], out var command))
        {
            RhinoApp.WriteLine($"{command.EnglishName}: {command.Run(RhinoDoc.ActiveDoc)}");
        }
        else if (words[0] == "List")
        {
            List(RhinoDoc.ActiveDoc);
        }
        else if (words[0] == "ClosePanel")
        {
            Panels.CloseAll();
        }
        else if (words[0] == "Page" && words.Length == 3)
        {
            var page = Panels.OpenControls.Select(FindWebView).FirstOrDefault(v => v?.CoreWebView2 is not null)?.CoreWebView2;
            if (page is null)
            {
                RhinoApp.WriteLine("Page: no panel page is open");
            }
            else
            {
                page.PageSide(words[1], words[2]);
            }
        }
        else
        {
            RhinoApp.WriteLine("Unknown command: " + line);
        }
    }

    private static WebView2? FindWebView(Control control) =>
        control as WebView2 ?? control.Controls.Cast<Control>().Select(FindWebView).FirstOrDefault(v => v is not null);

    private static void List(RhinoDoc doc)
    {
        for (int i = 0; i < doc.Layers.Count; i++)
        {
            var layer = doc.Layers[i];
            if (!layer.IsDeleted)
            {
                var material = layer.RenderMaterialIndex < 0 ? "none" : doc.Materials[layer.RenderMaterialIndex].Name;
                RhinoApp.WriteLine($"Layer \"{doc.Layers.FullPath(layer)}\" material {material}");
            }
        }
        foreach (var o in doc.Objects)
        {
            RhinoApp.WriteLine($"Object \"{o.Attributes.Name}\" layer \"{doc.Layers.FullPath(doc.Layers[o.Attributes.LayerIndex])}\" extent {o.Extent}");
        }
        RhinoApp.WriteLine($"{doc.Objects.Count()} object(s)");
    }
}
