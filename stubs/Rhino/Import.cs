// Stand-in for Rhino's file import: reads a .glb, a .step or a .3dm just far enough to add one object a
// part, with its name and extent, on the current layer. Nothing is meshed or drawn.
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Rhino.Geometry;

namespace Rhino;

internal static class FileImport
{
    /// <summary>False for a file it can't read.</summary>
    public static bool Import(RhinoDoc doc, string path)
    {
        List<(string Name, BoundingBox Extent)> parts;
        try
        {
            var bytes = File.ReadAllBytes(path);
            parts = Path.GetExtension(path).ToLowerInvariant() switch
            {
                ".glb" => ReadGlb(bytes),
                ".step" => ReadStep(Encoding.ASCII.GetString(bytes)),
                ".3dm" when Encoding.ASCII.GetString(bytes).StartsWith("3D Geometry File Format ") => new() { ("", default) },
                _ => throw new InvalidDataException("Not a file this import reads: " + path),
            };
        }
        catch (Exception)
        {
            return false;
        }

        foreach (var (name, extent) in parts)
        {
            doc.Objects.Add(name, extent);
        }
        return true;
    }

    /// <summary>
    /// Binary glTF: one part per node with a mesh, its extent from the POSITION accessors' min and max, in metres as
    /// glTF stores them, converted to the document's millimetres.
    /// </summary>
    private static List<(string, BoundingBox)> ReadGlb(byte[] bytes)
    {
        if (Encoding.ASCII.GetString(bytes, 0, 4) != "glTF" || Encoding.ASCII.GetString(bytes, 16, 4) != "JSON")
        {
            throw new InvalidDataException("Not a binary glTF file.");
        }

        using var json = JsonDocument.Parse(new ReadOnlyMemory<byte>(bytes, 20, BitConverter.ToInt32(bytes, 12)));
        var root = json.RootElement;
        var parts = new List<(string, BoundingBox)>();
        foreach (var node in root.GetProperty("nodes").EnumerateArray())
        {
            if (!node.TryGetProperty("mesh", out var mesh))
            {
                continue;
            }

            var extent = default(BoundingBox);
            foreach (var primitive in root.GetProperty("meshes")[mesh.GetInt32()].GetProperty("primitives").EnumerateArray())
            {
                var accessor = root.GetProperty("accessors")[primitive.GetProperty("attributes").GetProperty("POSITION").GetInt32()];
                extent = extent.Union(Point(accessor.GetProperty("min"))).Union(Point(accessor.GetProperty("max")));
            }
            parts.Add((node.TryGetProperty("name", out var name) ? name.GetString() ?? "" : "", extent));
        }
        return parts;

        static Point3d Point(JsonElement xyz) => new(xyz[0].GetDouble() * 1000, xyz[1].GetDouble() * 1000, xyz[2].GetDouble() * 1000);
    }

    /// <summary>ISO-10303-21 text: one part per MANIFOLD_SOLID_BREP, named by its label; each gets the extent of the file's points.</summary>
    private static List<(string, BoundingBox)> ReadStep(string text)
    {
        if (!text.StartsWith("ISO-10303-21;"))
        {
            throw new InvalidDataException("Not a STEP file.");
        }

        var extent = default(BoundingBox);
        foreach (Match point in Regex.Matches(text, @"CARTESIAN_POINT\('[^']*',\(([^,)]+),([^,)]+),([^,)]+)\)\)"))
        {
            double At(int group) => double.Parse(point.Groups[group].Value, CultureInfo.InvariantCulture);
            extent = extent.Union(new Point3d(At(1), At(2), At(3)));
        }
        return Regex.Matches(text, @"MANIFOLD_SOLID_BREP\('([^']*)'").Cast<Match>().Select(m => (m.Groups[1].Value, extent)).ToList();
    }
}
