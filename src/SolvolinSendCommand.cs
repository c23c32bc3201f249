/*
 * Captures the active viewport as a PNG and sends it, as a base64 data URL with the viewport name,
 * to the panel page in a 'solvolin:rhino-reference' event. The view is checked before the panel,
 * so a missing view fails even when the panel is closed.
 */
using System;
using System.IO;
using System.Text.Json;
using Rhino;
using Rhino.Commands;
using Rhino.UI;

namespace ObveZo;

/// <summary>
/// Sends a capture of the active viewport to the Solvolin panel as its
/// reference image for the next build.
/// </summary>
public class SolvolinSendCommand : Command
{
    public override string EnglishName => "SolvolinSend";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        var view = doc.Views.ActiveView;
        if (view is null)
        {
            RhinoApp.WriteLine("Solvolin: no active viewport to capture.");
            return Result.Failure;
        }

        if (!PanelChannel.IsOpen)
        {
            Panels.OpenPanel(SolvolinPlugin.PanelId);
            RhinoApp.WriteLine("Solvolin: opening the panel — run SolvolinSend again once it has loaded.");
            return Result.Cancel;
        }

        using var bitmap = view.CaptureToBitmap();
        if (bitmap is null)
        {
            RhinoApp.WriteLine("Solvolin: viewport capture failed.");
            return Result.Failure;
        }

        byte[] png;
        using (var ms = new MemoryStream())
        {
            bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
            // ToArray copies the bytes out, so png outlives the stream.
            png = ms.ToArray();
        }

        // Serialized JSON is also a valid JavaScript object literal, so it is spliced into the
        // script as is; a viewport named Top gives "Top viewport".
        var detailJson = JsonSerializer.Serialize(new
        {
            imageDataUrl = "data:image/png;base64," + Convert.ToBase64String(png),
            viewport = view.ActiveViewport.Name + " viewport",
        });

        var script = "window.dispatchEvent(new CustomEvent('solvolin:rhino-reference', { detail: " + detailJson + " }));";
        // The returned task is not awaited, so the next line prints without waiting for the
        // script.
        PanelChannel.ExecuteScript(script);
        RhinoApp.WriteLine("Solvolin: viewport sent to the panel — it will guide the next build as the reference image.");
        return Result.Success;
    }
}
