/*
 * Exercises the duplicate and polygon comparison code against small hand-built geometry. The
 * helpers turn flat coordinate lists into polylines, vertex-only meshes and points on the z = 0
 * plane, then add them to a document so the checks see real document objects. Duplicate tests
 * cover whole-set grouping and single pair checks. Polygon tests run each comparison mode over a
 * shared table of named shapes. The last test walks layer trees, including hidden and locked
 * objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Push2Portal.MetaData;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;
using static Push2Portal.MetaData.PolygonComparer;

namespace Push2Portal.Tests
{
    public class GeometryTests
    {
        /// <summary>
        /// Shared tolerance, so 0.005 offsets count as the same place and 0.02 offsets do not.
        /// </summary>
        const double Tol = 0.01;

        static PolylineCurve Pl(params double[] xy) => new PolylineCurve(Xy(xy));

        /// <summary>
        /// Only vertices are added, no faces, so the mesh cases differ only in their vertex lists.
        /// </summary>
        static Mesh Me(params double[] xy)
        {
            var mesh = new Mesh();
            foreach (var p in Xy(xy))
                mesh.Vertices.Add(p);
            return mesh;
        }

        /// <summary>
        /// Reads consecutive pairs as x and y; integer division drops an odd trailing number, so
        /// Me(5, 5) is a single vertex.
        /// </summary>
        static IEnumerable<Point3d> Xy(double[] xy) => Enumerable.Range(0, xy.Length / 2).Select(i => new Point3d(xy[2 * i], xy[2 * i + 1], 0));

        static Point Pt(double z) => new Point(new Point3d(5, 5, z));

        /// <summary>
        /// Adds the geometry with the given attributes and returns the document's object for the
        /// new id; layer -1 and a null name are passed through unchanged.
        /// </summary>
        static RhinoObject Add(RhinoDoc doc, GeometryBase g, string name = null, int layer = -1, ObjectMode mode = ObjectMode.Normal) =>
            doc.Objects.FindId(doc.Objects.Add(g, new ObjectAttributes { Name = name, LayerIndex = layer, Mode = mode }));

        /// <summary>
        /// Each call builds a fresh document, so pairs never meet objects from other tests; the
        /// first object is checked against a one-element candidate array holding the second.
        /// </summary>
        static bool Dup(GeometryBase a, GeometryBase b)
        {
            var doc = RhinoDoc.Create(null);
            return DuplicateChecker.IsDuplicate(Add(doc, a), new[] { Add(doc, b) }, Tol);
        }

        [Fact]
        public void FindDuplicateGroupsGroupsCopiesAndDropsSingletons()
        {
            var doc = TestHost.NewDoc();
            // Copies sit apart from near misses: "other curve" moves its last vertex by 0.5, the
            // two nudged points are 0.005 from "point", the mesh moves by 0.005 and "lone point"
            // has no partner.
            var objects = new[]
            {
                Add(doc, Pl(0, 0, 1, 1, 2, 0), "curve"),
                Add(doc, Pt(0), "point"),
                Add(doc, Pl(2, 0, 1, 1, 0, 0), "curve reversed"),
                Add(doc, Me(0, 0, 1, 0, 0, 1), "mesh"),
                Add(doc, Pl(0, 0, 1, 1, 2, 0.5), "other curve"),
                Add(doc, Pt(0.005), "point up"),
                Add(doc, Pt(-0.005), "point down"),
                Add(doc, Me(0, 0.005, 1, 0.005, 0, 1.005), "mesh moved"),
                Add(doc, Pt(9), "lone point"),
            };

            // Names within a group are sorted, so only group membership and the order of the
            // groups are checked, not the order inside each group.
            var groups = DuplicateChecker.FindDuplicateGroups(objects, Tol).Select(g => string.Join("+", g.Select(o => o.Name).OrderBy(n => n)));

            // The groups come out in the order their first member appears in the input, and the
            // two unmatched objects are left out entirely.
            Assert.Equal(new[] { "curve+curve reversed", "point+point down+point up", "mesh+mesh moved" }, groups);
        }

        /// <summary>
        /// A reversed copy and a 0.005 shift match; a 0.02 shift or different vertices do not.
        /// </summary>
        [Theory]
        [InlineData(new[] { 2.0, 0, 1, 1, 0, 0 }, true)]
        [InlineData(new[] { 0.0, 0.005, 1, 1, 2, 0 }, true)]
        [InlineData(new[] { 0.0, 0.02, 1, 1, 2, 0 }, false)]
        [InlineData(new[] { 0.0, 1, 1, 0, 2, 1 }, false)]
        public void IsDuplicateMatchesCurveVerticesInEitherDirection(double[] xy, bool expected) =>
            Assert.Equal(expected, Dup(Pl(0, 0, 1, 1, 2, 0), Pl(xy)));

        /// <summary>
        /// The mesh cases show that vertex order matters: the same three vertices in another order
        /// fail, and so does an extra fourth vertex.
        /// </summary>
        [Theory]
        [InlineData(new[] { 0.0, 0.005, 1, 0.005, 0, 1.005 }, true)]
        [InlineData(new[] { 1.0, 0, 0, 0, 0, 1 }, false)]
        [InlineData(new[] { 0.0, 0, 1, 0, 0, 1, 0.2, 0.2 }, false)]
        public void IsDuplicateMatchesMeshVerticesInOrder(double[] xy, bool expected) =>
            Assert.Equal(expected, Dup(Me(0, 0, 1, 0, 0, 1), Me(xy)));

        [Fact]
        public void IsDuplicateNeedsTheSameTypeWithinTolerance()
        {
            Assert.True(Dup(Pt(0), Pt(0.005)));
            Assert.False(Dup(Pt(0), Pt(0.02)));
            // The one-vertex mesh sits at (5, 5, 0), exactly where the point is, so only the type
            // differs.
            Assert.False(Dup(Pt(0), Me(5, 5)));
            Assert.False(Dup(new TextDot("A", Point3d.Origin), new TextDot("B", Point3d.Origin)));
            // An empty candidate array yields false rather than a match.
            Assert.False(DuplicateChecker.IsDuplicate(Add(RhinoDoc.Create(null), Pt(0)), new RhinoObject[0], Tol));
        }

        /// <summary>
        /// "square moved and turned" has sides such as (1.2, 1.6), of length 2, so it is the 2 by 2
        /// square rotated and moved.
        /// </summary>
        static readonly Dictionary<string, Curve> Shapes = new Dictionary<string, Curve>
        {
            ["square"] = Pl(0, 0, 2, 0, 2, 2, 0, 2, 0, 0),
            ["square from another corner, reversed"] = Pl(2, 2, 2, 0, 0, 0, 0, 2, 2, 2),
            ["square with a midpoint"] = Pl(0, 0, 1, 0, 2, 0, 2, 2, 0, 2, 0, 0),
            ["square nudged"] = Pl(0.02, 0, 2.02, 0, 2.02, 2, 0.02, 2, 0.02, 0),
            ["square moved and turned"] = Pl(10, 10, 11.2, 11.6, 9.6, 12.8, 8.4, 11.2, 10, 10),
            ["rectangle"] = Pl(0, 0, 3, 0, 3, 1, 0, 1, 0, 0),
            ["triangle"] = Pl(0, 0, 2, 0, 0, 2, 0, 0),
            ["triangle flipped"] = Pl(0, 0, 2, 2, 0, 2, 0, 0),
            ["triangle 20-21-29"] = Pl(0, 0, 20, 0, 0, 21, 0, 0),
            ["triangle 17-25-28"] = Pl(0, 0, 28, 0, 8, 15, 0, 0),
        };

        /// <summary>
        /// The two named triangles share area 210 and perimeter 70 but have sides 20-21-29 and
        /// 17-25-28, so same-shape mode must look beyond those totals. "triangle flipped" keeps the
        /// 0..2 bounding box and area 2. "square nudged" moves 0.02, past the tolerance.
        /// </summary>
        [Theory]
        [InlineData(ComparisonMode.ExactPosition, "square", "square from another corner, reversed", true)]
        [InlineData(ComparisonMode.ExactPosition, "square", "square with a midpoint", false)]
        [InlineData(ComparisonMode.ExactPosition, "square", "square nudged", false)]
        [InlineData(ComparisonMode.SameShapeAnyPosition, "square", "square moved and turned", true)]
        [InlineData(ComparisonMode.SameShapeAnyPosition, "square", "rectangle", false)]
        [InlineData(ComparisonMode.SameShapeAnyPosition, "triangle 20-21-29", "triangle 17-25-28", false)]
        [InlineData(ComparisonMode.BoundingBoxAndArea, "triangle", "triangle flipped", true)]
        [InlineData(ComparisonMode.BoundingBoxAndArea, "square", "triangle", false)]
        [InlineData(ComparisonMode.BoundingBoxAndArea, "square", "square nudged", false)]
        public void ArePolygonsEqualFollowsItsMode(ComparisonMode mode, string a, string b, bool expected) =>
            Assert.Equal(expected, ArePolygonsEqual(Shapes[a], Shapes[b], mode, Tol));

        [Fact]
        public void ArePolygonsEqualRefusesOpenNonPolylineOrMissingCurves()
        {
            // The open four-point outline is the square without its closing point; the circle is
            // closed but not a polyline.
            var open = Pl(0, 0, 2, 0, 2, 2, 0, 2);
            var circle = new ArcCurve(new Circle(new Point3d(1, 1, 0), 1));
            foreach (ComparisonMode mode in Enum.GetValues(typeof(ComparisonMode)))
            {
                Assert.False(ArePolygonsEqual(open, open, mode, Tol));
                Assert.False(ArePolygonsEqual(circle, circle, mode, Tol));
                Assert.False(ArePolygonsEqual(Shapes["square"], null, mode, Tol));
            }
        }

        [Fact]
        public void GetObjectsOnLayerTakesAllObjectsAndNestedLayersOnlyWhenAsked()
        {
            var doc = TestHost.NewDoc();
            // Creates a layer and returns its index; -1 gives a top-level layer with an empty
            // parent id.
            int Layer(string name, int parent = -1) =>
                doc.Layers.Add(new Layer { Name = name, ParentLayerId = parent < 0 ? Guid.Empty : doc.Layers[parent].Id });
            int top = Layer("Top"), child = Layer("Child", top), grandchild = Layer("Grandchild", child);
            Add(doc, Pt(0), "on top", top);
            // Hidden and locked objects are placed on purpose: the asserts below expect them to be
            // returned too.
            Add(doc, Pt(0), "hidden on top", top, ObjectMode.Hidden);
            Add(doc, Pt(0), "hidden on child", child, ObjectMode.Hidden);
            Add(doc, Pt(0), "locked on grandchild", grandchild, ObjectMode.Locked);
            Add(doc, Pt(0), "on other", Layer("Other"));
            string Names(int layer, bool children) =>
                string.Join(", ", LayerObjectIterator.GetObjectsOnLayer(doc, layer, children).Select(o => o.Name).OrderBy(n => n));

            // Without children only the top layer's own objects count; with children the whole
            // subtree counts, but never a parent's or a sibling's objects.
            Assert.Equal("hidden on top, on top", Names(top, false));
            Assert.Equal("hidden on child, hidden on top, locked on grandchild, on top", Names(top, true));
            Assert.Equal("hidden on child, locked on grandchild", Names(child, true));
        }
    }
}
