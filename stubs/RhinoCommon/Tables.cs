// Part of a stand-in for Rhino's RhinoCommon, used because Rhino is not available here:
// the document's tables, in memory.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Render;

namespace Rhino.DocObjects.Tables
{
    public class ObjectTable : IEnumerable<RhinoObject>
    {
        readonly RhinoDoc _doc;
        readonly List<RhinoObject> _objects = new List<RhinoObject>();

        internal ObjectTable(RhinoDoc doc)
        {
            _doc = doc;
        }

        public int Count => _objects.Count;

        // Adds a copy of the geometry with a copy of the attributes; a missing, negative or unknown
        // layer index puts the object on the current layer. Guid.Empty when there is no geometry.
        public Guid Add(GeometryBase geometry, ObjectAttributes attributes = null)
        {
            if (geometry == null)
                return Guid.Empty;
            var attrs = attributes?.Duplicate() ?? _doc.CreateDefaultAttributes();
            ResolveLayer(attrs);
            var obj = new RhinoObject(_doc, geometry.Duplicate(), attrs);
            _objects.Add(obj);
            return obj.Id;
        }

        public Guid AddMesh(Mesh mesh, ObjectAttributes attributes = null) => Add(mesh, attributes);
        public Guid AddCurve(Curve curve, ObjectAttributes attributes = null) => Add(curve, attributes);
        public Guid AddPoint(Point3d point, ObjectAttributes attributes = null) => Add(new Point(point), attributes);

        public Guid AddPolyline(IEnumerable<Point3d> points, ObjectAttributes attributes = null) =>
            points == null ? Guid.Empty : Add(new PolylineCurve(points), attributes);

        internal void ResolveLayer(ObjectAttributes attributes)
        {
            if (_doc.Layers.FindIndex(attributes.LayerIndex) == null)
                attributes.LayerIndex = _doc.Layers.CurrentLayerIndex;
        }

        public RhinoObject FindId(Guid id) => _objects.FirstOrDefault(o => o.Id == id);

        public bool Delete(Guid objectId, bool quiet) => Delete(FindId(objectId), quiet);

        // Fails for objects not in this document and for locked objects.
        public bool Delete(RhinoObject obj, bool quiet)
        {
            if (obj == null || !_objects.Contains(obj))
                return false;
            if (obj.IsLocked)
            {
                if (!quiet)
                    RhinoApp.WriteLine("Locked objects can't be deleted.");
                return false;
            }
            obj.Select(false);
            obj.IsDeleted = true;
            _objects.Remove(obj);
            return true;
        }

        // deleteOriginal: the object's geometry is transformed in place and keeps its id;
        // otherwise a transformed copy is added. Guid.Empty for unknown or locked objects.
        public Guid Transform(Guid objectId, Transform xform, bool deleteOriginal)
        {
            var obj = FindId(objectId);
            if (obj == null || obj.IsLocked)
                return Guid.Empty;
            if (!deleteOriginal)
            {
                var copy = obj.Geometry.Duplicate();
                return copy.Transform(xform) ? Add(copy, obj.Attributes) : Guid.Empty;
            }
            if (!obj.Geometry.Transform(xform))
                return Guid.Empty;
            obj.RenderMeshes = null;
            return obj.Id;
        }

        public bool ModifyAttributes(RhinoObject obj, ObjectAttributes newAttributes, bool quiet)
        {
            if (obj == null || newAttributes == null || !_objects.Contains(obj))
                return false;
            obj.Attributes = newAttributes.Duplicate();
            return obj.CommitChanges();
        }

        // Returns how many objects were unselected.
        public int UnselectAll()
        {
            int count = 0;
            foreach (var obj in _objects.Where(o => o.IsSelected(false) != 0))
            {
                obj.Select(false);
                count++;
            }
            return count;
        }

