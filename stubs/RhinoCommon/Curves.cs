// Part of a stand-in for Rhino's RhinoCommon, used because Rhino is not available here:
// geometry base, points, curves and polylines.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Collections;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Collections
{
    public class Point3dList : List<Point3d>
    {
        public Point3dList()
        {
        }

        public Point3dList(IEnumerable<Point3d> points) : base(points)
        {
        }
    }
}

namespace Rhino.Geometry
{
    public class Polyline : Point3dList
    {
        public Polyline()
        {
        }

        public Polyline(IEnumerable<Point3d> points) : base(points)
        {
        }

        // Sum of all segment lengths (a closed polyline repeats its first point).
        public double Length
        {
            get
            {
                double length = 0;
                for (int i = 1; i < Count; i++)
                    length += this[i - 1].DistanceTo(this[i]);
                return length;
            }
        }

        // At least three segments and the last point on the first.
        public bool IsClosed => Count >= 4 && this[0].DistanceTo(this[Count - 1]) <= RhinoMath.ZeroTolerance;

        public PolylineCurve ToPolylineCurve() => new PolylineCurve(this);
    }

    public abstract class GeometryBase
    {
        public abstract ObjectType ObjectType { get; }

        public abstract BoundingBox GetBoundingBox(bool accurate);

        // A deep copy.
        public abstract GeometryBase Duplicate();

        public abstract bool Transform(Transform xform);

        internal static void TransformAll(IList<Point3d> points, Transform xform)
        {
            for (int i = 0; i < points.Count; i++)
                points[i] = xform * points[i];
        }
    }

    public class Point : GeometryBase
    {
        public Point(Point3d location)
        {
            Location = location;
        }

        public Point3d Location { get; set; }
        public override ObjectType ObjectType => ObjectType.Point;
        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(Location, Location);
        public override GeometryBase Duplicate() => new Point(Location);

        public override bool Transform(Transform xform)
        {
            Location = xform * Location;
            return true;
        }
    }

    public class TextDot : GeometryBase
    {
        public TextDot(string text, Point3d location)
        {
            Text = text;
            Point = location;
        }

        public string Text { get; set; }
        public Point3d Point { get; set; }
        public override ObjectType ObjectType => ObjectType.TextDot;
        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(Point, Point);
        public override GeometryBase Duplicate() => new TextDot(Text, Point);

        public override bool Transform(Transform xform)
        {
            Point = xform * Point;
            return true;
        }
    }

    public abstract class Curve : GeometryBase
    {
        public override ObjectType ObjectType => ObjectType.Curve;

        // The curve's vertices.
        internal abstract List<Point3d> PolylinePoints();

        public abstract bool IsClosed { get; }

        public double GetLength() => new Polyline(PolylinePoints()).Length;

        // True, with the vertices, when the curve is exactly a polyline.
        public abstract bool TryGetPolyline(out Polyline polyline);

        // A NURBS form; for polylines a degree-1 curve whose control points are the vertices.
        public abstract NurbsCurve ToNurbsCurve();

        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(PolylinePoints());
    }

    public class LineCurve : Curve
    {
        Point3d _from;
        Point3d _to;

        public LineCurve(Point3d from, Point3d to)
        {
            _from = from;
            _to = to;
        }

        internal override List<Point3d> PolylinePoints() => new List<Point3d> { _from, _to };
        public override bool IsClosed => false;

        public override bool TryGetPolyline(out Polyline polyline)
        {
            polyline = new Polyline(PolylinePoints());
            return true;
        }

        public override NurbsCurve ToNurbsCurve() => new NurbsCurve(PolylinePoints());
        public override GeometryBase Duplicate() => new LineCurve(_from, _to);

        public override bool Transform(Transform xform)
        {
            _from = xform * _from;
            _to = xform * _to;
            return true;
        }
    }

    public class PolylineCurve : Curve
    {
        readonly List<Point3d> _points;

        public PolylineCurve(IEnumerable<Point3d> points)
        {
            _points = new List<Point3d>(points ?? Enumerable.Empty<Point3d>());
        }

