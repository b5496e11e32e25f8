/*
 * Drives the panel's masking buttons as a user would, answering the command-line prompts through
 * Console.In. Each button press first loads the prompt answers, then clicks on the UI thread. The
 * first test follows one mask layer through a refused oversize pick, a first add, highlighting,
 * reset, and a duplicate add. The second checks the layer-deletion helper on its own.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Eto.Forms;
using Push2Portal.MetaData;
using Push2Portal.UI;
using Rhino;
using Rhino.Geometry;
using Xunit;
using static Push2Portal.Tests.TestHost;

namespace Push2Portal.Tests
{
    public class MaskTests
    {
        /// <summary>
        /// Full path of the layer the panel copies mask outlines onto.
        /// </summary>
        const string MaskLayer = "MaskingPolygon-P2P";

        static Guid Curve(RhinoDoc doc, params double[] xy) =>
            doc.Objects.AddPolyline(Enumerable.Range(0, xy.Length / 2).Select(i => new Point3d(xy[2 * i], xy[2 * i + 1], 0)));

        /// <summary>
        /// The input must be set before the click, because the click's prompts read it
        /// synchronously.
        /// </summary>
        static void Press(Push2PortalPanel panel, string button, string input)
        {
            Console.SetIn(new StringReader(input));
            Click(Field<Button>(panel, button));
        }

        /// <summary>
        /// Comma-joined ids ending in a newline, the single answer line for an object pick.
        /// </summary>
        static string Ids(params Guid[] ids) => string.Join(",", ids) + "\n";

        /// <summary>
        /// Compares layer indexes, so it still works after the layer is deleted.
        /// </summary>
        static Guid[] OnLayer(RhinoDoc doc, int layer) => doc.Objects.Where(o => o.Attributes.LayerIndex == layer).Select(o => o.Id).ToArray();

        [Fact]
        public void AddMasksCopiesPolylinesToTheMaskLayerAndResetRemovesThem()
        {
            Start();
            var doc = NewDoc();
            var panel = OpenPanel("ada@example.com", "lovelace1");
            var label = Field<Label>(panel, "_GeoMaskLabel");
            var square = Curve(doc, 0, 0, 10, 0, 10, 10, 0, 10, 0, 0);
            var open = Curve(doc, 20, 0, 30, 0, 30, 10);
            var circle = doc.Objects.AddCurve(new ArcCurve(new Circle(new Point3d(0, 20, 0), 5)));
            var tri = Curve(doc, 40, 0, 50, 0, 45, 5, 40, 0);

            ClearOutput();
            // Eleven picks exceed the limit, so nothing is copied and the mask layer is never
            // created.
            Press(panel, "_AddMaskButton", "y\n" + Ids(Enumerable.Range(0, 11).Select(i => Curve(doc, i, 0, i, 1, i + 1, 1)).ToArray()));
            Assert.Contains("up to 10", Output);
            Assert.Equal(-1, doc.Layers.FindByFullPath(MaskLayer, -1));

            // Of the three picks only two are copied, and every stored polyline is closed.
            Press(panel, "_AddMaskButton", "y\n" + Ids(square, open, circle));
            var layer = doc.Layers.FindByFullPath(MaskLayer, -1);
            var copies = OnLayer(doc, layer);
            Assert.Equal(2, copies.Length);
            Assert.Equal("# selected: 2", OnUi(() => label.Text));
            Assert.All(Field<List<Polyline>>(panel, "_MaskingPolylines"), p => Assert.True(p.IsClosed));
            Press(panel, "_HighlightMaskButton", "");
            Assert.Equal(copies, doc.Objects.GetSelectedObjects(false, false).Select(o => o.Id));

            // The mask layer is made current first, so reset must move the current layer to 0
            // before deleting it.
            OnUi(() => doc.Layers.SetCurrentLayerIndex(layer, true));
            Press(panel, "_ResetMaskButton", "y\n");
            Assert.True(doc.Layers[layer].IsDeleted);
            Assert.Equal(0, doc.Layers.CurrentLayerIndex);
            Assert.All(copies, id => Assert.Null(doc.Objects.FindId(id)));
            // Reset removes only the copies, not the curves that were picked.
            Assert.NotNull(doc.Objects.FindId(open));
            Assert.Equal("# selected: 0", OnUi(() => label.Text));

            Press(panel, "_AddMaskButton", "y\n" + Ids(square));
            ClearOutput();
            // Picking the square again is reported and skipped, so the layer holds one square copy
            // and one triangle copy.
            Press(panel, "_AddMaskButton", "y\n" + Ids(square, tri));
            Assert.Contains("Skipping duplicate.", Output);
            layer = doc.Layers.FindByFullPath(MaskLayer, -1);
            Assert.Equal(2, OnLayer(doc, layer).Length);
            // A second reset in this state leaves one object on the layer and keeps the layer,
            // which the asserts pin down.
            Press(panel, "_ResetMaskButton", "y\n");
            Assert.Single(OnLayer(doc, layer));
            Assert.False(doc.Layers[layer].IsDeleted);
        }

        [Fact]
        public void DeleteLayerByNameMovesTheCurrentLayerOffAndReportsAMissingOne()
        {
            Start();
            var doc = NewDoc();
            var temp = doc.Layers.Add("Temp", System.Drawing.Color.Red);
            doc.Layers.SetCurrentLayerIndex(temp, true);
            ClearOutput();

            // Deleting the current layer succeeds and moves the current layer to 0; a missing name
            // returns false and prints a message.
            Assert.True(RhinoFileUtilities.DeleteLayerByName(doc, "Temp"));
            Assert.True(doc.Layers[temp].IsDeleted);
            Assert.Equal(0, doc.Layers.CurrentLayerIndex);
            Assert.False(RhinoFileUtilities.DeleteLayerByName(doc, "Missing"));
            Assert.Contains("Layer 'Missing' not found.", Output);
        }
    }
}
