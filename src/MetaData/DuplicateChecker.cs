using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Push2Portal.MetaData
{
    /// <summary>
    /// Helper class for checking for duplicate geometry in a Rhino document.
    /// Provides methods to find groups of duplicate objects and check if a single object duplicates any of a collection.
    /// </summary>
    public static class DuplicateChecker
    {
        /// <summary>
        /// Groups the given objects into sets of duplicates.
        /// </summary>
        /// <param name="objects">The objects to check for duplicates.</param>
        /// <param name="tolerance">The distance tolerance for considering geometry as duplicate.</param>
        /// <returns>A list of lists, where each inner list contains duplicate objects.</returns>
        public static List<List<RhinoObject>> FindDuplicateGroups(
            IEnumerable<RhinoObject> objects,
            double tolerance)
        {
            var duplicateGroups = new List<List<RhinoObject>>();
            var remainingObjects = objects.ToList();

            while (remainingObjects.Count > 0)
            {
                var current = remainingObjects[0];
                remainingObjects.RemoveAt(0);

                var group = new List<RhinoObject> { current };

                // Iterates backwards so RemoveAt(i) does not shift the indices still to be
                // visited.
                for (int i = remainingObjects.Count - 1; i >= 0; i--)
                {
                    if (AreDuplicates(current, remainingObjects[i], tolerance))
                    {
                        group.Add(remainingObjects[i]);
                        remainingObjects.RemoveAt(i);
                    }
                }

                // Singletons are dropped; only groups of two or more are returned. Empty input
                // yields an empty list.
                if (group.Count > 1)
                    duplicateGroups.Add(group);
            }

            return duplicateGroups;
        }

        /// <summary>
        /// Checks if a single object is a duplicate of any object in the given collection.
        /// </summary>
        /// <param name="candidate">The object to check for duplicates.</param>
        /// <param name="existingObjects">The collection of existing objects to compare against.</param>
        /// <param name="tolerance">The distance tolerance for considering geometry as duplicate.</param>
        /// <returns>True if the candidate is a duplicate, false otherwise.</returns>
        public static bool IsDuplicate(
            RhinoObject candidate,
            IEnumerable<RhinoObject> existingObjects,
            double tolerance)
        {
            // False for an empty collection.
            return existingObjects.Any(existing => AreDuplicates(candidate, existing, tolerance));
        }

        /// <summary>
        /// Bounding-box corners act as a cheap reject before the type-specific checks.
        /// </summary>
        private static bool AreDuplicates(
            RhinoObject a,
            RhinoObject b,
            double tolerance)
        {
            // Type must match
            if (a.ObjectType != b.ObjectType) 
                return false;

            var ga = a.Geometry;
            var gb = b.Geometry;

            // 1) Bounding‐box corners
            var bboxA = ga.GetBoundingBox(true);
            var bboxB = gb.GetBoundingBox(true);
            // Both Min and Max corners must lie within tolerance, e.g. tolerance 0.01 rejects
            // boxes whose Min corners sit 0.02 apart.
            if (bboxA.Min.DistanceTo(bboxB.Min) > tolerance)
                return false;
            if (bboxA.Max.DistanceTo(bboxB.Max) > tolerance)
                return false;

            // 2) Geometry‐specific comparisons
            switch (ga)
            {
                case Curve ca when gb is Curve cb:
                    return CurvesMatch(ca, cb, tolerance);

                case Brep ba when gb is Brep bb:
                    // compare approximate volume/area and vertex lists
                    if (Math.Abs(VolumeOrArea(ba) - VolumeOrArea(bb)) > tolerance)
                        return false;
                    // Vertex lists are compared index by index, so equal shapes with different
                    // vertex ordering do not match.
                    return PointsMatch(
                        ba.Vertices.Select(v => v.Location),
                        bb.Vertices.Select(v => v.Location),
                        tolerance);

                case Mesh ma when gb is Mesh mb:
                    // Equal vertex counts are required before the positional comparison.
                    if (ma.Vertices.Count != mb.Vertices.Count)
                        return false;
                    return PointsMatch(
                        ma.Vertices.ToPoint3dArray(),
                        mb.Vertices.ToPoint3dArray(),
                        tolerance);

                case Point pa when gb is Point pb:
                    return pa.Location.DistanceTo(pb.Location) <= tolerance;
            }

            // fallback if types don't match or no specialized check is hit: the box alone does
            // not make two objects duplicates
            return false;
        }

        /// <summary>
        /// Compare two polylines or nurbs‐curves by length and control points
        /// </summary>
        private static bool CurvesMatch(
            Curve A,
            Curve B,
            double tol)
        {
            // quick length test
            if (Math.Abs(A.GetLength() - B.GetLength()) > tol)
                return false;

            // if both are clean polylines
            if (A.TryGetPolyline(out var plA) &&
                B.TryGetPolyline(out var plB))
            {
                // Also tries reversed order so the same polyline drawn in the opposite direction
                // still matches.
                if (plA.Count != plB.Count)
                    return false;
                // same points, same order?
                return PointsMatch(plA, plB, tol)
                    || PointsMatch(plA, Reversed(plB), tol);
            }

            // otherwise fall back to NURBS control‐points
            var nurbsA = A.ToNurbsCurve();
            var nurbsB = B.ToNurbsCurve();
            if (nurbsA.Points.Count != nurbsB.Points.Count)
                return false;
            int N = nurbsA.Points.Count;
            for (int i = 0; i < N; i++)
            {
                if (nurbsA.Points[i].Location.DistanceTo(nurbsB.Points[i].Location) > tol)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Pairwise by index; both sequences must have the same length and every pair lie within
        /// tol.
        /// </summary>
        private static bool PointsMatch(IEnumerable<Point3d> A, IEnumerable<Point3d> B, double tol)
        {
            var listA = A.ToList();
            var listB = B.ToList();
            if (listA.Count != listB.Count)
                return false;
            for (int i = 0; i < listA.Count; i++)
            {
                if (listA[i].DistanceTo(listB[i]) > tol)
                    return false;
            }
            return true;
        }

        private static List<Point3d> Reversed(IEnumerable<Point3d> pts)
        {
            var list = pts.ToList();
            list.Reverse();
            return list;
        }

        /// <summary>
        /// Approximate volume for closed breps, or surface area for open ones.
        /// </summary>
        private static double VolumeOrArea(Brep brep)
        {
            // Solids compare by volume, open breps by area; a failed computation yields 0.
            if (brep.IsSolid)
            {
                var vp = VolumeMassProperties.Compute(brep);
                return vp?.Volume ?? 0;
            }
            var ap = AreaMassProperties.Compute(brep);
            return ap?.Area ?? 0;
        }
    }
}
