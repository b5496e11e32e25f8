/*
 * Drives the Push2Portal panel the way a user would: OpenPanel signs in, Choose picks a project
 * and model, and buttons are clicked while Console input supplies the answers to its command-line
 * prompts. Each test then checks the document's earth anchor, the stored model-forward string, the
 * panel's Local and Server text fields, or the metadata the portal stored. Access to the document
 * and the panel goes through OnUi. SetAnchor and Near are shared with GeoRulesTests.
 */
using System;
using System.IO;
using System.Linq;
using Eto.Forms;
using Newtonsoft.Json.Linq;
using Push2Portal.MetaData;
using Push2Portal.UI;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;
using static Push2Portal.Tests.TestHost;

namespace Push2Portal.Tests
{
    public class GeoLocationTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test runs on a started TestHost.
        /// </summary>
        public GeoLocationTests() => Start();

        const string Ada = "ada@example.com", AdaPw = "lovelace1";

        /// <summary>
        /// The anchor is read, edited and then assigned back, so the document's setter receives all
        /// five values at once.
        /// </summary>
        internal static void SetAnchor(RhinoDoc doc, double lat, double lon, Point3d basePoint, Vector3d north, double elevation = 0) => OnUi(() =>
        {
            var eap = doc.EarthAnchorPoint;
            eap.EarthBasepointLatitude = lat;
            eap.EarthBasepointLongitude = lon;
            eap.EarthBasepointElevation = elevation;
            eap.ModelBasePoint = basePoint;
            eap.ModelNorth = north;
            doc.EarthAnchorPoint = eap;
        });

        internal static void Near(double[] expected, JToken actual, int precision = 4)
        {
            // Lengths must match before each number is compared to the given number of decimal
            // places.
            Assert.Equal(expected.Length, actual.Count());
            for (int i = 0; i < expected.Length; i++)
                Assert.Equal(expected[i], (double)actual[i], precision);
        }

        static void Press(Push2PortalPanel panel, string button, string answers)
        {
            // The input has to be set before the click, because the prompts the button starts read
            // from Console.In.
            Console.SetIn(new StringReader(answers));
            Click(Field<Button>(panel, button));
        }

        /// <summary>
        /// Text of the four Local fields in order: coordinates, base point, north and forward.
        /// </summary>
        static string[] Local(Push2PortalPanel panel) => OnUi(() => new[] { "_CoordinatesOnLocal", "_ModelBasePointOnLocal", "_ModelNorthOnLocal", "_ModelForwardOnLocal" }
            .Select(f => Field<TextBox>(panel, f).Text).ToArray());

        static string[] Server(Push2PortalPanel panel) => OnUi(() => new[] { "_ModelBasePointOnServer", "_ModelNorthOnServer", "_ModelForwardOnServer" }
            .Select(f => Field<TextBox>(panel, f).Text).ToArray());

        [Fact]
        public void ReceiveAsksBeforeOverwritingAndGivesTheDocumentTheServersAnchorInItsUnits()
        {
            var doc = NewDoc(UnitSystem.Millimeters);
            var panel = OpenPanel(Ada, AdaPw);
            // An existing anchor at latitude 10 makes Receive ask before overwriting it.
            SetAnchor(doc, 10, 20, Point3d.Origin, Vector3d.YAxis);
            Choose(panel, "Harbor Tower", "HarborTower_Massing");

            // Answering n must leave the document's anchor unchanged.
            Press(panel, "_EAPSyncFromServerButton", "n\n");
            Assert.Equal(10, doc.EarthAnchorPoint.EarthBasepointLatitude);

            Press(panel, "_EAPSyncFromServerButton", "y\n");
            var eap = doc.EarthAnchorPoint;
            Near(new[] { 40.7003, -74.0124, 3 }, new JArray(eap.EarthBasepointLatitude, eap.EarthBasepointLongitude, eap.EarthBasepointElevation));
            // The expected base point is in millimetres, the document's units.
            Assert.Equal(new Point3d(2000, 3000, 0), eap.ModelBasePoint);
            Assert.Equal(new Vector3d(0.6, 0.8, 0), eap.ModelNorth);
            Assert.Equal("1|0|0", doc.Strings.GetValue(RhinoFileUtilities.ModelForwardKeyInDoc));
            Assert.Equal(new[] { "40.7003, -74.0124", "2000, 3000, 0", "0.6, 0.8, 0", "1, 0, 0" }, Local(panel));

            // River Park is expected to lack geo data, so Receive reports it and leaves the anchor
            // taken from Harbor Tower untouched.
            OnUi(() => Field<ComboBox>(panel, "_ProjectDropdown").SelectedKey = "River Park");
            ClearOutput();
            Press(panel, "_EAPSyncFromServerButton", "y\n");
            Assert.Contains("There is insufficient geo information on the server", Output);
            Assert.Equal(new Point3d(2000, 3000, 0), doc.EarthAnchorPoint.ModelBasePoint);
            Assert.Equal(40.7003, doc.EarthAnchorPoint.EarthBasepointLatitude, 4);
        }

