// Stand-in for Rhino (RhinoCommon): layers, materials and objects, and the document's tables of them.
using System.Collections;
using Rhino.Display;
using Rhino.Geometry;

namespace Rhino.DocObjects;

public class Layer
{
    public string Name { get; set; } = "";
    public Guid Id { get; internal set; }
    public Guid ParentLayerId { get; set; }
    public int RenderMaterialIndex { get; set; } = -1;
    public bool IsDeleted { get; internal set; }
}

public class Material
{
    public string Name { get; set; } = "";
    public PhysicallyBasedMaterial? PhysicallyBased { get; private set; }

    public void ToPhysicallyBased() => PhysicallyBased ??= new PhysicallyBasedMaterial();
}

public class PhysicallyBasedMaterial
{
    public Color4f BaseColor { get; set; }
    public double Metallic { get; set; }
    public double Roughness { get; set; }
    public double Opacity { get; set; } = 1;
    public double OpacityIOR { get; set; } = 1;
}

public enum ObjectMaterialSource { MaterialFromLayer }

public class ObjectAttributes
{
    public string? Name { get; set; }
    public int LayerIndex { get; set; }
    public ObjectMaterialSource MaterialSource { get; set; }
}

/// <summary>An object of the document: its attributes and the extent of its geometry.</summary>
public class RhinoObject
{
    internal RhinoObject(ObjectAttributes attributes, BoundingBox extent)
    {
        Attributes = attributes;
        Extent = extent;
    }

    public Guid Id { get; } = Guid.NewGuid();
    public ObjectAttributes Attributes { get; }
    internal BoundingBox Extent { get; }

    public bool CommitChanges() => true;

    /// <summary>
    /// Gives 1 whatever on is and tracks no selection, where Rhino selects or unselects the object.
    /// </summary>
    public int Select(bool on) => 1;
}

public class LayerTable
{
    private readonly List<Layer> _layers = new() { new Layer { Name = "Default", Id = Guid.NewGuid() } };

    public int Count => _layers.Count;
    public Layer this[int index] => _layers[index];
    public int CurrentLayerIndex { get; private set; }

    /// <summary>
    /// Takes any index unchecked and always gives true, where Rhino gives false for an index that
    /// is not a usable layer.
    /// </summary>
    public bool SetCurrentLayerIndex(int layerIndex, bool quiet)
    {
        CurrentLayerIndex = layerIndex;
        return true;
    }

    public int FindByFullPath(string layerPath, int notFoundReturnValue)
    {
        var index = _layers.FindIndex(l => !l.IsDeleted && FullPath(l) == layerPath);
        return index < 0 ? notFoundReturnValue : index;
    }

    /// <summary>Gives the new layer's index, or -1 for a blank name or one that a live sibling already has.</summary>
    public int Add(Layer layer)
    {
        if (string.IsNullOrWhiteSpace(layer.Name) || _layers.Any(l => !l.IsDeleted
                && l.ParentLayerId == layer.ParentLayerId && l.Name.Equals(layer.Name, StringComparison.OrdinalIgnoreCase)))
        {
            return -1;
        }

        layer.Id = Guid.NewGuid();
        _layers.Add(layer);
        return _layers.Count - 1;
    }

    public bool Delete(int layerIndex, bool quiet)
    {
        _layers[layerIndex].IsDeleted = true;
        return true;
    }

    /// <summary>Parent names joined by "::", as Rhino writes layer paths.</summary>
    internal string FullPath(Layer layer)
    {
        var parent = layer.ParentLayerId == Guid.Empty ? null : _layers.Find(l => l.Id == layer.ParentLayerId);
        return parent is null ? layer.Name : FullPath(parent) + "::" + layer.Name;
    }
}

public class MaterialTable
{
    private readonly List<Material> _materials = new();

    internal Material this[int index] => _materials[index];

    /// <summary>
    /// ignoreDeletedMaterials is ignored; this table never deletes a material.
    /// </summary>
    public int Find(string materialName, bool ignoreDeletedMaterials) => _materials.FindIndex(m => m.Name == materialName);

    public int Add(Material material)
    {
        _materials.Add(material);
        return _materials.Count - 1;
    }
}

public class ObjectTable : IEnumerable<RhinoObject>
{
    private readonly List<RhinoObject> _objects = new();
    private readonly LayerTable _layers;

    internal ObjectTable(LayerTable layers) => _layers = layers;

    /// <summary>What an import adds: an object on the current layer.</summary>
    internal void Add(string name, BoundingBox extent) =>
        _objects.Add(new RhinoObject(new ObjectAttributes { Name = name, LayerIndex = _layers.CurrentLayerIndex }, extent));

    public bool Delete(Guid objectId, bool quiet) => _objects.RemoveAll(o => o.Id == objectId) > 0;

    /// <summary>Adds the transformed copy under a new id; deleteOriginal removes the original.</summary>
    public Guid Transform(Guid objectId, Transform xform, bool deleteOriginal)
    {
        var original = _objects.Find(o => o.Id == objectId);
        if (original is null)
        {
            return Guid.Empty;
        }

        var a = original.Attributes;
        var copy = new RhinoObject(
            new ObjectAttributes { Name = a.Name, LayerIndex = a.LayerIndex, MaterialSource = a.MaterialSource },
            original.Extent.Transform(xform));
        if (deleteOriginal)
        {
            _objects.Remove(original);
        }
        _objects.Add(copy);
        return copy.Id;
    }

    /// <summary>
    /// Always 0 and unselects nothing, where Rhino gives the number of objects it unselected.
    /// </summary>
    public int UnselectAll() => 0;

    public RhinoObject[] FindByLayer(Layer layer) => _objects.Where(o => _layers[o.Attributes.LayerIndex] == layer).ToArray();

    public IEnumerator<RhinoObject> GetEnumerator() => _objects.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
