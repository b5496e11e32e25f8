/*
 * Checks the geo conversion rules without the panel: how the document's anchor and masks become
 * the portal's GeoJSON, which texts parse as a vector, and the order in which GetEap picks an
 * anchor. SetAnchor and Near come from GeoLocationTests, and documents come from TestHost.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Push2Portal.MetaData;
using Rhino;
using Rhino.Geometry;
using shop.data;
using Xunit;
using static Push2Portal.Tests.GeoLocationTests;
using static Push2Portal.Tests.TestHost;

namespace Push2Portal.Tests
{
    public class GeoRulesTests
    {
        public GeoRulesTests() => Start();

        [Fact]
        public void LocalGeoInfoGivesMetersWithAxesSwappedZUp1AndMasksAsEarthRings()
        {
            var doc = NewDoc(UnitSystem.Millimeters);
            // These millimetre values give small metre results: the base point becomes [1, 3, 8]
            // with Y and Z swapped.
            var bp = new Point3d(1000, 8000, 3000);
            SetAnchor(doc, 40, -74, bp, new Vector3d(3, 4, 0), 2);
            doc.Strings.SetString(RhinoFileUtilities.ModelForwardKeyInDoc, "1|2|3");
            // The second corner is 1 m along model north (3, 4, 0), so it must land at latitude 40
            // + 1/111319.49 with the same longitude.
            var ring = new Polyline(new[] { bp, bp + new Vector3d(600, 800, 0), bp + new Vector3d(800, -600, 0), bp });

            var geo = JObject.Parse(JsonConvert.SerializeObject(RhinoFileUtilities.GetLocalProjectFileGeoInfo(new List<Polyline> { ring })));
            var mask = geo["features"][0];
            Assert.Equal("maskingPolygon", (string)mask["properties"]["name"]);
            Assert.Equal(4, mask["geometry"]["coordinates"][0].Count());
            Near(new[] { -74, 40.0 }, mask["geometry"]["coordinates"][0][0], 8);
            Near(new[] { -74, 40 + 1 / 111319.49 }, mask["geometry"]["coordinates"][0][1], 8);

            var eap = geo["features"][1];
            Assert.Equal("EAP", (string)eap["properties"]["name"]);
            Near(new[] { -74, 40.0, 2 }, eap["geometry"]["coordinates"]);
            Near(new[] { 1.0, 3, 8 }, eap["properties"]["modelBasePoint"]);
            // North (3, 4, 0) is normalised to (0.6, 0.8, 0) and then swapped, while forward 1|2|3
            // is only swapped, not scaled.
            Near(new[] { 0.6, 0, 0.8 }, eap["properties"]["modelNorth"]);
            Near(new[] { 1.0, 3, 2 }, eap["properties"]["modelForward"]);
            Assert.Equal(1, (int)eap["properties"]["zUp"]);
        }

        [Theory]
        [InlineData(null)]
        [InlineData(" ")]
        [InlineData("1|2")]
        [InlineData("1|2|3|4")]
        [InlineData("1|y|3")]
        [InlineData("1,2,3")]
        public void TryParseIntoVector3dRefusesAnythingButThreeNumbers(string text)
        {
            // Failure must also set the out value to Vector3d.Unset.
            Assert.False(RhinoFileUtilities.TryParseIntoVector3d(text, out var v));
            Assert.Equal(Vector3d.Unset, v);
        }

        [Fact]
        public void GetEapTakesTheDocumentsAnchorElseTheServersElseTheCommands()
        {
            var project = new API_Portal_Project { latitude = 40.7003, longitude = -74.0124 };
            var file = JsonConvert.DeserializeObject<ProjectFile>("{'metadata':{'geo':{'type':'FeatureCollection','features':[{'type':'Feature'," +
                "'geometry':{'type':'Point','coordinates':[-74.0124,40.7003,3]},'properties':{'name':'EAP','modelNorth':[0.6,0,0.8],'modelBasePoint':[2,0,3],'zUp':1}}]}}}");
            // Empty input gives any prompt no answer, so the first two cases must not depend on
            // typed answers.
            Console.SetIn(new StringReader(""));
            SetAnchor(NewDoc(), 10, 20, Point3d.Origin, Vector3d.YAxis);
            // An anchor already in the document wins over the server's geo data.
            Assert.True(RhinoFileUtilities.GetEap(out var eap, project, file));
            Assert.Equal(10, eap.EarthBasepointLatitude);

            NewDoc(UnitSystem.Millimeters);
            // In a fresh millimetre document the server's geo data is used: base point [2, 0, 3] m
            // becomes (2000, 3000, 0) mm, and north [0.6, 0, 0.8] becomes (0.6, 0.8, 0).
            Assert.True(RhinoFileUtilities.GetEap(out eap, project, file));
            Assert.Equal((40.7003, -74.0124), (eap.EarthBasepointLatitude, eap.EarthBasepointLongitude));
            Assert.Equal(new Point3d(2000, 3000, 0), eap.ModelBasePoint);
            Assert.Equal(new Vector3d(0.6, 0.8, 0), eap.ModelNorth);

            var doc = NewDoc();
            // A project without latitude or longitude falls back to the prompts, which get 51.5,
            // -0.12, elevation 20 and a blank final answer. The result must also be written to the
            // document.
            Console.SetIn(new StringReader("51.5\n-0.12\n20\n\n"));
            Assert.True(RhinoFileUtilities.GetEap(out eap, new API_Portal_Project(), file));
            Assert.Equal((51.5, 20.0), (eap.EarthBasepointLatitude, eap.EarthBasepointElevation));
            Assert.Equal(51.5, doc.EarthAnchorPoint.EarthBasepointLatitude);
        }
    }
}