        [Fact]
        public void SendPutsAnchorAndMasksToTheModelAndShowsWhatThePortalStoredAndReceiveGetsTheSameBasePoint()
        {
            var doc = NewDoc(UnitSystem.Millimeters);
            var name = "Geo_" + Guid.NewGuid().ToString("N");
            // The model gets a unique name under project 102, so this test's writes touch no other
            // model, and finally removes it.
            var model = new PortalServer.Model { ProjectId = 102, Name = name };
            // Portal.Data is shared with the running portal, so these tests read and change it
            // only under its lock.
            lock (Portal.Data)
            {
                model.ModelId = Portal.Data.NextModelId();
                Portal.Data.Models.Add(model);
            }
            try
            {
                var panel = OpenPanel(Ada, AdaPw);
                Choose(panel, "Mill Street Lofts", name);
                // Sync is pressed before any anchor has been set.
                Press(panel, "_EAPSyncToServerButton", "");

                var corners = new[] { new Point3d(1000, 2000, 0), new Point3d(3000, 2000, 0), new Point3d(3000, 4000, 0), new Point3d(1000, 2000, 0) };
                OnUi(() => doc.Objects.AddPolyline(corners, new ObjectAttributes { Name = name }));
                // The mask command gets n and then the polyline's name. The model's metadata must
                // still be null afterwards.
                Press(panel, "_AddMaskButton", "n\n" + name + "\n");
                lock (Portal.Data)
                    Assert.Null(model.Metadata);

                // Base point (1000, 2000, 0) mm is also the first mask corner, so that corner must
                // map to the anchor's own longitude and latitude.
                SetAnchor(doc, 40.7412, -73.9897, new Point3d(1000, 2000, 0), new Vector3d(1, 1, 0), 12.5);
                doc.Strings.SetString(RhinoFileUtilities.ModelForwardKeyInDoc, "1|0|0");
                // Sync is pressed once with the file box holding a name that is not among the
                // portal's models, then again after the real model is chosen. Only the real
                // model's metadata is checked.
                OnUi(() => Field<ComboBox>(panel, "_FileDropdown").Text = "New" + name);
                Press(panel, "_EAPSyncToServerButton", "");
                Choose(panel, "Mill Street Lofts", name);
                Press(panel, "_EAPSyncToServerButton", "");
                // The Server fields may fill in later, so the test waits for them.
                WaitFor(() => Field<TextBox>(panel, "_ModelForwardOnServer").Text != "", "the stored metadata on the Server fields");

                JArray features;
                lock (Portal.Data)
                    features = (JArray)model.Metadata["geo"]["features"];
                Assert.Equal("maskingPolygon", (string)features[0]["properties"]["name"]);
                // Four coordinates, one for each polyline corner, including the repeated first
                // corner.
                Assert.Equal(4, features[0]["geometry"]["coordinates"][0].Count());
                Near(new[] { -73.9897, 40.7412 }, features[0]["geometry"]["coordinates"][0][0]);
                var eap = features[1];
                Near(new[] { -73.9897, 40.7412, 12.5 }, eap["geometry"]["coordinates"]);
                // The base point is sent in metres with Y and Z swapped, so (1000, 2000, 0) mm
                // becomes [1, 0, 2]. North (1, 1, 0) is normalised to 0.7071 and swapped the same
                // way.
                Near(new[] { 1.0, 0, 2 }, eap["properties"]["modelBasePoint"]);
                Near(new[] { 0.7071, 0, 0.7071 }, eap["properties"]["modelNorth"]);
                Near(new[] { 1.0, 0, 0 }, eap["properties"]["modelForward"]);
                Assert.Equal(1, (int)eap["properties"]["zUp"]);
                // The Server fields show the stored values back in model axes, so [1, 0, 2] reads
                // as "1, 2, 0".
                Assert.Equal(new[] { "1, 2, 0", "0.7071, 0.7071, 0", "1, 0, 0" }, Server(panel));

                // Receiving the data just sent must give back the same base point in millimetres.
                Press(panel, "_EAPSyncFromServerButton", "y\n");
                Assert.Equal(new Point3d(1000, 2000, 0), doc.EarthAnchorPoint.ModelBasePoint);
            }
            finally
            {
                lock (Portal.Data)
                    Portal.Data.Models.Remove(model);
            }
        }

