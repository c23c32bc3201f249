// Stand-in for Rhino (RhinoCommon): colours, display modes, and the four standard views. Nothing is
// rendered: a capture is a plain bitmap of the viewport's size.
using System.Drawing;

namespace Rhino.Display;

public readonly struct Color4f
{
    public Color4f(float red, float green, float blue, float alpha)
    {
        R = red;
        G = green;
        B = blue;
        A = alpha;
    }

    public float R { get; }
    public float G { get; }
    public float B { get; }
    public float A { get; }
}

public class DisplayModeDescription
{
    private static readonly DisplayModeDescription[] Modes = { new("Wireframe"), new("Shaded") };

    private DisplayModeDescription(string englishName) => EnglishName = englishName;

    public string EnglishName { get; }
    public Guid Id { get; } = Guid.NewGuid();

    public static DisplayModeDescription? FindByName(string englishName) => Array.Find(Modes, m => m.EnglishName == englishName);
}

public class RhinoViewport
{
    internal RhinoViewport(string name) => Name = name;

    public string Name { get; }
    public DisplayModeDescription DisplayMode { get; set; } = DisplayModeDescription.FindByName("Wireframe")!;
    internal Size Size { get; } = new(800, 600);

    /// <summary>
    /// Always true and moves nothing, where Rhino zooms the viewport to the selected objects and
    /// reports whether it could.
    /// </summary>
    public bool ZoomExtentsSelected() => true;
}

public class RhinoView
{
    internal RhinoView(string name) => ActiveViewport = new RhinoViewport(name);

    public RhinoViewport ActiveViewport { get; }

    public Bitmap CaptureToBitmap() => new(ActiveViewport.Size.Width, ActiveViewport.Size.Height);
}

public class ViewTable
{
    private readonly RhinoView[] _views = { new("Top"), new("Front"), new("Right"), new("Perspective") };

    public RhinoView ActiveView => _views[3];

    public RhinoView[] GetViewList(bool includeStandardViews, bool includePageViews) =>
        includeStandardViews ? (RhinoView[])_views.Clone() : new RhinoView[0];

    /// <summary>
    /// Empty here; in Rhino it redraws the views.
    /// </summary>
    public void Redraw()
    {
    }
}
