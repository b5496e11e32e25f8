// Part of a stand-in for Rhino's RhinoCommon, used because Rhino is not available here:
// objects, attributes, layers, materials, Earth Anchor Point, views.
using System;
using System.Collections.Generic;
using System.Drawing;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;

namespace Rhino.DocObjects
{
    [Flags]
    public enum ObjectType : uint
    {
        None = 0, Point = 0x1, Curve = 0x4, Brep = 0x10, Mesh = 0x20, Light = 0x100,
        InstanceReference = 0x1000, TextDot = 0x2000, Grip = 0x4000, AnyObject = 0xFFFFFFFF
    }

    public enum ObjectMode
    {
        Normal, Hidden, Locked
    }

    public enum ObjectDecoration
    {
        None, StartArrowhead, EndArrowhead, BothArrowhead
    }

    public enum ObjectMaterialSource
    {
        MaterialFromLayer, MaterialFromObject, MaterialFromParent
    }

    public class ObjectAttributes
    {
        public string Name { get; set; }

        // -1 (the default) means the document's current layer when the object is added.
        public int LayerIndex { get; set; } = -1;

        public ObjectMode Mode { get; set; } = ObjectMode.Normal;
        public ObjectDecoration ObjectDecoration { get; set; } = ObjectDecoration.None;
        public ObjectMaterialSource MaterialSource { get; set; } = ObjectMaterialSource.MaterialFromLayer;
        public int MaterialIndex { get; set; } = -1;

        public ObjectAttributes Duplicate() => (ObjectAttributes)MemberwiseClone();
    }

    public class RhinoObject
    {
        int _selected;
        internal List<Mesh> RenderMeshes;

        internal RhinoObject(RhinoDoc doc, GeometryBase geometry, ObjectAttributes attributes)
        {
            Document = doc;
            Id = Guid.NewGuid();
            Geometry = geometry;
            Attributes = attributes;
        }

        public RhinoDoc Document { get; }
        public Guid Id { get; }
        public GeometryBase Geometry { get; }
        public ObjectAttributes Attributes { get; internal set; }
        internal bool IsDeleted { get; set; }

        public string Name
        {
            get => Attributes.Name;
            set => Attributes.Name = value;
        }

        public ObjectType ObjectType => Geometry?.ObjectType ?? ObjectType.None;
        public bool IsLocked => Attributes.Mode == ObjectMode.Locked;
        public bool IsHidden => Attributes.Mode == ObjectMode.Hidden;

        // 0 not selected, 1 selected, 2 selected persistently.
        public int IsSelected(bool checkSubObjects) => _selected;

        public int Select(bool on) => Select(on, true, true, false, false, false);

        // Selects or unselects; hidden and locked objects, and objects on a locked or hidden
        // layer (unless told to ignore that), can't be selected. Returns the new selection state.
        public int Select(bool on, bool syncHighlight, bool persistentSelect, bool ignoreGripsState, bool ignoreLayerLocking, bool ignoreLayerVisibility)
        {
            if (!on || IsDeleted || IsHidden || IsLocked)
            {
                _selected = 0;
                return 0;
            }
            var layer = Document.Layers.FindIndex(Attributes.LayerIndex);
            if (layer != null && ((layer.IsLocked && !ignoreLayerLocking) || (!layer.IsVisible && !ignoreLayerVisibility)))
                return _selected;
            _selected = persistentSelect ? 2 : 1;
            return _selected;
        }

        // Makes changes to Attributes and Geometry count: the layer index is checked again (an
        // invalid one becomes the current layer) and cached render meshes are dropped.
        public bool CommitChanges()
        {
            if (IsDeleted)
                return false;
            Document.Objects.ResolveLayer(Attributes);
            RenderMeshes = null;
            if (IsHidden || IsLocked)
                _selected = 0;
            return true;
        }

        // A mesh object returns its mesh; others the render meshes made by CreateMeshes.
        public Mesh[] GetMeshes(MeshType meshType)
        {
            if (Geometry is Mesh mesh)
                return new[] { mesh };
            return RenderMeshes?.ToArray() ?? new Mesh[0];
        }

