/*
 * Decides whether two closed curves that reduce to polylines describe the same polygon, under one
 * of three modes. ArePolygonsEqual rejects nulls, open curves and curves that are not polylines,
 * then dispatches on the mode. Exact position matches vertices for any start vertex and either
 * winding. Same shape compares area, perimeter and sorted edge lengths. Bounding-box mode compares
 * box corners plus area and perimeter. The helpers share TrimClosingPoint, so the repeated closing
 * vertex never counts as an extra vertex or edge.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Geometry;

namespace Push2Portal.MetaData
{
    public static class PolygonComparer
    {
        /// <summary>
        /// Compares two polygons using a specified comparison mode.
        /// </summary>
        /// <param name="curveA">First polygon (must be closed)</param>
        /// <param name="curveB">Second polygon (must be closed)</param>
        /// <param name="mode">Comparison mode</param>
        /// <param name="tolerance">Tolerance in model units</param>
        /// <returns>True if equal under the given mode</returns>
        public static bool ArePolygonsEqual(
            Curve curveA,
            Curve curveB,
            ComparisonMode mode,
            double tolerance)
        {
            if (curveA == null || curveB == null)
                return false;

            if (!curveA.IsClosed || !curveB.IsClosed)
                return false;

            // Curves with arcs or spline spans fail TryGetPolyline, so any such pair is reported
            // unequal whatever the mode.
            if (!curveA.TryGetPolyline(out var polylineA))
                return false;
            if (!curveB.TryGetPolyline(out var polylineB))
                return false;

            switch (mode)
            {
                case ComparisonMode.ExactPosition:
                    return SameVertices(polylineA, polylineB, tolerance, false);

                case ComparisonMode.SameShapeAnyPosition:
                    // The && short-circuits, so edge lengths are sorted and compared only once
                    // area and perimeter already agree within tolerance.
                    return SameAreaAndPerimeter(polylineA, polylineB, tolerance)
                           && SameShapeIgnoringPosition(polylineA, polylineB, tolerance);
                case ComparisonMode.BoundingBoxAndArea:
                    return SameBoundingBox(curveA, curveB, tolerance)
                           && SameAreaAndPerimeter(polylineA, polylineB, tolerance);

                default:
                    return false;
            }
        }

        public enum ComparisonMode
        {
            ExactPosition,
            SameShapeAnyPosition,
            BoundingBoxAndArea
        }

        // ——– Helper Methods ——–

        private static bool SameVertices(Polyline a, Polyline b, double tol, bool checkTransform)
        {
            // 1. Remove the duplicate closing vertex so the last point != first
            var ptsA = TrimClosingPoint(a);          // helper – see below
            var ptsB = TrimClosingPoint(b);

            // Equal counts are also what keeps MatchesRotated from indexing past the end of the
            // shorter list.
            if (ptsA.Count != ptsB.Count) return false;

            // 2. Try direct match first (cheapest)
            if (MatchesRotated(ptsA, ptsB, tol)) return true;

            // 3. Then try the reversed winding
            return MatchesRotated(ptsA, Reversed(ptsB), tol);
        }

        private static bool MatchesRotated(List<Point3d> a, List<Point3d> b, double tol)
        {
            int n = a.Count;
            for (int shift = 0; shift < n; shift++)
            {
                bool equal = true;
                for (int i = 0; i < n; i++)
                {
                    // Tries every start offset; for a = [P0,P1,P2] and b = [P1,P2,P0], shift 2
                    // pairs a[0] with b[2]=P0, a[1] with b[0]=P1 and a[2] with b[1]=P2, so it
                    // matches. Cost grows with the square of the vertex count.
                    if (a[i].DistanceTo(b[(i + shift) % n]) > tol)
                    {
                        equal = false;
                        break;
                    }
                }
                if (equal) return true;      // found a rotation (or start point) that works
            }
            return false;
        }
        
        private static List<Point3d> TrimClosingPoint(Polyline p)
        {
            var list = p.ToList();
            // Uses RhinoMath.ZeroTolerance rather than the caller's tolerance, so only a
            // coincident end point is dropped. The Count > 1 guard keeps list[^1] off an empty
            // list.
            if (list.Count > 1 && list[0].DistanceTo(list[^1]) < RhinoMath.ZeroTolerance)
                list.RemoveAt(list.Count - 1);
            return list;
        }

        private static List<Point3d> Reversed(List<Point3d> pts)
        {
            var rev = new List<Point3d>(pts);
            rev.Reverse();
            return rev;
        }

        private static bool SameShapeIgnoringPosition(Polyline a, Polyline b, double tol)
        {
            var lengthsA = EdgeLengths(a).OrderBy(x => x).ToArray();
            var lengthsB = EdgeLengths(b).OrderBy(x => x).ToArray();

            if (lengthsA.Length != lengthsB.Length)
                return false;

            for (int i = 0; i < lengthsA.Length; i++)
            {
                // Compares lengths rank by rank; a 3-4-5 triangle and a moved or rotated copy both
                // sort to [3,4,5] and pass.
                if (Math.Abs(lengthsA[i] - lengthsB[i]) > tol)
                    return false;
            }

            return true;
        }

        private static double[] EdgeLengths(Polyline p)
        {
            var pts = TrimClosingPoint(p);   // ignore last == first duplicate
            int n   = pts.Count;
            var lengths = new double[n];

            for (int i = 0; i < n; i++)      // connect points in cyclic order
                lengths[i] = pts[i].DistanceTo(pts[(i + 1) % n]);

            return lengths;
        }

        private static bool SameAreaAndPerimeter(Polyline a, Polyline b, double tol)
        {
            // If a computation returns null, the two sides fall back to different values, -1 and
            // -2. The areas then differ by 1 and pass only when tol is at least 1. Area, a squared
            // unit, is checked against the same linear tolerance as lengths.
            var areaA = AreaMassProperties.Compute(a.ToPolylineCurve())?.Area ?? -1;
            var areaB = AreaMassProperties.Compute(b.ToPolylineCurve())?.Area ?? -2;
            if (Math.Abs(areaA - areaB) > tol)
                return false;

            var lenA = a.Length;
            var lenB = b.Length;
            return Math.Abs(lenA - lenB) <= tol;
        }

        private static bool SameBoundingBox(Curve a, Curve b, double tol)
        {
            // Both the min and max corners must lie within tol, so two equal shapes placed apart
            // fail this mode.
            var bboxA = a.GetBoundingBox(true);
            var bboxB = b.GetBoundingBox(true);

            return bboxA.Min.DistanceTo(bboxB.Min) <= tol
                   && bboxA.Max.DistanceTo(bboxB.Max) <= tol;
        }
    }
}
