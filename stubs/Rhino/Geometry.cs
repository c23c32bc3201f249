// Stand-in for Rhino (RhinoCommon): points, the one transform the plug-in uses, and extents.
namespace Rhino.Geometry;

public readonly struct Point3d
{
    public Point3d(double x, double y, double z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public static Point3d Origin => new(0, 0, 0);

    public double X { get; }
    public double Y { get; }
    public double Z { get; }

    public override string ToString() => FormattableString.Invariant($"{X:0.###},{Y:0.###},{Z:0.###}");
}

/// <summary>Uniform scaling about a point.</summary>
public readonly struct Transform
{
    private readonly Point3d _anchor;
    private readonly double _factor;

    private Transform(Point3d anchor, double factor)
    {
        _anchor = anchor;
        _factor = factor;
    }

    public static Transform Scale(Point3d anchor, double scaleFactor) => new(anchor, scaleFactor);

    internal Point3d Apply(Point3d p) =>
        new(_anchor.X + (p.X - _anchor.X) * _factor, _anchor.Y + (p.Y - _anchor.Y) * _factor, _anchor.Z + (p.Z - _anchor.Z) * _factor);
}

/// <summary>The extent of an object's geometry; the default one is empty.</summary>
internal readonly struct BoundingBox
{
    private BoundingBox(Point3d min, Point3d max)
    {
        Min = min;
        Max = max;
        IsValid = true;
    }

    public Point3d Min { get; }
    public Point3d Max { get; }
    public bool IsValid { get; }

    /// <summary>
    /// Returns the grown box, where Rhino's Union changes the box in place.
    /// </summary>
    public BoundingBox Union(Point3d p) => IsValid
        ? new(new(Math.Min(Min.X, p.X), Math.Min(Min.Y, p.Y), Math.Min(Min.Z, p.Z)),
              new(Math.Max(Max.X, p.X), Math.Max(Max.Y, p.Y), Math.Max(Max.Z, p.Z)))
        : new(p, p);

    /// <summary>
    /// Also returns a new box; Rhino's Transform changes the box in place and gives a bool.
    /// </summary>
    public BoundingBox Transform(Transform xform) => IsValid ? default(BoundingBox).Union(xform.Apply(Min)).Union(xform.Apply(Max)) : this;

    public override string ToString() => IsValid ? $"({Min}) to ({Max})" : "none";
}
