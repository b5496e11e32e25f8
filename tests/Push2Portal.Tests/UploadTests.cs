/*
 * Drives the Push2Portal panel against the test portal and checks what reaches the shared
 * Portal.Data: the uploaded GLB, the model metadata and the notes made from named views. Model
 * builds a small Rhino document of four quads and a polyline, and Upload types a name, clicks and
 * polls Portal.Data until the expected uploads and success line appear. It then parses the newest
 * upload as GLB. Count is taken before and after each action to check that uploading or exporting
 * leaves the document's objects and layers unchanged. Export answers the Gtk save dialog from a
 * background task while the click runs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Eto.Forms;
using Newtonsoft.Json.Linq;
using PortalServer;
using Push2Portal.Communication;
using Push2Portal.UI;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using shop.data;
using Xunit;
using static Push2Portal.Tests.TestHost;
using CheckBox = Eto.Forms.CheckBox;
using ModelRoot = SharpGLTF.Schema2.ModelRoot;

namespace Push2Portal.Tests
{
    public class UploadTests
    {
        /// <summary>A one-quad mesh object, placed beside the others.</summary>
        internal static Guid Quad(RhinoDoc doc, string name, int layer, int material)
        {
            var mesh = new Mesh();
            // Each quad is shifted one unit along x per object already in the document, so quads
            // never overlap; with two objects present the quad spans x 2 to 3.
            var x = doc.Objects.Count;
            mesh.Vertices.Add(x, 0, 0);
            mesh.Vertices.Add(x + 1, 0, 0);
            mesh.Vertices.Add(x + 1, 1, 0);
            mesh.Vertices.Add(x, 1, 0);
            mesh.Faces.AddFace(0, 1, 2, 3);
            // MaterialFromObject makes MaterialIndex decide the material; Lobby passes -1, and the
            // tests expect that quad to come out with DefaultMaterial.
            var attributes = new ObjectAttributes { Name = name, LayerIndex = layer, MaterialSource = ObjectMaterialSource.MaterialFromObject, MaterialIndex = material };
            return doc.Objects.AddMesh(mesh, attributes);
        }

        /// <summary>The example's shape: Concrete and Glass on two layers, a room under Spaces::Level 1, the given named views.</summary>
        internal static RhinoDoc Model(params string[] views)
        {
            Start();
            var doc = NewDoc();
            var concrete = doc.Materials.Add(new Material { Name = "Concrete" });
            var structure = doc.Layers.Add("Structure", Color.Black);
            var spaces = doc.Layers.Add("Spaces", Color.Green);
            Quad(doc, "Slab", structure, concrete);
            Quad(doc, "Core", structure, concrete);
            Quad(doc, "Curtain wall", doc.Layers.Add("Facade", Color.Blue), doc.Materials.Add(new Material { Name = "Glass", Transparency = 0.6 }));
            // Level 1 is nested under Spaces through ParentLayerId, giving the Spaces::Level 1
            // path.
            Quad(doc, "Lobby", doc.Layers.Add(new Layer { Name = "Level 1", ParentLayerId = doc.Layers[spaces].Id }), -1);
            // The polyline is a curve, not a mesh, so the tests expect it to produce no mesh in
            // the GLB.
            doc.Objects.AddPolyline(new[] { new Point3d(0, 0, 0), new Point3d(9, 0, 0), new Point3d(9, 9, 0), new Point3d(0, 0, 0) });
            for (int i = 0; i < views.Length; i++)
            {
                var view = new ViewInfo { Name = views[i] };
                // The camera's x is the view's index, so the first view ("Street view" in the
                // views test) sits at (0, -40, 2), which that test checks.
                view.Viewport.SetCameraLocation(new Point3d(i, -40, 2));
                view.Viewport.TargetPoint = new Point3d(10, 5, 6);
                doc.NamedViews.Add(view);
            }
            return doc;
        }

        static T Find<T>(Push2PortalPanel panel, string text, bool last = false) where T : TextControl
        {
            // Controls are read on the UI thread; last picks the final match when more than one
            // control carries the same text.
            var all = OnUi(() => panel.Children.OfType<T>().Where(c => c.Text == text).ToList());
            return last ? all.Last() : all.First();
        }

        /// <summary>
        /// Packs object count and live layer count into one number so a single Assert.Equal covers
        /// both; 5 objects and 4 live layers give 5004.
        /// </summary>
        static int Count(RhinoDoc doc) => doc.Objects.Count * 1000 + doc.Layers.Count(l => !l.IsDeleted);

        /// <summary>
        /// Split yields one more piece than there are success lines, so the value grows by one with
        /// each successful push.
        /// </summary>
        static int Pushes() => Output.Split(new[] { "P2P - Successfully Pushed to Portal!" }, StringSplitOptions.None).Length;

        /// <summary>
        /// Types the name, clicks Upload and waits for the server to hold `uploads` files of that
        /// model and for the panel's upload to end (it keeps the GLB open until it has the answer).
        /// </summary>
        static (Model model, ModelRoot glb) Upload(Push2PortalPanel panel, string name, int uploads = 1)
        {
            OnUi(() => Field<ComboBox>(panel, "_FileDropdown").Text = name);
            // Taken before the click so a success line from an earlier upload cannot end the wait.
            var pushes = Pushes();
            Click(Field<Button>(panel, "_UploadButton"));
            Model model = null;
            Upload[] files = null;
            WaitFor(() =>
            {
                // The server side changes Portal.Data concurrently, so reads hold the same lock.
                lock (Portal.Data)
                {
                    model = Portal.Data.Models.SingleOrDefault(m => m.Name == name);
                    // Until the model exists, model is null and no upload matches, so the wait
                    // keeps polling.
                    files = Portal.Data.Uploads.Where(u => u.ModelId == model?.ModelId).ToArray();
                }
                return files.Length == uploads && Pushes() > pushes;
            }, "the upload of " + name);
            // With several uploads of one model, the newest by UploadedAt is the one this click
            // produced.
            return (model, ModelRoot.ParseGLB(new ArraySegment<byte>(files.OrderBy(u => u.UploadedAt).Last().Bytes)));
        }

        [Fact]
        public void UploadAddsANewModelThenUpdatesTheChosenOne()
        {
            var doc = Model();
            doc.EarthAnchorPoint = new EarthAnchorPoint { EarthBasepointLatitude = 40.7, EarthBasepointLongitude = -74 };
            var panel = OpenPanel("ada@example.com", "lovelace1");
            Choose(panel, "Mill Street Lofts");
            var before = Count(doc);
            var name = "Tower_" + Guid.NewGuid().ToString("N");

            // Cleared so the checks below see only this click's messages.
            ClearOutput();
            // A name containing a space is refused before any upload process starts.
            OnUi(() => Field<ComboBox>(panel, "_FileDropdown").Text = "Tower " + name);
            Click(Field<Button>(panel, "_UploadButton"));
            Assert.Contains("Please Provide a File Name without spacing!", Output);
            Assert.DoesNotContain("P2P Process Started", Output);

            var (model, glb) = Upload(panel, name);
            Assert.Equal(before, Count(doc));
            // Merged output groups geometry by material: Concrete, Glass, and DefaultMaterial for
            // Lobby's -1 index.
            Assert.Equal(new[] { "Concrete", "DefaultMaterial", "Glass" }, glb.LogicalMaterials.Select(m => m.Name).OrderBy(n => n));
            Assert.Equal(3, glb.LogicalMeshes.Count);
            // Slab and Core share Concrete and merge into one mesh: two quads of four vertices
            // give 8 positions.
            Assert.Equal(8, glb.LogicalMeshes.Single(m => m.Primitives[0].Material.Name == "Concrete").Primitives[0].GetVertexAccessor("POSITION").Count);
            Assert.Equal("DefaultMaterial", glb.LogicalMeshes.Single(m => m.Name == "Lobby").Primitives[0].Material.Name);
            // JSONPath picks the feature whose properties.name is EAP from the geo data built from
            // the anchor point.
            var eap = model.Metadata.SelectToken("geo.features[?(@.properties.name == 'EAP')]");
            Assert.Equal("Point", (string)eap["geometry"]["type"]);
            var metadata = model.Metadata.ToString();

            WaitFor(() => Items(Field<ComboBox>(panel, "_FileDropdown")).Contains(name), "the new model in the file list");
            Choose(panel, "Mill Street Lofts", name);
            // With geo upload off and the anchor moved, the second upload must leave the stored
            // metadata exactly as before.
            OnUi(() => Find<CheckBox>(panel, "Upload Geo Information?").Checked = false);
            doc.EarthAnchorPoint = new EarthAnchorPoint { EarthBasepointLatitude = 41, EarthBasepointLongitude = -73 };
            // The chosen existing model now holds two files, so the helper waits for the second.
            var (again, _) = Upload(panel, name, 2);
            Assert.Equal(model.ModelId, again.ModelId);
            Assert.Equal(metadata, again.Metadata.ToString());
            Assert.Equal(before, Count(doc));
        }

        [Fact]
        public void UploadWithoutMergingSendsEachObjectAsItsOwnMeshAndNoMetadataWithoutAnAnchor()
        {
            var doc = Model();
            var panel = OpenPanel("ada@example.com", "lovelace1");
            Choose(panel, "Mill Street Lofts");
            var before = Count(doc);
            OnUi(() => Find<CheckBox>(panel, "Merge geometries?").Checked = false);

            // Unmerged, each mesh object becomes its own GLB mesh named after the object.
            var (model, glb) = Upload(panel, "Loose_" + Guid.NewGuid().ToString("N"));
            Assert.Equal(new[] { "Core", "Curtain wall", "Lobby", "Slab" }, glb.LogicalMeshes.Select(m => m.Name).OrderBy(n => n));
            Assert.Equal("Glass", glb.LogicalMeshes.Single(m => m.Name == "Curtain wall").Primitives[0].Material.Name);
            // This document has no earth anchor set, so no metadata is sent.
            Assert.Null(model.Metadata);
            Assert.Equal(before, Count(doc));
        }

        [Fact]
        public void UploadSyncsTheCheckedViewsWithTheNotesOfTheModelItUploadsTo()
        {
            // Three named views are added but only two get checked below; the third must not
            // become a note.
            Model("Street view", "Aerial", "Unchecked");
            var name = "Views_" + Guid.NewGuid().ToString("N");
            int modelId, noteId;
            lock (Portal.Data)
            {
                // Seeds a model with a note whose text differs from "Street view" only in case and
                // surrounding spaces, and whose camera is empty.
                modelId = Portal.Data.NextModelId();
                noteId = Portal.Data.NextNoteId();
                Portal.Data.Models.Add(new Model { ProjectId = 102, ModelId = modelId, Name = name });
                Portal.Data.Notes.Add(new Note { ProjectId = 102, ModelId = modelId, NoteId = noteId, Text = " street VIEW ", Camera = new Camera() });
            }
            var panel = OpenPanel("ada@example.com", "lovelace1");
            Choose(panel, "Mill Street Lofts", name);
            OnUi(() =>
            {
                Find<CheckBox>(panel, "Street view").Checked = true;
                Find<CheckBox>(panel, "Aerial").Checked = true;
            });

            Note[] SyncedViews(int id)
            {
                Note[] found = null;
                WaitFor(() =>
                {
                    lock (Portal.Data)
                        found = Portal.Data.Notes.Where(n => n.ModelId == id).ToArray();
                    // Two notes, all with positions, means the seeded note was updated in place
                    // rather than a third note added.
                    return found.Length == 2 && found.All(n => n.Camera.Position != null);
                }, "the synced views of model " + id);
                return found;
            }

            Upload(panel, name);
            var notes = SyncedViews(modelId);
            Assert.Equal(new[] { "Aerial", "Street view" }, notes.Select(n => n.Text).OrderBy(t => t));
            Assert.Equal(new[] { 0d, -40, 2 }, notes.Single(n => n.Text == "Street view").Camera.Position);
            // Keeping the seeded NoteId shows the view matched the existing note despite the case
            // and spacing.
            Assert.Equal(noteId, notes.Single(n => n.Text == "Street view").NoteId);

            // A new name creates a new model, which gets its own pair of view notes.
            var (created, _) = Upload(panel, "New" + name);
            Assert.Equal(new[] { "Aerial", "Street view" }, SyncedViews(created.ModelId).Select(n => n.Text).OrderBy(t => t));
            // The first model's notes must be unchanged by the upload to the new one.
            lock (Portal.Data)
                Assert.Equal(notes, Portal.Data.Notes.Where(n => n.ModelId == modelId));
        }

        /// <summary>Clicks Export and answers the save dialog with the given button, as a user would.</summary>
        static void Export(Push2PortalPanel panel, string path, Gtk.ResponseType button)
        {
            // Polls for the visible file chooser: first it moves to the target folder and sets the
            // file name, then once Filename equals path it clicks the requested button.
            var answered = Task.Run(() => WaitFor(() =>
            {
                var dialog = Gtk.Window.ListToplevels().OfType<Gtk.FileChooserDialog>().FirstOrDefault(w => w.Visible);
                if (dialog?.Filename == path)
                {
                    ((Gtk.Button)dialog.GetWidgetForResponse((int)button)).Click();
                    return true;
                }
                if (dialog != null && dialog.SetCurrentFolder(Path.GetDirectoryName(path)))
                    dialog.CurrentName = Path.GetFileName(path);
                return false;
            }, "the save dialog"));
            // The click runs on its own task because it does not return while the dialog is open;
            // 30 seconds bounds a hang.
            Assert.True(Task.Run(() => Click(Field<Button>(panel, "_ExportButton"))).Wait(30000), "Export never returned");
            // Rethrows any failure from the dialog-answering task.
            answered.Wait();
        }

        [Fact]
        public void ExportWritesTheChosenFileAndCancellingWritesNothing()
        {
            var doc = Model();
            var panel = OpenPanel("ada@example.com", "lovelace1");
            var before = Count(doc);
            var path = Path.Combine(Path.GetTempPath(), "p2p_" + Guid.NewGuid().ToString("N") + ".glb");

            // Cancelling must write no file and leave the document untouched.
            Export(panel, path, Gtk.ResponseType.Cancel);
            Assert.False(File.Exists(path));
            Assert.Equal(before, Count(doc));

            // Uses the last checkbox with this text, the one the export reads.
            OnUi(() => Find<CheckBox>(panel, "Merge geometries?", true).Checked = false);
            Export(panel, path, Gtk.ResponseType.Accept);
            Assert.Equal(new[] { "Core", "Curtain wall", "Lobby", "Slab" }, ModelRoot.Load(path).LogicalMeshes.Select(m => m.Name).OrderBy(n => n));
            Assert.Equal(before, Count(doc));
            File.Delete(path);
        }

        [Fact]
        public void UploadFileReportsProgressAndARefusedPutReachesTheErrorSlot()
        {
            Start();
            Assert.True(Portal.TrySignIn("ada@example.com", "lovelace1", out var token, out var reason), reason);
            // Signs in directly and asks for a presigned PUT URL for project 101 and model 1002,
            // bypassing the panel.
            var url = (string)JObject.Parse(Push2PortalCommunication.PostRequest(Environment_Portal.GetUploadPreSignedURL(101, 1002), token, Portal.Data.ApiKey, "{\"fileName\":\"probe.glb\"}"))["presignedUrl"];
            var file = Path.GetTempFileName();
            // 100000 zero bytes give a known size for the progress and stored-length checks.
            File.WriteAllBytes(file, new byte[100000]);
            // One list per callback slot; each add locks its list because callbacks may come from
            // another thread.
            var slots = new[] { new List<string>(), new List<string>(), new List<string>(), new List<string>() };
            var actions = slots.Select(s => (Action<string>)(m => { lock (s) s.Add(m); })).ToArray();

            Push2PortalCommunication.UploadFile(url, file, actions);
            Assert.Equal("P2P - Uploading GLB model to the cloud...", slots[0][0]);
            Assert.Contains("100000", slots[0][1]);
            // 65.54% matches 65536 of the 100000 bytes read in the first step, then 100% as
            // reading ends.
            Assert.Equal(new[] { "P2P - 65.54% read into memory...", "P2P - 100% read into memory...", "P2P - 100% read into memory", "P2P - uploading to the cloud..." }, slots[1]);
            Assert.Equal("P2P - Successfully Pushed to Portal!", Assert.Single(slots[2]));
            Assert.Empty(slots[3]);
            lock (Portal.Data)
                Assert.Equal(100000, Portal.Data.Uploads.Single(u => url.Contains(u.Key)).Bytes.Length);

            // Cleared so the refused PUT can be shown to add no success message.
            slots[2].Clear();
            // Altering the signature makes the server refuse the PUT with Forbidden, sending its
            // body and status to the error slot.
            Push2PortalCommunication.UploadFile(url.Replace("signature=", "signature=x"), file, actions);
            File.Delete(file);
            Assert.Empty(slots[2]);
            Assert.Equal(new[] { "P2P - Error:{\"error\":\"The signature does not match\"}", "P2P - Unexpected status code returned: Forbidden" }, slots[3]);
        }
    }
}
