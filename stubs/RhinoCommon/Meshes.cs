// Part of a stand-in for Rhino's RhinoCommon, used because Rhino is not available here:
// meshes, box breps, block instances and mass properties.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Rhino.DocObjects;

namespace Rhino.Geometry
{
    public enum MeshType
    {
        Default, Render, Analysis, Preview, Any
    }

    /// <summary>
    /// The stub class carries no settings, unlike RhinoCommon's MeshingParameters, which holds
    /// density, angle and edge-length values that change the meshes produced.
    /// </summary>
    public class MeshingParameters
    {
        public static MeshingParameters Default => new MeshingParameters();
    }

    public struct MeshFace
    {
        public MeshFace(int a, int b, int c) : this(a, b, c, c)
        {
        }

        public MeshFace(int a, int b, int c, int d)
        {
            A = a;
            B = b;
            C = c;
            D = d;
        }

        public int A { get; set; }
        public int B { get; set; }
        public int C { get; set; }
        public int D { get; set; }
        public bool IsTriangle => C == D;
        public bool IsQuad => C != D;
    }

    public class MeshVertexList : IEnumerable<Point3f>
    {
        readonly List<Point3f> _items = new List<Point3f>();

        public int Count => _items.Count;

        public Point3f this[int index]
        {
            get => _items[index];
            set => _items[index] = value;
        }

        public int Add(double x, double y, double z) => Add(new Point3f((float)x, (float)y, (float)z));
        public int Add(Point3d vertex) => Add(vertex.X, vertex.Y, vertex.Z);

        public int Add(Point3f vertex)
        {
            _items.Add(vertex);
            return _items.Count - 1;
        }

