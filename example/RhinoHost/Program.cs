// The example host: does Rhino's part for the Push2Portal plug-in and no more. Rhino itself is not
// available here; the RhinoCommon stand-in in stubs/ provides the document, the command line (this
// terminal) and the panels.
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using Eto.Forms;
using Push2Portal.UI;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.PlugIns;
using Rhino.UI;

namespace RhinoHost
{
    static class Program
    {
        /// <summary>
        /// Marks the main thread as a single-threaded apartment, which desktop UI code on Windows
        /// expects; the Eto application and its windows run on this thread.
        /// </summary>
        [STAThread]
        static void Main()
        {
            var app = new Application(Eto.Platforms.Gtk);
            // The document is built and made active before the plug-in and panel exist, because
            // NamedViewPicker reads RhinoDoc.ActiveDoc in its constructor and the GLB export reads
            // its selected objects.
            RhinoDoc.ActiveDoc = BuildModel();
            // Rhino's platform always has the application-data folder, where the panel writes its temporary GLB.
            Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
            // Push2PortalPlugin's OnLoad is where the panel type is registered, so the plug-in is
            // loaded before the Initialized handler below opens the panel by its id.
            PlugIn.LoadPlugIn(new Push2PortalPlugin());

            app.Initialized += (s, e) =>
            {
                Panels.OpenPanel(Push2PortalPanel.PanelId);
                // ToList takes a snapshot of the windows open right after the panel opens; closing
                // any one of them quits the application, while windows opened later get no such
                // handler.
                foreach (var window in app.Windows.ToList())
                    window.Closed += (ws, we) => app.Quit();
            };
            app.Run();
        }

        /// <summary>A small model: two materials on two layers, a "Spaces" room, two closed polylines and two named views.</summary>
        static RhinoDoc BuildModel()
        {
            var doc = RhinoDoc.Create(null);
            // Model units are metres, so the slab below is 20 m by 10 m and 0.3 m thick.
            doc.ModelUnitSystem = UnitSystem.Meters;

            // Materials.Add returns the material's index, which AddBox stores on the object; the
            // glass's Transparency of 0.6 becomes a glTF alpha of 1 - 0.6 = 0.4 on export.
            var concrete = doc.Materials.Add(new Material { Name = "Concrete", DiffuseColor = Color.Gray });
            var glass = doc.Materials.Add(new Material { Name = "Glass", DiffuseColor = Color.LightBlue, Transparency = 0.6 });
            var structure = doc.Layers.Add("Structure", Color.Black);
            var facade = doc.Layers.Add("Facade", Color.Blue);
            var spaces = doc.Layers.Add("Spaces", Color.Green);
            // Level 1 is made a sub-layer of Spaces through the parent layer's Id, and the Lobby
            // box is placed on it.
            var room = doc.Layers.Add(new Layer { Name = "Level 1", ParentLayerId = doc.Layers[spaces].Id });

            AddBox(doc, "Slab", new Point3d(0, 0, 0), new Point3d(20, 10, 0.3), structure, concrete);
            AddBox(doc, "Core", new Point3d(8, 3, 0.3), new Point3d(12, 7, 12), structure, concrete);
            AddBox(doc, "Curtain wall", new Point3d(0, 0, 0.3), new Point3d(20, 0.1, 12), facade, glass);
            // A material of -1 leaves the Lobby's attributes without an object material, so on
            // export its material is whatever GetMaterial returns, named DefaultMaterial when that
            // has no name.
            AddBox(doc, "Lobby", new Point3d(1, 1, 0.3), new Point3d(7, 9, 4), room, -1);

            // The polylines are closed by repeating their first point, and they are curves rather
            // than meshes, so the GLB export skips them.
            doc.Objects.AddPolyline(new[] { new Point3d(-5, -5, 0), new Point3d(25, -5, 0), new Point3d(25, 15, 0), new Point3d(-5, 15, 0), new Point3d(-5, -5, 0) },
                new ObjectAttributes { Name = "Site boundary" });
            doc.Objects.AddPolyline(new[] { new Point3d(0, 0, 0), new Point3d(20, 0, 0), new Point3d(20, 10, 0), new Point3d(0, 10, 0), new Point3d(0, 0, 0) },
                new ObjectAttributes { Name = "Footprint" });

            AddView(doc, "Street view", new Point3d(10, -40, 2), new Point3d(10, 5, 6));
            AddView(doc, "Aerial", new Point3d(-30, -30, 60), new Point3d(10, 5, 0));
            return doc;
        }

        static void AddBox(RhinoDoc doc, string name, Point3d min, Point3d max, int layer, int material)
        {
            var mesh = new Mesh();
            // Bits 1, 2 and 4 of i pick max or min for X, Y and Z in turn; for example, i = 5
            // (binary 101) gives (max.X, min.Y, max.Z).
            for (int i = 0; i < 8; i++)
                mesh.Vertices.Add((i & 1) == 0 ? min.X : max.X, (i & 2) == 0 ? min.Y : max.Y, (i & 4) == 0 ? min.Z : max.Z);
            // Each quad lists its corners counter-clockwise seen from outside the box, so every
            // face normal points outward; for example, the bottom face 0, 2, 3, 1 faces -Z.
            int[][] quads = { new[] { 0, 2, 3, 1 }, new[] { 4, 5, 7, 6 }, new[] { 0, 1, 5, 4 }, new[] { 2, 6, 7, 3 }, new[] { 0, 4, 6, 2 }, new[] { 1, 3, 7, 5 } };
            foreach (var q in quads)
                mesh.Faces.AddFace(q[0], q[1], q[2], q[3]);
            var attributes = new ObjectAttributes { Name = name, LayerIndex = layer };
            if (material >= 0)
            {
                // Without MaterialFromObject the MaterialIndex would not be the material source;
                // boxes with no material keep the default source.
                attributes.MaterialSource = ObjectMaterialSource.MaterialFromObject;
                attributes.MaterialIndex = material;
            }
            doc.Objects.AddMesh(mesh, attributes);
        }

        static void AddView(RhinoDoc doc, string name, Point3d camera, Point3d target)
        {
            var view = new ViewInfo { Name = name };
            view.Viewport.SetCameraLocation(camera);
            view.Viewport.TargetPoint = target;
            doc.NamedViews.Add(view);
        }
    }
}
