/*
 * Checks how the coordinate readers pull the base point, north and forward vectors out of a
 * model's GeoJSON metadata. Model wraps a single point feature whose properties are built from
 * test text. The readers follow the feature's up-axis flag and the active document's units. A
 * non-matching feature name, non-array values or empty metadata all fail and leave default values.
 */
using Newtonsoft.Json;
using Push2Portal.MetaData;
using Rhino;
using Rhino.Geometry;
using shop.data;
using Xunit;
using static Push2Portal.Tests.TestHost;

namespace Push2Portal.Tests
{
    public class ModelGeoTests
    {
        /// <summary>
        /// Single-quoted JSON, which Json.NET accepts; the properties text is appended after the
        /// name and must start with a comma.
        /// </summary>
        static ProjectFile Model(string properties, string name = "EAP") => JsonConvert.DeserializeObject<ProjectFile>(
            "{'metadata':{'geo':{'type':'FeatureCollection','features':[{'type':'Feature'," +
            "'geometry':{'type':'Point','coordinates':[-74.0124,40.7003,3.0]},'properties':{'name':'" + name + "'" + properties + "}}]}}}");

        static double[] Xyz(Point3d p) => new[] { p.X, p.Y, p.Z };

        static double[] Xyz(Vector3d v) => new[] { v.X, v.Y, v.Z };

        /// <summary>
        /// With zUp 1, y and z swap: [2,5,3] becomes [2,3,5] and north [0.6,0,0.8] becomes
        /// [0.6,0.8,0]; zUp 2 keeps them. Conversion in millimetres scales only the base point by
        /// 1000, never the direction vectors.
        /// </summary>
        [Theory]
        [InlineData(1, UnitSystem.Meters, true, new[] { 2.0, 3, 5 }, new[] { 0.6, 0.8, 0 }, new[] { 0.1, 0.3, 0.2 })]
        [InlineData(2, UnitSystem.Meters, true, new[] { 2.0, 5, 3 }, new[] { 0.6, 0, 0.8 }, new[] { 0.1, 0.2, 0.3 })]
        [InlineData(1, UnitSystem.Millimeters, true, new[] { 2000.0, 3000, 5000 }, new[] { 0.6, 0.8, 0 }, new[] { 0.1, 0.3, 0.2 })]
        [InlineData(2, UnitSystem.Millimeters, false, new[] { 2.0, 5, 3 }, new[] { 0.6, 0, 0.8 }, new[] { 0.1, 0.2, 0.3 })]
        public void TheEapPropertiesAreReadInTheirUpAxisAndUnits(int zUp, UnitSystem units, bool convert, double[] basePoint, double[] north, double[] forward)
        {
            // The document's unit system is what the base point conversion reads.
            NewDoc(units);
            var file = Model($",'zUp':{zUp},'modelBasePoint':[2,5,3],'modelNorth':[0.6,0,0.8],'modelForward':[0.1,0.2,0.3]");

            Assert.True(RhinoFileUtilities.GetModelBasePoint(file, out var p, convert));
            Assert.True(RhinoFileUtilities.GetModelNorth(file, out var n));
            Assert.True(RhinoFileUtilities.GetModelForward(file, out var f));
            Assert.Equal(basePoint, Xyz(p));
            Assert.Equal(north, Xyz(n));
            Assert.Equal(forward, Xyz(f));
        }

        [Fact]
        public void WithoutABasePointTheEapPointIsUsedAndBadInputsAreRefused()
        {
            NewDoc();
            // With no modelBasePoint the feature's own coordinates come back as they are,
            // unswapped.
            Assert.True(RhinoFileUtilities.GetModelBasePoint(Model(""), out var p, true));
            Assert.Equal(new[] { -74.0124, 40.7003, 3.0 }, Xyz(p));

            // Valid arrays are refused because the feature name is not "EAP".
            var notEap = Model(",'modelBasePoint':[2,5,3],'modelNorth':[1,0,0],'modelForward':[1,0,0]", "site");
            var notArray = Model(",'modelBasePoint':'2,5,3','modelNorth':5,'modelForward':{'x':1}");
            foreach (var file in new[] { notEap, notArray, new ProjectFile() })
            {
                Assert.False(RhinoFileUtilities.GetModelBasePoint(file, out p));
                Assert.False(RhinoFileUtilities.GetModelNorth(file, out var n));
                Assert.False(RhinoFileUtilities.GetModelForward(file, out var f));
                // On failure the out values are the origin and (0, 1, 0) for both vectors.
                Assert.Equal(new[] { 0.0, 0, 0 }, Xyz(p));
                Assert.Equal(new[] { 0.0, 1, 0 }, Xyz(n));
                Assert.Equal(new[] { 0.0, 1, 0 }, Xyz(f));
            }
        }
    }
}