        public Point3d[] ToPoint3dArray() => _items.Select(p => (Point3d)p).ToArray();
        public IEnumerator<Point3f> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class MeshFaceList : IEnumerable<MeshFace>
    {
        readonly List<MeshFace> _items = new List<MeshFace>();

        public int Count => _items.Count;
        public MeshFace this[int index] => _items[index];
        public int AddFace(int a, int b, int c) => AddFace(new MeshFace(a, b, c));
        public int AddFace(int a, int b, int c, int d) => AddFace(new MeshFace(a, b, c, d));

        public int AddFace(MeshFace face)
        {
            _items.Add(face);
            return _items.Count - 1;
        }

        public IEnumerator<MeshFace> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// The stub mesh holds only vertices and faces. RhinoCommon's Mesh also carries vertex normals,
    /// face normals, colours and texture coordinates, which Append, Duplicate and Transform there
    /// handle along with the vertices.
    /// </summary>
    public class Mesh : GeometryBase
    {
        public MeshVertexList Vertices { get; } = new MeshVertexList();
        public MeshFaceList Faces { get; } = new MeshFaceList();
        public override ObjectType ObjectType => ObjectType.Mesh;

        // Adds the other mesh's vertices and faces, offsetting its face indices.
        public void Append(Mesh other)
        {
            if (other == null)
                return;
            var vertices = other.Vertices.ToList();
            var faces = other.Faces.ToList();
            int offset = Vertices.Count;
            foreach (var v in vertices)
                Vertices.Add(v);
            foreach (var f in faces)
                Faces.AddFace(f.A + offset, f.B + offset, f.C + offset, f.D + offset);
        }

        public void Append(IEnumerable<Mesh> meshes)
        {
            foreach (var mesh in meshes ?? Enumerable.Empty<Mesh>())
                Append(mesh);
        }

        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(Vertices.ToPoint3dArray());

        public override GeometryBase Duplicate()
        {
            var copy = new Mesh();
            copy.Append(this);
            return copy;
        }

        public override bool Transform(Transform xform)
        {
            for (int i = 0; i < Vertices.Count; i++)
            {
                var p = xform * (Point3d)Vertices[i];
                Vertices[i] = new Point3f((float)p.X, (float)p.Y, (float)p.Z);
            }
            return true;
        }
    }

    public class BrepVertex
    {
        internal BrepVertex(int index, Point3d location)
        {
            VertexIndex = index;
            Location = location;
        }

        public int VertexIndex { get; }
        public Point3d Location { get; }
    }

    // A boundary representation made of planar quad faces over shared vertices; the stand-in
    // builds boxes (CreateFromBox), whose faces are oriented outwards.
    public class Brep : GeometryBase
    {
        readonly List<Point3d> _vertices;
        readonly List<int[]> _faces;

        Brep(List<Point3d> vertices, List<int[]> faces, bool isSolid)
        {
            _vertices = vertices;
            _faces = faces;
            IsSolid = isSolid;
        }

        public static Brep CreateFromBox(BoundingBox box)
        {
            if (!box.IsValid)
                return null;
            Point3d a = box.Min, b = box.Max;
            var vertices = new List<Point3d>
            {
                new Point3d(a.X, a.Y, a.Z), new Point3d(b.X, a.Y, a.Z), new Point3d(b.X, b.Y, a.Z), new Point3d(a.X, b.Y, a.Z),
                new Point3d(a.X, a.Y, b.Z), new Point3d(b.X, a.Y, b.Z), new Point3d(b.X, b.Y, b.Z), new Point3d(a.X, b.Y, b.Z)
            };
            var faces = new List<int[]>
            {
                new[] { 0, 3, 2, 1 }, new[] { 4, 5, 6, 7 }, new[] { 0, 1, 5, 4 },
                new[] { 1, 2, 6, 5 }, new[] { 2, 3, 7, 6 }, new[] { 3, 0, 4, 7 }
            };
            return new Brep(vertices, faces, true);
        }

        public IReadOnlyList<BrepVertex> Vertices => _vertices.Select((p, i) => new BrepVertex(i, p)).ToList();
        public bool IsSolid { get; }
        public override ObjectType ObjectType => ObjectType.Brep;
        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(_vertices);

        public override GeometryBase Duplicate() =>
            new Brep(new List<Point3d>(_vertices), _faces.Select(f => (int[])f.Clone()).ToList(), IsSolid);

        public override bool Transform(Transform xform)
        {
            TransformAll(_vertices, xform);
            return true;
        }

        // The faces as a quad mesh, as a render mesh would be.
        internal Mesh ToMesh()
        {
            var mesh = new Mesh();
            foreach (var v in _vertices)
                mesh.Vertices.Add(v);
            foreach (var f in _faces)
                mesh.Faces.AddFace(f[0], f[1], f[2], f[3]);
            return mesh;
        }

        // Each quad face as two triangles (a, b, c) and (a, c, d).
        internal IEnumerable<Point3d[]> Triangles()
        {
            foreach (var f in _faces)
            {
                yield return new[] { _vertices[f[0]], _vertices[f[1]], _vertices[f[2]] };
                if (f[3] != f[2])
                    yield return new[] { _vertices[f[0]], _vertices[f[2]], _vertices[f[3]] };
            }
        }
    }

    // A placed block. The stand-in has no block definitions, so the instance only carries the
    // definition id and its placement; its box is the placed definition origin.
    public class InstanceReferenceGeometry : GeometryBase
    {
        public InstanceReferenceGeometry(Guid instanceDefinitionId, Transform transform)
        {
            ParentIdefId = instanceDefinitionId;
            Xform = transform;
        }

        public Guid ParentIdefId { get; }
        public Transform Xform { get; private set; }
        public override ObjectType ObjectType => ObjectType.InstanceReference;

        public override BoundingBox GetBoundingBox(bool accurate)
        {
            var origin = Xform * Point3d.Origin;
            return new BoundingBox(origin, origin);
        }

        public override GeometryBase Duplicate() => new InstanceReferenceGeometry(ParentIdefId, Xform);

        public override bool Transform(Transform xform)
        {
            Xform = xform * Xform;
            return true;
        }
    }

    /// <summary>
    /// Only Area is kept here, whereas RhinoCommon's AreaMassProperties also reports the centroid,
    /// moments of inertia and error estimates.
    /// </summary>
    public class AreaMassProperties
    {
        AreaMassProperties(double area)
        {
            Area = area;
        }

        public double Area { get; }

        // Area enclosed by a closed planar curve, by the shoelace formula in the curve's own plane;
        // null for open, non-planar or degenerate curves.
        public static AreaMassProperties Compute(Curve closedPlanarCurve)
        {
            if (closedPlanarCurve == null || !closedPlanarCurve.IsClosed)
                return null;
            var points = closedPlanarCurve.PolylinePoints();
            var p0 = points[0];
            var normal = Vector3d.Zero;
            for (int i = 1; i + 1 < points.Count; i++)
                normal += Vector3d.CrossProduct(points[i] - p0, points[i + 1] - p0);
            double area = 0.5 * normal.Length;
            var box = new BoundingBox(points);
            double tolerance = 1e-9 * Math.Max(1.0, box.Diagonal.Length);
            if (area <= tolerance * tolerance || !normal.Unitize())
                return null;
            foreach (var p in points)
                if (Math.Abs((p - p0) * normal) > tolerance)
                    return null;
            return new AreaMassProperties(area);
        }

        // Sum of the face areas.
        public static AreaMassProperties Compute(Brep brep)
        {
            if (brep == null)
                return null;
            double area = brep.Triangles().Sum(t => 0.5 * Vector3d.CrossProduct(t[1] - t[0], t[2] - t[0]).Length);
            return new AreaMassProperties(area);
        }
    }

    /// <summary>
    /// Only Volume is kept here, whereas RhinoCommon's VolumeMassProperties also reports the
    /// centroid, moments of inertia and error estimates.
    /// </summary>
    public class VolumeMassProperties
    {
        VolumeMassProperties(double volume)
        {
            Volume = volume;
        }

        public double Volume { get; }

        // Enclosed volume of a solid brep (divergence theorem over its faces); null otherwise.
        public static VolumeMassProperties Compute(Brep brep)
        {
            if (brep == null || !brep.IsSolid)
                return null;
            double volume = brep.Triangles().Sum(t => (Vector3d)t[0] * Vector3d.CrossProduct((Vector3d)t[1], (Vector3d)t[2])) / 6.0;
            return new VolumeMassProperties(Math.Abs(volume));
        }
    }
}