        // Builds render meshes for breps (their faces); returns how many exist.
        public int CreateMeshes(MeshType meshType, MeshingParameters parameters, bool ignoreCustomParameters)
        {
            if (Geometry is Brep brep)
                RenderMeshes = new List<Mesh> { brep.ToMesh() };
            return RenderMeshes?.Count ?? 0;
        }

        // The material that applies by the attributes' MaterialSource (layer or object), as a copy
        // of the document's material; a new Material with MaterialIndex -1 when there is none.
        public Material GetMaterial(bool frontMaterial)
        {
            int index = Attributes.MaterialSource == ObjectMaterialSource.MaterialFromObject
                ? Attributes.MaterialIndex
                : Document.Layers.FindIndex(Attributes.LayerIndex)?.RenderMaterialIndex ?? -1;
            return Document.Materials[index] ?? new Material();
        }
    }

    public class ObjRef
    {
        readonly RhinoObject _object;

        public ObjRef(RhinoObject rhinoObject)
        {
            _object = rhinoObject;
        }

        public Guid ObjectId => _object?.Id ?? Guid.Empty;
        public RhinoObject Object() => _object;
        public GeometryBase Geometry() => _object?.Geometry;
        public Rhino.Geometry.Curve Curve() => Geometry() as Rhino.Geometry.Curve;
        public Rhino.Geometry.Point Point() => Geometry() as Rhino.Geometry.Point;
    }

    public class ObjectEnumeratorSettings
    {
        public bool NormalObjects { get; set; } = true;
        public bool LockedObjects { get; set; } = true;
        public bool HiddenObjects { get; set; } = false;
        public bool IncludeLights { get; set; } = false;
        public bool IncludeGrips { get; set; } = false;

        // All stand-in objects are active (not reference) objects, so this never excludes one.
        public bool ReferenceObjects { get; set; } = true;

        public bool SelectedObjectsFilter { get; set; } = false;

        // -1: every layer.
        public int LayerIndexFilter { get; set; } = -1;

        public ObjectType ObjectTypeFilter { get; set; } = ObjectType.AnyObject;
    }

    public class Layer
    {
        internal LayerTable Table;

        public string Name { get; set; } = "";
        public int Index { get; internal set; } = -1;
        public Guid Id { get; set; }
        public Guid ParentLayerId { get; set; }
        public Color Color { get; set; } = Color.Black;
        public bool IsLocked { get; set; }
        public bool IsVisible { get; set; } = true;
        public int RenderMaterialIndex { get; set; } = -1;
        public bool IsDeleted { get; internal set; }

        // Parent names and this name joined with "::".
        public string FullPath
        {
            get
            {
                var names = new List<string> { Name };
                var parentId = ParentLayerId;
                for (int depth = 0; parentId != Guid.Empty && Table != null && depth < 64; depth++)
                {
                    var parent = Table.FindId(parentId);
                    if (parent == null)
                        break;
                    names.Insert(0, parent.Name);
                    parentId = parent.ParentLayerId;
                }
                return string.Join("::", names);
            }
        }

        internal Layer Copy() => (Layer)MemberwiseClone();
    }

    public class Material
    {
        internal MaterialTable Table;

        public string Name { get; set; } = "";
        public Color DiffuseColor { get; set; } = Color.FromArgb(255, 255, 255);
        public Color SpecularColor { get; set; } = Color.FromArgb(255, 255, 255);
        public double Transparency { get; set; }
        public int MaterialIndex { get; internal set; } = -1;

        // A new default material each time, not in any document (MaterialIndex -1).
        public static Material DefaultMaterial => new Material();

        // Writes this copy back into its document's material table slot.
        public bool CommitChanges() => Table != null && Table.Replace(this);

        internal Material Copy(MaterialTable table, int index)
        {
            var copy = (Material)MemberwiseClone();
            copy.Table = table;
            copy.MaterialIndex = index;
            return copy;
        }
    }