        [Fact]
        public void SetEapAndTheUpdateButtonsTakeWhatIsTypedOnTheCommandLine()
        {
            var doc = NewDoc();
            var panel = OpenPanel(Ada, AdaPw);
            // The answers are latitude, longitude, elevation and a north of 1,1, which is shown
            // normalised. Forward stays empty.
            Press(panel, "_EAPSetButton", "40.7\n-74\n5\n1,1\n");
            Assert.Equal(new[] { "40.7, -74", "0, 0, 0", "0.7071, 0.7071, 0", "" }, Local(panel));

            var pointName = "bp-" + Guid.NewGuid();
            OnUi(() => doc.Objects.AddPoint(new Point3d(3, 4, 5), new ObjectAttributes { Name = pointName }));
            Press(panel, "_UpdateMBPButton", pointName + "\n");
            // Three empty answers come before the north direction 0,1, which gives north (0, 1,
            // 0).
            Press(panel, "_UpdateModelNorthButton", "\n\n\n0,1\n");
            // Forward is given as two points. (3, 4, 7) minus the origin is expected to show as
            // "0.6, 0.8, 0", the XY part normalised, once the field refreshes.
            Press(panel, "_UpdateModelForwardButton", "0,0,0\n3,4,7\n");
            Assert.Equal(new Point3d(3, 4, 5), doc.EarthAnchorPoint.ModelBasePoint);
            Assert.Equal(new[] { "40.7, -74", "3, 4, 5", "0, 1, 0" }, Local(panel).Take(3));

            // Changing units must refresh the unit label and the Local fields.
            OnUi(() => doc.ModelUnitSystem = UnitSystem.Feet);
            Assert.Equal("Feet", OnUi(() => Field<Label>(panel, "_ModelUnitSystemLabel").Text));
            Assert.Equal("0.6, 0.8, 0", Local(panel)[3]);
        }

        [Fact]
        public void HighlightMarksTheValuesAndResetPutsBackTheDefaults()
        {
            var doc = NewDoc();
            var panel = OpenPanel(Ada, AdaPw);
            SetAnchor(doc, 40, -74, new Point3d(3, 4, 5), new Vector3d(1, 0, 0));
            doc.Strings.SetString(RhinoFileUtilities.ModelForwardKeyInDoc, "0|-1|0");

            // Presses a highlight button and returns the marker's point, or the vertices of its
            // polyline. Exactly one object with that name must exist, and it must be selected.
            Point3d[] Highlight(string button, string name)
            {
                Press(panel, button, "");
                var marker = Assert.Single(doc.Objects, o => o.Name == name);
                Assert.NotEqual(0, marker.IsSelected(false));
                if (marker.Geometry is Rhino.Geometry.Point p)
                    return new[] { p.Location };
                Assert.True(((Curve)marker.Geometry).TryGetPolyline(out var line));
                return line.ToArray();
            }

            Assert.Equal(new[] { new Point3d(3, 4, 5) }, Highlight("_AddOrGetMBPButton", RhinoFileUtilities.ModelbasepointKeyInDoc));
            // After the base point moves, the existing marker must move rather than a second one
            // be added, which Assert.Single checks.
            SetAnchor(doc, 40, -74, new Point3d(1, 1, 1), new Vector3d(1, 0, 0));
            Assert.Equal(new[] { new Point3d(1, 1, 1) }, Highlight("_AddOrGetMBPButton", RhinoFileUtilities.ModelbasepointKeyInDoc));
            // North (1, 0, 0) is drawn from the origin with length 10, and forward 0|-1|0 likewise
            // ends at (0, -10, 0).
            Assert.Equal(new[] { Point3d.Origin, new Point3d(10, 0, 0) }, Highlight("_AddOrGetModelNorthButton", RhinoFileUtilities.ModelNorthKeyInDoc));
            Assert.Equal(new[] { Point3d.Origin, new Point3d(0, -10, 0) }, Highlight("_AddOrGetModelForwardButton", RhinoFileUtilities.ModelForwardKeyInDoc));

            // The resets must bring back an origin base point and a Y-axis north and forward.
            foreach (var reset in new[] { "_ResetMBPButton", "_ResetModelNorthButton", "_ResetModelForwardButton" })
                Press(panel, reset, "");
            Assert.Equal(Point3d.Origin, doc.EarthAnchorPoint.ModelBasePoint);
            Assert.Equal(Vector3d.YAxis, doc.EarthAnchorPoint.ModelNorth);
            Assert.True(RhinoFileUtilities.TryGetModelForward(out var forward));
            Assert.Equal(Vector3d.YAxis, forward);
        }
    }
}