        public Polyline ToPolyline() => new Polyline(_points);
        internal override List<Point3d> PolylinePoints() => new List<Point3d>(_points);
        public override bool IsClosed => ToPolyline().IsClosed;

        public override bool TryGetPolyline(out Polyline polyline)
        {
            polyline = ToPolyline();
            return _points.Count >= 2;
        }

        public override NurbsCurve ToNurbsCurve() => new NurbsCurve(_points);
        public override GeometryBase Duplicate() => new PolylineCurve(_points);

        public override bool Transform(Transform xform)
        {
            TransformAll(_points, xform);
            return true;
        }
    }

    public struct Circle
    {
        public Circle(Point3d center, double radius)
        {
            Center = center;
            Radius = radius;
        }

        public Point3d Center { get; set; }
        public double Radius { get; set; }
    }

    // A full circle in a plane parallel to world XY: the one curve here that is not a polyline.
    // Length and the NURBS form use 64 points on it.
    public class ArcCurve : Curve
    {
        Circle _circle;

        public ArcCurve(Circle circle)
        {
            _circle = circle;
        }

        /// <summary>
        /// Point 64 lands back on point 0 at angle 2π, so the list closes the circle.
        /// Curve.GetLength sums the 64 chords: about 6.2807 for radius 1, a little short of the
        /// exact 2π·r ≈ 6.2832 that RhinoCommon gives.
        /// </summary>
        internal override List<Point3d> PolylinePoints() => Enumerable.Range(0, 65)
            .Select(i => _circle.Center + new Vector3d(Math.Cos(i * Math.PI / 32), Math.Sin(i * Math.PI / 32), 0) * _circle.Radius).ToList();

        public override bool IsClosed => true;

        public override bool TryGetPolyline(out Polyline polyline)
        {
            polyline = null;
            return false;
        }

        /// <summary>
        /// Unlike RhinoCommon, whose NURBS form of a circle is exact, this gives a degree-1 curve
        /// through the 65 sampled points.
        /// </summary>
        public override NurbsCurve ToNurbsCurve() => new NurbsCurve(PolylinePoints());
        public override GeometryBase Duplicate() => new ArcCurve(_circle);

        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(new[]
        {
            _circle.Center - new Vector3d(_circle.Radius, _circle.Radius, 0),
            _circle.Center + new Vector3d(_circle.Radius, _circle.Radius, 0)
        });

        /// <summary>
        /// Only the center moves. A scale keeps the radius, and a rotation keeps the circle
        /// parallel to world XY, unlike RhinoCommon, which applies the transform to the whole
        /// circle.
        /// </summary>
        public override bool Transform(Transform xform)
        {
            _circle.Center = xform * _circle.Center;
            return true;
        }
    }

    // The NURBS form of a polyline: degree 1, one control point per vertex.
    public class NurbsCurve : Curve
    {
        readonly List<Point3d> _cvs;

        internal NurbsCurve(IEnumerable<Point3d> controlPoints)
        {
            _cvs = new List<Point3d>(controlPoints);
        }

        public IReadOnlyList<ControlPoint> Points => _cvs.Select(p => new ControlPoint(p)).ToList();
        internal override List<Point3d> PolylinePoints() => new List<Point3d>(_cvs);
        public override bool IsClosed => new Polyline(_cvs).IsClosed;

        public override bool TryGetPolyline(out Polyline polyline)
        {
            polyline = new Polyline(_cvs);
            return _cvs.Count >= 2;
        }

        public override NurbsCurve ToNurbsCurve() => new NurbsCurve(_cvs);
        public override GeometryBase Duplicate() => new NurbsCurve(_cvs);

        public override bool Transform(Transform xform)
        {
            TransformAll(_cvs, xform);
            return true;
        }
    }

    public struct ControlPoint
    {
        public ControlPoint(Point3d location)
        {
            Location = location;
        }

        public Point3d Location { get; set; }
    }
}