        // Returns how many of the objects ended in the requested state.
        public int Select(IEnumerable<Guid> objectIds, bool select)
        {
            int count = 0;
            foreach (var id in objectIds ?? Enumerable.Empty<Guid>())
            {
                var obj = FindId(id);
                if (obj != null && (obj.Select(select) != 0) == select)
                    count++;
            }
            return count;
        }

        public IEnumerable<RhinoObject> GetSelectedObjects(bool includeLights, bool includeGrips) =>
            GetObjectList(new ObjectEnumeratorSettings
            {
                SelectedObjectsFilter = true,
                IncludeLights = includeLights,
                IncludeGrips = includeGrips,
                HiddenObjects = true
            });

        // A snapshot of the matching objects, so the caller may add or delete while iterating.
        public IEnumerable<RhinoObject> GetObjectList(ObjectEnumeratorSettings settings)
        {
            settings = settings ?? new ObjectEnumeratorSettings();
            var typeFilter = settings.ObjectTypeFilter;
            return _objects.Where(o =>
                (o.IsLocked ? settings.LockedObjects : o.IsHidden ? settings.HiddenObjects : settings.NormalObjects)
                && (settings.LayerIndexFilter < 0 || o.Attributes.LayerIndex == settings.LayerIndexFilter)
                && (typeFilter == ObjectType.None || (typeFilter & o.ObjectType) != 0)
                && (settings.IncludeLights || o.ObjectType != ObjectType.Light)
                && (settings.IncludeGrips || o.ObjectType != ObjectType.Grip)
                && (!settings.SelectedObjectsFilter || o.IsSelected(false) != 0)).ToArray();
        }

        internal bool AnyOnLayer(int layerIndex) => _objects.Any(o => o.Attributes.LayerIndex == layerIndex);