    // The document's geographic anchor. Elevation is in meters. GetModelToEarthTransform is a
    // linear (local tangent plane) approximation: good near the base point, not across continents.
    public class EarthAnchorPoint
    {
        const double MetersPerDegree = 111319.49;
        double _latitude;
        double _longitude;
        bool _locationSet;

        public double EarthBasepointLatitude
        {
            get => _latitude;
            set
            {
                _latitude = value;
                _locationSet |= RhinoMath.IsValidDouble(value);
            }
        }

        public double EarthBasepointLongitude
        {
            get => _longitude;
            set
            {
                _longitude = value;
                _locationSet |= RhinoMath.IsValidDouble(value);
            }
        }

        public double EarthBasepointElevation { get; set; }
        public Point3d ModelBasePoint { get; set; } = Point3d.Origin;
        public Vector3d ModelNorth { get; set; } = Vector3d.YAxis;
        public Vector3d ModelEast { get; set; } = Vector3d.XAxis;

        // True once latitude or longitude was given a valid value.
        public bool EarthLocationIsSet() => _locationSet;

        // Plane at ModelBasePoint whose Y axis is the unitized model north and whose X axis is
        // east (north × world Z); modelNorth receives the unitized north.
        public Plane GetEarthAnchorPlane(out Vector3d modelNorth)
        {
            var north = ModelNorth;
            if (!north.Unitize())
                north = Vector3d.YAxis;
            var east = Vector3d.CrossProduct(north, Vector3d.ZAxis);
            if (!east.Unitize())
            {
                east = ModelEast;
                if (!east.Unitize())
                    east = Vector3d.XAxis;
            }
            modelNorth = north;
            return new Plane(ModelBasePoint, east, north);
        }

        // Maps a model point in modelUnits to (longitude, latitude, elevation in
        // meters): to meters, minus the base point, turned so model north is +Y, then
        // 111319.49 m per degree of latitude and 111319.49·cos(latitude) m per degree of longitude.
        public Transform GetModelToEarthTransform(UnitSystem modelUnits)
        {
            double scale = RhinoMath.UnitScale(modelUnits, UnitSystem.Meters);
            var plane = GetEarthAnchorPlane(out _);
            var origin = (Vector3d)ModelBasePoint;
            double cos = Math.Max(1e-9, Math.Cos(RhinoMath.ToRadians(_latitude)));
            var rows = new[]
            {
                (plane.XAxis, scale / (MetersPerDegree * cos), _longitude),
                (plane.YAxis, scale / MetersPerDegree, _latitude),
                (plane.ZAxis, scale, EarthBasepointElevation)
            };
            var m = Transform.Identity.ToArray();
            for (int r = 0; r < 3; r++)
            {
                var (axis, factor, offset) = rows[r];
                m[r * 4] = axis.X * factor;
                m[r * 4 + 1] = axis.Y * factor;
                m[r * 4 + 2] = axis.Z * factor;
                m[r * 4 + 3] = offset - factor * (axis * origin);
            }
            return Transform.FromArray(m);
        }

        internal EarthAnchorPoint Duplicate() => (EarthAnchorPoint)MemberwiseClone();
    }

    public class ViewportInfo
    {
        public ViewportInfo()
        {
        }

        internal ViewportInfo(ViewportInfo other)
        {
            CameraLocation = other.CameraLocation;
            TargetPoint = other.TargetPoint;
            Camera35mmLensLength = other.Camera35mmLensLength;
        }

        // Defaults to a camera 100 units above the origin, looking at the origin.
        public Point3d CameraLocation { get; private set; } = new Point3d(0, 0, 100);

        public Point3d TargetPoint { get; set; } = Point3d.Origin;
        public double Camera35mmLensLength { get; set; } = 50.0;

        public bool SetCameraLocation(Point3d location)
        {
            if (!location.IsValid)
                return false;
            CameraLocation = location;
            return true;
        }
    }

    public class ViewInfo
    {
        public ViewInfo()
        {
        }

        internal ViewInfo(ViewInfo other)
        {
            Name = other.Name;
            Viewport = new ViewportInfo(other.Viewport);
        }

        public string Name { get; set; } = "";
        public ViewportInfo Viewport { get; } = new ViewportInfo();
    }
}
