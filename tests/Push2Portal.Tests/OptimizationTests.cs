/*
 * Runs the three export optimization modes over one document of quads and checks what meshes they
 * produce. The document mixes two plain layers, a Room layer nested under SPACES under B, a hidden
 * object, a named material, a nameless material, no material and a block instance. Each expected
 * row is name, layer, material name and vertex count. Block instances must be collected in every
 * mode, and created layers only in mode 2. A second test covers name cleanup.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Push2Portal.Optimization;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;
using static Push2Portal.Tests.TestHost;
using static Push2Portal.Tests.UploadTests;

namespace Push2Portal.Tests
{
    public class OptimizationTests
    {
        /// <summary>
        /// Mode 0 joins a1 and a2 on A into 8 vertices and leaves b1 alone. Mode 1 keeps every quad
        /// and its name. Mode 2 joins all five concrete quads across layers into 20 vertices on new
        /// export layers.
        /// </summary>
        [Theory]
        [InlineData(0, "|A|Concrete|8", "|B|Concrete|4", "r1|Room|Concrete|4", "r2|Room|Concrete|4", "|A|unnamedMat_1|4", "|A|DefaultMaterial|4")]
        [InlineData(1, "a1|A|Concrete|4", "a2|A|Concrete|4", "b1|B|Concrete|4", "u|A|unnamedMat_1|4", "none|A|DefaultMaterial|4", "r1|Room|Concrete|4", "r2|Room|Concrete|4")]
        [InlineData(2, "|p2pExportLayer_0|Concrete|20", "|p2pExportLayer_1|unnamedMat_1|4", "|p2pExportLayer_2|DefaultMaterial|4")]
        public void EachModeMeshesTheVisibleObjectsAndCollectsTheBlocks(int mode, params string[] expected)
        {
            Start();
            var doc = NewDoc();
            var concrete = doc.Materials.Add(new Material { Name = "Concrete" });
            var unnamed = doc.Materials.Add(new Material());
            var a = doc.Layers.Add("A", Color.Black);
            var b = doc.Layers.Add("B", Color.Black);
            var room = doc.Layers.Add(new Layer { Name = "Room", ParentLayerId = doc.Layers[doc.Layers.Add(new Layer { Name = "SPACES", ParentLayerId = doc.Layers[b].Id })].Id });
            Quad(doc, "a1", a, concrete);
            Quad(doc, "a2", a, concrete);
            Quad(doc, "b1", b, concrete);
            // The hidden quad never appears in any mode's output.
            doc.Objects.FindId(Quad(doc, "hidden", b, concrete)).Attributes.Mode = ObjectMode.Hidden;
            Quad(doc, "u", a, unnamed);
            // Material index -1 shows up as DefaultMaterial; the nameless material shows up as
            // unnamedMat_1.
            Quad(doc, "none", a, -1);
            Quad(doc, "r1", room, concrete);
            Quad(doc, "r2", room, concrete);
            // The block reference is not meshed but must come back through the blocks list.
            var block = doc.Objects.Add(new InstanceReferenceGeometry(Guid.NewGuid(), Transform.Identity));

            var blocks = new List<Guid>();
            var layers = new List<int>();
            var ids = mode == 0 ? Push2PortalOptimization.OptimizeByJoiningByMaterialButOnOriginalLayers(ref blocks, ref layers)
                : mode == 1 ? Push2PortalOptimization.OptimizeWithoutJoining(ref blocks)
                : Push2PortalOptimization.OptimizeByJoiningByMaterial(ref blocks, ref layers).ToList();

            var made = ids.Select(doc.Objects.FindId).ToList();
            Assert.Equal(expected, made.Select(o => $"{o.Name}|{doc.Layers[o.Attributes.LayerIndex].Name}|{o.GetMaterial(true).Name}|{((Mesh)o.Geometry).Vertices.Count}"));
            Assert.Equal(new[] { block }, blocks);
            // Only mode 2 fills the layer list, with the layers of the meshes it made.
            Assert.Equal(mode == 2 ? made.Select(o => o.Attributes.LayerIndex) : new int[0], layers);
        }

        /// <summary>
        /// Backslashes become slashes and double quotes become single quotes; accents, other
        /// scripts, spaces and null pass through unchanged.
        /// </summary>
        [Theory]
        [InlineData("Walls\\Glass \"A\"", "Walls/Glass 'A'")]
        [InlineData("Café über Ж", "Café über Ж")]
        [InlineData("Plain_name-1", "Plain_name-1")]
        [InlineData(" ", " ")]
        [InlineData(null, null)]
        public void CleanupNameMendsSlashesAndQuotesAndKeepsOtherCharacters(string name, string expected)
        {
            Assert.Equal(expected, Push2PortalOptimization.CleanupName(name));
        }
    }
}