        public IEnumerator<RhinoObject> GetEnumerator() => ((IEnumerable<RhinoObject>)_objects.ToArray()).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class LayerTable : IEnumerable<Layer>
    {
        readonly RhinoDoc _doc;
        readonly List<Layer> _layers = new List<Layer>();

        internal LayerTable(RhinoDoc doc)
        {
            _doc = doc;
        }

        // Number of slots, deleted layers included, as indices never shift.
        public int Count => _layers.Count;

        public int CurrentLayerIndex { get; private set; }

        // The stored layer (IsDeleted tells a deleted one); null outside the table.
        public Layer this[int index] => index >= 0 && index < _layers.Count ? _layers[index] : null;

        // Stores a copy and returns its index; -1 for an empty name, an unknown parent, or a name
        // already used by a sibling (ignoring case).
        public int Add(Layer layer)
        {
            if (layer == null || string.IsNullOrWhiteSpace(layer.Name))
                return -1;
            if (layer.ParentLayerId != Guid.Empty && FindId(layer.ParentLayerId) == null)
                return -1;
            if (this.Any(l => l.ParentLayerId == layer.ParentLayerId && string.Equals(l.Name, layer.Name, StringComparison.OrdinalIgnoreCase)))
                return -1;
            var copy = layer.Copy();
            copy.Table = this;
            copy.Index = _layers.Count;
            copy.IsDeleted = false;
            if (copy.Id == Guid.Empty || _layers.Any(l => l.Id == copy.Id))
                copy.Id = Guid.NewGuid();
            _layers.Add(copy);
            return copy.Index;
        }

        public int Add(string layerName, System.Drawing.Color layerColor) => Add(new Layer { Name = layerName, Color = layerColor });

        public Layer FindIndex(int index)
        {
            var layer = this[index];
            return layer == null || layer.IsDeleted ? null : layer;
        }

        public Layer FindId(Guid id) => this.FirstOrDefault(l => l.Id == id);

        // Looks a layer up by "Parent::Child" path, ignoring case.
        public int FindByFullPath(string layerPath, int notFoundReturnValue)
        {
            var layer = this.FirstOrDefault(l => string.Equals(l.FullPath, layerPath, StringComparison.OrdinalIgnoreCase));
            return layer?.Index ?? notFoundReturnValue;
        }

        public bool SetCurrentLayerIndex(int layerIndex, bool quiet)
        {
            if (FindIndex(layerIndex) == null)
                return false;
            CurrentLayerIndex = layerIndex;
            return true;
        }

        // Fails for the current layer, a layer with objects or with sublayers, or a deleted one.
        public bool Delete(int layerIndex, bool quiet)
        {
            var layer = FindIndex(layerIndex);
            string reason = layer == null ? "no such layer"
                : layerIndex == CurrentLayerIndex ? "it is the current layer"
                : _doc.Objects.AnyOnLayer(layerIndex) ? "it has objects"
                : this.Any(l => l.ParentLayerId == layer.Id) ? "it has sublayers"
                : null;
            if (reason != null)
            {
                if (!quiet)
                    RhinoApp.WriteLine($"Layer {layerIndex} can't be deleted: {reason}.");
                return false;
            }
            layer.IsDeleted = true;
            return true;
        }

        public IEnumerator<Layer> GetEnumerator() => _layers.Where(l => !l.IsDeleted).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class MaterialTable : IEnumerable<Material>
    {
        readonly List<Material> _materials = new List<Material>();

        public int Count => _materials.Count;

        // A copy of the stored material (CommitChanges writes it back); null outside the table.
        public Material this[int index] =>
            index >= 0 && index < _materials.Count ? _materials[index].Copy(this, index) : null;

        // Stores a copy and returns its index; the argument itself is not changed.
        public int Add(Material material)
        {
            int index = _materials.Count;
            _materials.Add((material ?? new Material()).Copy(this, index));
            return index;
        }

        // Index of the first material with this name (ignoring case), or -1.
        public int Find(string materialName, bool ignoreDeletedMaterials) =>
            _materials.FindIndex(m => string.Equals(m.Name, materialName, StringComparison.OrdinalIgnoreCase));

        internal bool Replace(Material material)
        {
            int index = material.MaterialIndex;
            if (index < 0 || index >= _materials.Count)
                return false;
            _materials[index] = material.Copy(this, index);
            return true;
        }

        public IEnumerator<Material> GetEnumerator() =>
            Enumerable.Range(0, _materials.Count).Select(i => this[i]).ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class RenderMaterialTable : IEnumerable<RenderMaterial>
    {
        readonly List<RenderMaterial> _items = new List<RenderMaterial>();

        public int Count => _items.Count;

        public bool Add(RenderMaterial material)
        {
            if (material == null || _items.Contains(material))
                return false;
            _items.Add(material);
            return true;
        }

        public IEnumerator<RenderMaterial> GetEnumerator() => _items.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class NamedViewTable : IEnumerable<ViewInfo>
    {
        readonly List<ViewInfo> _views = new List<ViewInfo>();

        public int Count => _views.Count;
        public ViewInfo this[int index] => _views[index];

        // Stores a copy of the view; returns its index.
        public int Add(ViewInfo view)
        {
            if (view == null)
                return -1;
            _views.Add(new ViewInfo(view));
            return _views.Count - 1;
        }

        public IEnumerator<ViewInfo> GetEnumerator() => _views.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class StringTable
    {
        readonly Dictionary<string, string> _values = new Dictionary<string, string>();

        public int Count => _values.Count;

        // Stores the value under the key and returns the previous value (or null).
        public string SetString(string key, string value)
        {
            _values.TryGetValue(key, out var previous);
            _values[key] = value;
            return previous;
        }

        public string GetValue(string key) => key != null && _values.TryGetValue(key, out var value) ? value : null;
    }

    public class ViewTable
    {
        internal ViewTable(RhinoDoc doc)
        {
            ActiveView = new RhinoView(doc);
        }

        public RhinoView ActiveView { get; }

        // Draws every enabled display conduit into the active view, i.e. onto the command line.
        public void Redraw()
        {
            DisplayConduit.DrawAll(ActiveView);
        }
    }
}
