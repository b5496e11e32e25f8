/*
 * Hosts a Rhino dockable Eto panel that signs a user in through a web page and then lets them pick
 * a portal project and model. From there the user can upload or export an optimized GLB of the
 * visible geometry, show server notes as viewport callouts, and keep the document's earth anchor
 * point, model north, model forward and geo masks in step with the server. Sign-in reads the user
 * and token from the login page's redirect URL; then, on idle, it builds the tabbed main view,
 * fetches endpoints and the project list, and hooks document and command events. Choosing a
 * project requests its detail, which fills _ProjectToFiles by project name and rebinds the file
 * dropdown; choosing a file sets _CurrentlySelectedProjectFile, whose metadata feeds the server
 * geo text boxes. Server replies arrive through callbacks, and UI changes go through
 * Application.Instance.Invoke.
 */
using Eto.Drawing;
using Eto.Forms;
using Rhino.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Push2Portal.Communication;
using System.IO;
using Newtonsoft.Json;
using System.Threading.Tasks;
using Rhino.DocObjects;
using AWSUtil_SHoP;
using Push2Portal.MetaData;
using Rhino.Geometry;
using Rhino;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using System.Security.Cryptography;
using Rhino.Commands;
using System.Diagnostics;
using Extensions;
using System.Security.Policy;
using Push2Portal.UI;
using System.Transactions;
using shop.data;
using GeoJSON.Net.Geometry;
using GeoJSON.Net.Feature;
using Push2Portal.Optimization;


namespace Push2Portal.UI
{
    //Panel API docs: https://developer.rhino3d.com/guides/opennurbs/custom-panels-overview/
    //Eto API docs: https://pages.mcneel.com/docs/etodocs/Eto/index.html

    /// <summary>Stores panel content and settings for a Panel.</summary>
    [System.Runtime.InteropServices.Guid("0874C691-A083-4C05-9E31-96C2C63F7C7E")]
    public class Push2PortalPanel : Panel, IPanel
    {
        /// <summary>Returns the UUID of this panel</summary>
        public static Guid PanelId => typeof(Push2PortalPanel).GUID;

        //documentSerialNumber is the runtime serial number of the document to which this panel is associated
        private readonly uint m_document_sn = 0;
        /// <summary>
        /// Set from the "user=" part of the sign-in URL, lower-cased and trimmed; the Refresh
        /// button and the endpoint callback pass it to getAssociatedProjects.
        /// </summary>
        private string _User;
        /// <summary>
        /// Keyed by project name and rebuilt from each project list reply. ToDictionary throws on
        /// two projects with the same name, which the reply handler's catch reports in a message
        /// box.
        /// </summary>
        private Dictionary<string, API_Portal_Project> _AssociatedProjectList = new Dictionary<string, API_Portal_Project>();
        /// <summary>
        /// Set only by projectDropdown_SelectionChanged through getSelectedProject, so it stays
        /// null until a listed project is picked. Upload, notes, metadata download and file refresh
        /// all return early while it is null.
        /// </summary>
        private API_Portal_Project _CurrentlySelectedProject;
        /// <summary>
        /// The model entry the geo and upload actions target. The file dropdown handler sets it to
        /// a matching entry or clears it on an empty selection, and updateFileDropdown resets it to
        /// the entry named by the dropdown text. Its modelId makes an upload replace that model,
        /// and its metadata supplies the server north, base point and forward.
        /// </summary>
        private ProjectFile _CurrentlySelectedProjectFile;
        /// <summary>
        /// Model lists keyed by project name, filled by refreshProjectToFilesListHelper from
        /// project detail replies; findFile and the file dropdown handler look files up here by the
        /// selected project's name.
        /// </summary>
        private Dictionary<string, List<ProjectFile>> _ProjectToFiles = new Dictionary<string, List<ProjectFile>>();
        private Dictionary<TextDot, Guid> _TextDotToGuid = new Dictionary<TextDot, Guid>();

        /// <summary>
        /// Most buttons, labels and dropdowns are created once in the constructor with their
        /// handlers attached there, and displayMainGUI only places them into layouts.
        /// </summary>
        private ComboBox _ProjectDropdown;
        private ComboBox _FileDropdown;
        private Label _UserNameLabel;
        private Label _ModelUnitSystemLabel;
        private Label _GeoMaskLabel;
        private Button _FileRefreshButton;
        private Button _UploadButton;
        private Button _ExportButton;
        private Button _NotesShowButton;
        private Button _NotesHideButton;
        private Button _AddMaskButton;
        private Button _HighlightMaskButton;
        private Button _ResetMaskButton;
        private Button _EAPSyncToServerButton;
        private Button _EAPSyncFromServerButton;
        private Button _EAPSetButton;
        private Button _AddOrGetMBPButton;
        private Button _UpdateMBPButton;
        private Button _ResetMBPButton;
        private Button _UpdateModelNorthButton;
        private Button _AddOrGetModelNorthButton;
        private Button _ResetModelNorthButton;
        private Button _UpdateModelForwardButton;
        private Button _AddOrGetModelForwardButton;
        private Button _ResetModelForwardButton;
        /// <summary>
        /// These eight read-only text boxes are created in displayMainGUI, so they are null while
        /// the login view is shown; displayLocalEAP checks for that, the other display and clear
        /// helpers do not.
        /// </summary>
        private TextBox _CoordinatesOnServer;
        private TextBox _ModelBasePointOnServer;
        private TextBox _ModelNorthOnServer;
        private TextBox _ModelForwardOnServer;
        private TextBox _CoordinatesOnLocal;
        private TextBox _ModelBasePointOnLocal;
        private TextBox _ModelNorthOnLocal;
        private TextBox _ModelForwardOnLocal;
        private NamedViewPicker _NamedViewPicker;
        /// <summary>
        /// Mirrors of the Merge geometries, Upload Saved Views and Upload Geo Information check
        /// boxes; displayMainGUI sets each back to true alongside its checked box so flag and box
        /// agree.
        /// </summary>
        private bool _MergeMeshesOnExport = true;
        private bool _MergeMeshesOnUpload = true;
        private bool _UploadSavedViews = true;
        private bool _UploadGeoInfo = true;

        private WebView _LoginWebPage;
        /// <summary>
        /// Static, so every panel instance shares one temp GLB path; each constructor overwrites
        /// it, and export passes it by ref so the exporter can change it before upload reads it.
        /// </summary>
        private static string _TempFilePath = "";

        /// <summary>
        /// Null until Add Masks runs and reset to empty lists by Reset; passed to
        /// GetLocalProjectFileGeoInfo when geo info is built for upload or Send.
        /// </summary>
        private List<Polyline> _MaskingPolylines;
        /// <summary>
        /// Ids of the registered mask curves; Reset deletes only objects on the mask layer whose
        /// ids are in this list, and Highlight selects exactly these.
        /// </summary>
        private List<Guid> _MaskingPolylineCurvesGuids;

        private EndpointPinger _Pinger;
        /// <summary>
        /// Created on the first callout and emptied, not dropped, by clearNoteCallouts.
        /// </summary>
        private List<CalloutConduit> _NoteCallouts;

        /// <summary>
        /// Compared case-insensitively by FilterOutDefaultProjectName.
        /// </summary>
        public static readonly string DefaultProjectName = "Not Listed";

        /// Get label Text for geo-masking based on number of curves selected
        private string getGeoMaskLabelText(int numSelected = 0)
        {
            // For example, 3 registered polylines give "# selected: 3"; the default of 0 is the
            // text shown before any mask is added.
            return $"# selected: {numSelected}";
        }



        /// <summary>
        /// The member order 0, 1, 2 matches the X, Y, Z order that getProjectCoordinates uses for
        /// longitude, latitude and elevation.
        /// </summary>
        enum _GeoInd
        {
            Long = 0, Lat = 1, Elev = 2
        }


        /// <summary>
        /// Builds every control and hooks its handler, then shows only the login view; the main
        /// view is built later by signedInAndGetProjects once a token exists.
        /// </summary>
        public Push2PortalPanel(uint documentSerialNumber)
        {
            //constructor should set the documentSerialNumber and set the control content
            m_document_sn = documentSerialNumber;
            // Resolves to temp.glb inside the current user's roaming application data folder,
            // where optimizeAndSaveVisibleObjects writes the upload file.
            _TempFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "temp.glb");

            // Below Rhino 8, when CefLoaded has not been set, the WebView2 environment setup is
            // started; the call is not awaited, so construction continues at once.
            int rhVer = Rhino.RhinoApp.Version.Major;
            if (rhVer < 8 && !CefLoaded)
            {
                Helpers.WebView2Setup.InitializeWebView2EnvironmentAsync();
            }

            //containing UI elements
            _ModelUnitSystemLabel = new Label
            {
                Text = Rhino.RhinoDoc.ActiveDoc.ModelUnitSystem.ToString(),
                Width = 50
            };
            _UserNameLabel = new Label();
            _ProjectDropdown = new ComboBox { AutoComplete = true };
            // Attached once here; bindProjectList and updateFileDropdown replace the DataStore
            // later, and the handlers must cope with those replacements as well as user picks.
            _ProjectDropdown.SelectedValueChanged += projectDropdown_SelectionChanged;
            _FileDropdown = new ComboBox { AutoComplete = true };
            _FileDropdown.SelectedValueChanged += fileDropdown_SelectionChanged;
                
            // Although it sits on the project row, Refresh reloads the whole project list, and the
            // project reply in turn reloads the current project's files.
            _FileRefreshButton = new Button { Text = "Refresh" };
            _FileRefreshButton.Click += refreshButton_Click;
            
            _UploadButton = new Button { Text = "Upload" };
            _UploadButton.Click += uploadButton_Click;
            
            _ExportButton = new Button { Text = "Export" };
            _ExportButton.Click += exportButton_Click;
            
            _NotesShowButton = new Button { Text = "Show Notes" };
            _NotesShowButton.Click += notesShowButton_Click;

            _NotesHideButton = new Button { Text = "Hide Notes" };
            _NotesHideButton.Click += notesHideButton_Click;

            _AddMaskButton = new Button { Text = "Add Masks" };
            _AddMaskButton.Click += maskButton_Click;

            _HighlightMaskButton = new Button { Text = "Highlight" };
            _HighlightMaskButton.Click += maskHighlightButton_Click;

            _ResetMaskButton = new Button { Text = "Reset" };
            _ResetMaskButton.Click += maskResetButton_Click;

            // Starts at zero because no mask polylines are registered when the panel opens.
            _GeoMaskLabel = new Label { Text = getGeoMaskLabelText() };

            _EAPSyncFromServerButton = new Button { Text = "Receive ↓" };
            _EAPSyncFromServerButton.Click += eAPSyncFromServerButton_Click;

            _EAPSetButton = new Button { Text = "Manual Set EAP" };
            _EAPSetButton.Click += eAPSetButton_Click;

            _AddOrGetMBPButton = new Button { Text = "Highlight" };
            _AddOrGetMBPButton.Click += addOrGetEAPointButton_Click;

            _AddOrGetModelNorthButton = new Button { Text = "Highlight" };
            _AddOrGetModelNorthButton.Click += addOrGetModelNorthButton_Click;

            _AddOrGetModelForwardButton = new Button { Text = "Highlight" };
            _AddOrGetModelForwardButton.Click += addOrGetModelForwardButton_Click;

            _UpdateMBPButton = new Button { Text = "Update" };
            _UpdateMBPButton.Click += updateEAPButton_Click;

            _UpdateModelNorthButton = new Button { Text = "Update" };
            _UpdateModelNorthButton.Click += updateModelNorthButton_Click;

            _UpdateModelForwardButton = new Button { Text = "Update" };
            _UpdateModelForwardButton.Click += updateModelForwardButton_Click;

            _ResetMBPButton = new Button { Text = "Reset" };
            _ResetMBPButton.Click += resetMBPButton_Click;

            _ResetModelForwardButton = new Button { Text = "Reset" };
            _ResetModelForwardButton.Click += resetModelForwardButton_Click;
            
            _ResetModelNorthButton = new Button { Text = "Reset" };
            _ResetModelNorthButton.Click += resetModelNorthButton_Click;

            _EAPSyncToServerButton = new Button { Text = "Send ↑" };
            _EAPSyncToServerButton.Click += eAPSyncToServerButton_Click;

            // These styles apply to labels and group boxes inside this panel so they take the
            // panel's background.
            Styles.Add<Label>(null, c =>
            {
                c.BackgroundColor = Colors.Transparent;
            });

            Styles.Add<GroupBox>(null, c =>
            {
                c.BackgroundColor = Colors.Transparent;
            });

            // Every panel opens on the login page; the web view may sign in at once if the plugin
            // already holds a token, as loginPageLoaded shows.
            displayLoginGUI();
        }

        /// <summary>
        /// Does nothing unless the document has an earth location; otherwise model north becomes +Y
        /// and the edited anchor is assigned back so the document holds the new value.
        /// </summary>
        private void resetModelNorthButton_Click(object sender, EventArgs e)
        {
            var eap = RhinoDoc.ActiveDoc.EarthAnchorPoint;
            if (eap != null)
            {
                if (eap.EarthLocationIsSet())
                {
                    eap.ModelNorth = new Vector3d(0, 1, 0);
                    RhinoDoc.ActiveDoc.EarthAnchorPoint = eap;
                }
            }
        }

        private void updateModelNorthButton_Click(object sender, EventArgs e)
        {
            // Runs the EarthAnchorPoint command with two Enter presses in its script;
            // onCommandFinishedCheckIfEAP refreshes the local text boxes when it ends.
            RhinoApp.RunScript("_EarthAnchorPoint _Enter _Enter", true);
        }

        /// <summary>
        /// Shows the model north arrow: a curve whose name starts with the north key is reused and
        /// made visible and unlocked, otherwise a new 10-unit arrow is drawn from the origin along
        /// the current model north. A reused arrow keeps its old direction. The arrow is then the
        /// only selected object.
        /// </summary>
        private void addOrGetModelNorthButton_Click(object sender, EventArgs e)
        {
            var eap = RhinoDoc.ActiveDoc.EarthAnchorPoint;
            if (eap != null)
            {
                if (eap.EarthLocationIsSet())
                {
                    var targetPointName = RhinoFileUtilities.ModelNorthKeyInDoc;
                    RhinoObject curveObj = null;
                    var lingeringCurve = findCurveInDocument(targetPointName);
                    if (lingeringCurve != null)
                    {
                        unlockUnhideSingleObject(lingeringCurve);
                        curveObj = lingeringCurve;
                    }
                    else
                    {
                        // With scale 10, a model north of (0, 2, 0) is unitized inside
                        // addArrowheadCurve to (0, 1, 0), giving an arrow from the origin to (0,
                        // 10, 0).
                        var scale = 10f;
                        var normal = eap.ModelNorth;
                        var guid = addArrowheadCurve(normal, scale);
                        curveObj = RhinoDoc.ActiveDoc.Objects.FindId(guid);
                        // Naming the new arrow with the key is what lets findCurveInDocument find
                        // and reuse it on the next click.
                        curveObj.Name = targetPointName;
                    }
                    if (curveObj != null)
                    {
                        // CommitChanges stores the name or attribute edits made above before the
                        // object is selected.
                        curveObj.CommitChanges();
                        RhinoDoc.ActiveDoc.Objects.UnselectAll();
                        curveObj.Select(true, true, true, true, true, true);
                        RhinoDoc.ActiveDoc.Views.Redraw();
                    }
                }
            }
        }

        /// <summary>
        /// Stores +Y as the document's model forward, with no check for an earth location, unlike
        /// the north and base point resets.
        /// </summary>
        private void resetModelForwardButton_Click(object sender, EventArgs e)
        {
            var v = new Vector3d(0, 1, 0);
            RhinoFileUtilities.SaveModelForwardToDocument(v);
        }

        private void updateModelForwardButton_Click(object sender, EventArgs e)
        {
            // Returns at once if the user cancels the line prompt; otherwise v is the direction of
            // the picked line.
            var res = RhinoFileUtilities.PromptForLine(out var v);
            if (!res)
                return;

            // The forward direction is flattened to the XY plane and made unit length: a line from
            // (0,0,0) to (3,4,5) gives (3,4,0) and then (0.6,0.8,0). A vertical line flattens to a
            // zero vector, which Unitize cannot scale, so zero is saved.
            v.Z = 0;
            v.Unitize();

            RhinoFileUtilities.SaveModelForwardToDocument(v);

        }

        /// <summary>
        /// Works like the model north highlight, but draws the arrow along the stored model forward
        /// and does nothing when no forward is stored, whether or not an earth location is set.
        /// </summary>
        private void addOrGetModelForwardButton_Click(object sender, EventArgs e)
        {
            Vector3d v;
            var res = RhinoFileUtilities.TryGetModelForward(out v);
            if (res)
            {
                var targetPointName = RhinoFileUtilities.ModelForwardKeyInDoc;
                RhinoObject curveObj = null;
                var lingeringCurve = findCurveInDocument(targetPointName);
                if (lingeringCurve != null)
                {
                    unlockUnhideSingleObject(lingeringCurve);
                    curveObj = lingeringCurve;
                }
                else
                {
                    var scale = 10f;
                    var guid = addArrowheadCurve(v, scale);
                    curveObj = RhinoDoc.ActiveDoc.Objects.FindId(guid);
                    curveObj.Name = targetPointName;
                }
                if (curveObj != null)
                {
                    curveObj.CommitChanges();
                    RhinoDoc.ActiveDoc.Objects.UnselectAll();
                    curveObj.Select(true, true, true, true, true, true);
                    RhinoDoc.ActiveDoc.Views.Redraw();
                }
            }
        }

        /// <summary>
        /// Moves the model base point back to the world origin, only when the document has an earth
        /// location, and assigns the anchor back to the document.
        /// </summary>
        private void resetMBPButton_Click(object sender, EventArgs e)
        {
            var eap = RhinoDoc.ActiveDoc.EarthAnchorPoint;
            if (eap != null)
            {
                if (eap.EarthLocationIsSet())
                {
                    eap.ModelBasePoint = Point3d.Origin;
                    RhinoDoc.ActiveDoc.EarthAnchorPoint = eap;
                }
            }
        }

        /// <summary>
        /// The picked point, in model units, becomes the anchor's model base point and the anchor
        /// is assigned back; the user can cancel, leaving it unchanged.
        /// </summary>
        private void updateEAPButton_Click(object sender, EventArgs e)
        {
            Point3d point;
            var res = RhinoFileUtilities.PromptForPoint(out point);
            if (res)
            {
                var eap = RhinoDoc.ActiveDoc.EarthAnchorPoint;
                eap.ModelBasePoint = point;
                RhinoDoc.ActiveDoc.EarthAnchorPoint = eap;
            }
        }

        /// <summary>
        /// Shows the model base point as a named point object: an existing one is unlocked,
        /// unhidden and moved onto the current base point, otherwise a new point is added there and
        /// named with the key. The point is then the only selected object.
        /// </summary>
        private void addOrGetEAPointButton_Click(object sender, EventArgs e)
        {
            var eap = RhinoDoc.ActiveDoc.EarthAnchorPoint;
            if (eap != null)
            {
                if (eap.EarthLocationIsSet())
                {
                    var targetPointName = RhinoFileUtilities.ModelbasepointKeyInDoc;
                    RhinoObject pointObj = null;
                    var lingeringPoint = findPointInDocument(targetPointName);
                    if (lingeringPoint != null)
                    {
                        unlockUnhideSingleObject(lingeringPoint);
                        var p = lingeringPoint.Geometry as Rhino.Geometry.Point;
                        // The move is a translation by the difference of the two positions; a
                        // marker at (5,0,0) with base point (2,3,0) is moved by (-3,3,0).
                        moveRhinoPointObject(lingeringPoint.Id, p.Location, eap.ModelBasePoint);
                        pointObj = lingeringPoint;
                    }
                    else
                    {
                        var guid = RhinoDoc.ActiveDoc.Objects.AddPoint(eap.ModelBasePoint);
                        pointObj = RhinoDoc.ActiveDoc.Objects.FindId(guid);
                        pointObj.Name = targetPointName;
                    }
                    if (pointObj != null)
                    {
                        pointObj.CommitChanges();
                        RhinoDoc.ActiveDoc.Objects.UnselectAll();
                        pointObj.Select(true, true, true, true, true, true);
                        RhinoDoc.ActiveDoc.Views.Redraw();
                    }
                }
            }
        }

        /// <summary>
        /// Draws an arrow-tipped line from the world origin, scale units long, along direction. The
        /// vector is unitized first so only its direction counts: (0,0,4) with scale 10 ends at
        /// (0,0,10). The new curve's id is returned.
        /// </summary>
        private Guid addArrowheadCurve(Vector3d direction, float scale)
        {
            Point3d start = new Point3d(0, 0, 0);
            direction.Unitize();
            Point3d end = new Point3d(direction.X, direction.Y, direction.Z) * scale;
            var lineCurve = new LineCurve(start, end);

            var docAttr = RhinoDoc.ActiveDoc.CreateDefaultAttributes();
            // Starts from the document's default attributes so the arrow lands on the current
            // layer, then adds the end arrowhead decoration.
            docAttr.ObjectDecoration = ObjectDecoration.EndArrowhead;
            return RhinoDoc.ActiveDoc.Objects.AddCurve(lineCurve, docAttr);
        }

        /// <summary>
        /// Translates the object by to minus from and asks the document to delete the original, so
        /// the object ends up at to.
        /// </summary>
        private void moveRhinoPointObject(Guid pointObjId, Point3d from, Point3d to)
        {
            var delta = to - from;
            var t = Transform.Translation(delta);
            RhinoDoc.ActiveDoc.Objects.Transform(pointObjId, t, true);
        }

        /// Find the first `Point` object in the Rhino Document with the specified name.
        /// <param name="targetPointName">Name of the Rhino point to find in the document</param>
        private RhinoObject findPointInDocument(string targetPointName)
        {
            // Hidden and locked objects are included because the marker point is locked, as
            // unlockUnhideSingleObject notes, and may be hidden.
            var pointObjectEnumSetting = new ObjectEnumeratorSettings();
            pointObjectEnumSetting.ObjectTypeFilter = ObjectType.Point;
            pointObjectEnumSetting.HiddenObjects = true;
            pointObjectEnumSetting.LockedObjects = true;

            foreach (var rObj in RhinoDoc.ActiveDoc.Objects.GetObjectList(pointObjectEnumSetting))
            {
                var p = rObj.Geometry as Rhino.Geometry.Point;
                if (p != null)
                {
                    if (!String.IsNullOrEmpty(rObj.Name))
                    {
                        // Matching is by name prefix, and the first match in enumeration order is
                        // returned; points with empty names are skipped.
                        if (rObj.Name.StartsWith(targetPointName)) //can be "./Anchor-xxxxx"
                        {
                            return rObj;
                        }
                    }
                }
            }
            return null;
        }

        /// Find the first `Curve` object in the Rhino Document with the specified name.
        /// <param name="targetCurveName">Name of the Rhino curve to find in the document</param>
        private RhinoObject findCurveInDocument(string targetCurveName)
        {
            // Same search as findPointInDocument but for curves, so it finds the north and forward
            // arrows even when hidden or locked.
            var crvObjectEnumSetting = new ObjectEnumeratorSettings();
            crvObjectEnumSetting.ObjectTypeFilter = ObjectType.Curve;
            crvObjectEnumSetting.HiddenObjects = true;
            crvObjectEnumSetting.LockedObjects = true;

            foreach (var rObj in RhinoDoc.ActiveDoc.Objects.GetObjectList(crvObjectEnumSetting))
            {
                var p = rObj.Geometry as Curve;
                if (p != null)
                {
                    if (!String.IsNullOrEmpty(rObj.Name))
                    {
                        if (rObj.Name.StartsWith(targetCurveName)) //can be "./Anchor-xxxxx"
                        {
                            return rObj;
                        }
                    }
                }
            }
            return null;
        }

        /// Unlock/unhide a single object, if locked or hidden
        private bool unlockUnhideSingleObject(RhinoObject rhinoObject)
        {
            // Setting the mode to Normal clears both the locked and the hidden state in one
            // attribute change. The result is true only when a change was made and accepted; an
            // object that is already normal returns false.
            if (rhinoObject.IsLocked || rhinoObject.IsHidden)// this step is important, since anchor point is locked
            {
                var attribs = rhinoObject.Attributes.Duplicate();
                attribs.Mode = ObjectMode.Normal;
                return RhinoDoc.ActiveDoc.Objects.ModifyAttributes(rhinoObject, attribs, true);
            }
            return false;
        }

        /// <summary>
        /// Sends only the geo metadata of the selected model, built from the document's location
        /// settings and the registered masks, by modelId; the reply goes to
        /// updateMetadataInViewHelper to refresh the server text boxes.
        /// </summary>
        private void uploadModelMetadataToServer()
        {
            // If there is no local geo info, or no model file is chosen to send it to, nothing is
            // sent and no message is shown.
            var localFeature = RhinoFileUtilities.GetLocalProjectFileGeoInfo(_MaskingPolylines);
            if (localFeature == null || _CurrentlySelectedProjectFile == null)
                return;
            ModelMetadata md = new ModelMetadata
            {
                geo = localFeature
            };
            ProjectFile pf = new ProjectFile
            {
                modelId = _CurrentlySelectedProjectFile.modelId,
                metadata = md
            };

            Push2Portal.Communication.Push2PortalCommunication.UpdateModelMetadataAsync(pf,
                    Push2PortalPlugin.AuthToken,
                    updateMetadataInViewHelper);
        }

        /// <summary>
        /// Handles a server reply holding a model entry: its metadata replaces the selected file's
        /// metadata, then the server geo boxes are redrawn from that file. A reply that fails to
        /// parse is ignored, and the boxes are redrawn from the metadata already held.
        /// </summary>
        private void updateMetadataInViewHelper(string apiResponse)
        {
            try
            {
                var newPf = JsonConvert.DeserializeObject<ProjectFile>(apiResponse);
                //since refresh does not call the updater, we need to manually update the source list
                if (_CurrentlySelectedProjectFile != null)
                    _CurrentlySelectedProjectFile.metadata = newPf.metadata;
            }
            catch
            { }

            Application.Instance.Invoke(() =>
            {
                Vector3d modelNorth;
                Point3d mbp;
                // North and base point are shown together, so if either is missing from the
                // metadata neither box is updated.
                var modelNorthMissing = !RhinoFileUtilities.GetModelNorth(_CurrentlySelectedProjectFile, out modelNorth);
                var mbpMissing = !RhinoFileUtilities.GetModelBasePoint(_CurrentlySelectedProjectFile, out mbp, false);
                if (!modelNorthMissing && !mbpMissing)
                    displayServerModelNorthAndBasepoint(modelNorth, mbp);

                Vector3d modelForward;
                var modelForwardSucceeded = RhinoFileUtilities.GetModelForward(_CurrentlySelectedProjectFile, out modelForward);
                if (modelForwardSucceeded)
                    displayServerModelForward(modelForward);
            });
        }

        /// <summary>
        /// Copies the server's geo settings into the document. Project longitude and latitude are
        /// required. North and forward fall back to +Y and the base point to the origin when the
        /// selected model's metadata lacks them. An existing earth location is overwritten only
        /// after the user confirms. The server and local boxes are then redrawn.
        /// </summary>
        private void downloadModelMetadataFromServer()
        {
            if (_CurrentlySelectedProject == null)
                return;

            if (!_CurrentlySelectedProject.longitude.HasValue || !_CurrentlySelectedProject.latitude.HasValue)
            {
                MessageBox.Show("There is insufficient geo information on the server. Please update server first.");
                return;
            }

            Vector3d modelNorthOnServer;
            Point3d modelBasePointOnServer;
            Vector3d modelForwardOnServer;
            // Each value is taken from the metadata when the getter succeeds, else the fallback;
            // with no model selected the fallbacks apply, assuming the getters report failure for
            // a null file.
            modelNorthOnServer = RhinoFileUtilities.GetModelNorth(_CurrentlySelectedProjectFile, out modelNorthOnServer) ? modelNorthOnServer : new Vector3d(0, 1, 0);
            modelForwardOnServer = RhinoFileUtilities.GetModelForward(_CurrentlySelectedProjectFile, out modelForwardOnServer) ? modelForwardOnServer : new Vector3d(0, 1, 0);
            modelBasePointOnServer = RhinoFileUtilities.GetModelBasePoint(_CurrentlySelectedProjectFile, out modelBasePointOnServer, true) ? modelBasePointOnServer : Point3d.Origin;

            var eap = RhinoDoc.ActiveDoc.EarthAnchorPoint;
            var eapExists = eap != null && eap.EarthLocationIsSet();
            if (eapExists)
            {
                var res = MessageBox.Show("Are you sure to overwrite current Earth Anchor Point?", "Warning", MessageBoxButton.YesNo);
                // The dialog offers Yes and No, so only Yes passes; No or closing the dialog
                // leaves the document unchanged.
                if (res != System.Windows.MessageBoxResult.OK && res != System.Windows.MessageBoxResult.Yes)
                    return;
            }

            // Elevation is 0 when the project has none, because getProjectCoordinates fills Z with
            // 0 in that case.
            var coordinates = getProjectCoordinates();
            eap.EarthBasepointLongitude = coordinates.X;
            eap.EarthBasepointLatitude = coordinates.Y;
            eap.EarthBasepointElevation = coordinates.Z;
            eap.ModelNorth = modelNorthOnServer;
            eap.ModelBasePoint = modelBasePointOnServer;
            // Model forward is stored through RhinoFileUtilities separately from the earth anchor
            // point, before the anchor is assigned back.
            RhinoFileUtilities.SaveModelForwardToDocument(modelForwardOnServer);
            RhinoDoc.ActiveDoc.EarthAnchorPoint = eap;

            // The server box is labelled in meters, so the base point is divided by the conversion
            // factor for display only; with a factor of 1000, (5000, 0, 0) is shown as 5, 0, 0,
            // while the document keeps 5000.
            var modelBasePointOnServerInMeters = modelBasePointOnServer;
            var f = RhinoFileUtilities.GetUnitConversionFactor();
            if (f != 1)
                modelBasePointOnServerInMeters /= f;

            Application.Instance.Invoke(() =>
            {
                displayServerEAP(coordinates, modelNorthOnServer, modelBasePointOnServerInMeters);
                displayServerModelForward(modelForwardOnServer);
                displayLocalEAP();
            });
        }

        /// <summary>
        /// Exports the visible geometry to the temp GLB, then uploads it under the dropdown's model
        /// name to the selected project, with geo metadata and saved views when their check boxes
        /// are on. When a model entry is selected its modelId is sent so that model is replaced.
        /// Errors raised while starting are written to the command line.
        /// </summary>
        private void uploadModel()
        {
            if (_CurrentlySelectedProject == null)
                return ;

            var name = currentModelName;
            // A blank name or one containing a space is refused: "Tower A" is rejected, "Tower_A"
            // is accepted.
            if (String.IsNullOrWhiteSpace(name) || name.Contains(" "))
            {
                MessageBox.Show("Please Provide a File Name without spacing!");
                return;
            }
            try
            {
                string p2pPrompt = "P2P - ";

                // No dialog is shown; the file goes to _TempFilePath, and a failed export stops
                // the upload before anything is sent.
                var exported = optimizeAndSaveVisibleObjects(_MergeMeshesOnUpload, false);
                if (!exported)
                {
                    RhinoApp.WriteLine(p2pPrompt + "Aborting...");
                    RhinoApp.SetCommandPrompt("Command");
                    return;
                }

                RhinoApp.WriteLine(p2pPrompt + "Saving Metadata...");
                RhinoApp.SetCommandPrompt("Saving Metadata...");

                FeatureCollection localFeature = null;
                NoteData[] notesData = null;

                if (_UploadGeoInfo)
                {
                    localFeature = RhinoFileUtilities.GetLocalProjectFileGeoInfo(_MaskingPolylines);
                }
                if (_UploadSavedViews)
                {
                    notesData = RhinoFileUtilities.GetCamViews(_NamedViewPicker);
                }

                // Metadata stays null when geo upload is off or the document yields no geo info,
                // so the upload then carries no metadata.
                ModelMetadata md = null;
                if (localFeature != null)
                {
                    md = new ModelMetadata
                    {
                        geo = localFeature
                    };
                }
                RhinoApp.WriteLine(p2pPrompt + "Beginning Upload Process...");
                RhinoApp.SetCommandPrompt(p2pPrompt + "Beginning Upload Process...");

                ProjectFile pf = new ProjectFile
                {
                    name = currentModelName,
                    projectId = _CurrentlySelectedProject.projectId,
                    metadata = md
                };

                if (_CurrentlySelectedProjectFile != null)
                {
                    pf.modelId = _CurrentlySelectedProjectFile.modelId;
                }

                //upload the model and get updated API response; once the model the GLB goes to is
                //created or updated, pf carries its id and the saved views are sent to it
                Push2PortalCommunication.UploadFileRhinoWrapperAsync(
                    _TempFilePath, pf, Push2PortalPlugin.AuthToken,
                    refreshProjectToFilesListHelper,
                    response =>
                    {
                        updateMetadataInViewHelper(response);
                        // Saved views are sent as a second request after the model reply, and only
                        // when at least one view was collected.
                        if (notesData != null && notesData.Length > 0)
                        {
                            Push2PortalCommunication.UpdateModelSavedViewsAsync(pf.projectId, pf.modelId, notesData, Push2PortalPlugin.AuthToken, null);
                        }
                    },
                    msg => refreshProjectToFilesListAsync());
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("Error during upload: " + ex.Message);
            }
            // Resets the command prompt text whether the upload started or threw.
            RhinoApp.SetCommandPrompt("Command");
        }

        /// Generate the GLB file to be uploaded, save in temp path.
        /// Returns whether the exportation succeeded
        private bool optimizeAndSaveVisibleObjects( bool mergeMeshes, bool showDialog)
        {

            // Prepares layer and material names, builds optimized copies of the objects (joined by
            // material on their original layers when mergeMeshes is set, unjoined otherwise),
            // exports what is then selected, and finally deletes the leftover objects and the
            // layers the merge path created. The layer index list is filled only on the merge
            // path, so the layer removal has nothing to do otherwise.
            string p2pPrompt = "P2P - ";
            RhinoApp.WriteLine("P2P Process Started...");
            RhinoApp.SetCommandPrompt("P2P Process Started...");
            RhinoApp.WriteLine(p2pPrompt + "Cleaning up Layer Names...");
            RhinoApp.SetCommandPrompt(p2pPrompt + "Cleaning up Layer Names...");
            Push2PortalOptimization.CleanupLayerNames();
            RhinoApp.WriteLine(p2pPrompt + "Cleaning up Material Names...");
            RhinoApp.SetCommandPrompt(p2pPrompt + "Cleaning up Material Names...");
            Push2PortalOptimization.CleanupMaterialNames();
            RhinoApp.WriteLine(p2pPrompt + "Optimizing Model...");
            RhinoApp.SetCommandPrompt(p2pPrompt + "Optimizing Model...");

            var layerIndices = new List<int>();
            var matchedRhinoObjGuids = new List<Guid>();
            List<Guid> overallLeftoverIds;
            if (mergeMeshes)
            {
                overallLeftoverIds = Push2PortalOptimization.OptimizeByJoiningByMaterialButOnOriginalLayers(ref matchedRhinoObjGuids, ref layerIndices);
            }
            else
            {
                overallLeftoverIds = Push2PortalOptimization.OptimizeWithoutJoining(ref matchedRhinoObjGuids);
            }
            Push2PortalOptimization.SelectByGuids(matchedRhinoObjGuids, false);
            Push2PortalOptimization.SelectByGuids(overallLeftoverIds, false);

            RhinoApp.WriteLine(p2pPrompt + "Saving Optimized Model...");
            RhinoApp.SetCommandPrompt(p2pPrompt + "Saving Optimized Model...");
            bool exported = false;
            if (showDialog)
            {
                // The dialog path lets the user choose the export file; the upload path writes the
                // GLB straight to _TempFilePath.
                exported = IOUtil.ExportSelectedObjsToFile();
            }
            else
            {
                exported = IOUtil.ExportSelectedObjsToGLB(ref _TempFilePath, false);
            }
            if (exported)
            {
                RhinoApp.WriteLine(p2pPrompt + "Optimized Model Saved...");
                RhinoApp.SetCommandPrompt(p2pPrompt + "Optimized Model Saved...");
            }
            else
            {
                RhinoApp.WriteLine(p2pPrompt + "Optimized Model NOT Saved...");
                RhinoApp.SetCommandPrompt(p2pPrompt + "Optimized Model NOT Saved...");
            }
            RhinoApp.WriteLine(p2pPrompt + "Removing Optimized Model...");
            RhinoApp.SetCommandPrompt(p2pPrompt + "Removing Optimized Model...");
            // Cleanup runs whether or not the export succeeded.
            Push2PortalOptimization.RemoveRhinoObjsByGuids(overallLeftoverIds);
            Push2PortalOptimization.RemoveLayersByIndices(layerIndices);

            return exported;
        }

        /// Click setting earth anchor point button, bring up EAP command
        private void eAPSetButton_Click(object sender, EventArgs e)
        {
            // Opens the EarthAnchorPoint command so the user can set the location by hand; the
            // local boxes refresh when the command ends.
            RhinoApp.RunScript("_EarthAnchorPoint", true);
        }

        /// Upload model metadata to the server
        private void eAPSyncToServerButton_Click(object sender, EventArgs e)
        {
            uploadModelMetadataToServer();
        }

        /// Download model metadata from the server
        private void eAPSyncFromServerButton_Click(object sender, EventArgs e)
        {
            downloadModelMetadataFromServer();
        }


        /// Add the polylines on Rhino layer to the masking polygons, register polylines in the panel.
        /// Polylines that doesn't get registered will not be uploaded.
        private void maskButton_Click(object sender, EventArgs e)
        {
            // Yes asks SetMaskingPolygons to add the dedicated layer and copy curves; any other
            // answer passes false. The returned polylines and curve ids replace both mask lists,
            // and the label shows their count, or 0 when none came back.
            var mbr = System.Windows.MessageBox.Show("Would you like to add a dedicated geo masking layer and copy over selected curves?", "Warning", System.Windows.MessageBoxButton.YesNo);
            var addLayer = mbr.Equals(System.Windows.MessageBoxResult.Yes);
            (_MaskingPolylines, _MaskingPolylineCurvesGuids) = Push2Portal.MetaData.RhinoFileUtilities.SetMaskingPolygons(addLayer);
            if (_MaskingPolylines != null && _MaskingPolylines.Count > 0)
                _GeoMaskLabel.Text = getGeoMaskLabelText(_MaskingPolylines.Count);
            else
                _GeoMaskLabel.Text = getGeoMaskLabelText(0);
        }

        private void maskResetButton_Click(object sender, EventArgs e)
        {
            // The label reads zero and both lists are emptied whatever the answer, so Highlight
            // does nothing until masks are added again.
            _GeoMaskLabel.Text = getGeoMaskLabelText(0);
            var mbr = System.Windows.MessageBox.Show("Would you like to also remove the masking polygons and associated layer?", "Warning", System.Windows.MessageBoxButton.YesNo);
            if (mbr.Equals(System.Windows.MessageBoxResult.Yes))
            {
                //try remove polylines with guids
                int maskLayerIndex = RhinoDoc.ActiveDoc.Layers.FindByFullPath(RhinoFileUtilities.MaskingPolygonKeyInDoc, -1);
                // FindByFullPath returns -1 when the mask layer is missing.
                var objs = LayerObjectIterator.GetObjectsOnLayer(RhinoDoc.ActiveDoc, maskLayerIndex, false);
                int removedCnt = 0;
                bool allMaskPolylinesInLayer = true;
                foreach (var obj in objs)
                {
                    // Objects on the mask layer that were not registered are kept and block
                    // deletion of the layer: with 3 objects of which 2 are registered, 2 are
                    // deleted and the layer stays.
                    if (_MaskingPolylineCurvesGuids == null || !_MaskingPolylineCurvesGuids.Contains(obj.Id))
                    {
                        allMaskPolylinesInLayer = false;
                        continue;
                    }
                    if (RhinoDoc.ActiveDoc.Objects.Delete(obj, true))
                        removedCnt++;
                }
                // The layer goes only when every object on it was registered and the layer exists.
                // A current layer cannot be deleted, so the current layer moves to "Default", or
                // to index 0 if there is none, and the mask layer is unlocked first.
                if (allMaskPolylinesInLayer && maskLayerIndex >= 0)
                {
                    //remove layer
                    var layer = RhinoDoc.ActiveDoc.Layers[maskLayerIndex];
                    if (RhinoDoc.ActiveDoc.Layers.CurrentLayerIndex == maskLayerIndex)
                    {
                        int newLayerIdx = RhinoDoc.ActiveDoc.Layers.FindByFullPath("Default", -1);
                        if (newLayerIdx < 0)
                            newLayerIdx = 0;
                        RhinoDoc.ActiveDoc.Layers.SetCurrentLayerIndex(newLayerIdx, true);
                    }
                    if (layer.IsLocked)
                        layer.IsLocked = false;
                    RhinoDoc.ActiveDoc.Layers.Delete(maskLayerIndex, true);
                }
            }
            _MaskingPolylines = new List<Polyline>();
            _MaskingPolylineCurvesGuids = new List<Guid>();
        }

        /// <summary>
        /// Selects the registered mask curves so they stand out. Nothing happens unless both lists
        /// are non-empty; the label then shows the id count.
        /// </summary>
        private void maskHighlightButton_Click(object sender, EventArgs e)
        {
            if (_MaskingPolylines == null || _MaskingPolylines.Count == 0)
                return;
            if (_MaskingPolylineCurvesGuids == null || _MaskingPolylineCurvesGuids.Count == 0)
                return;
            RhinoDoc.ActiveDoc.Objects.UnselectAll();
            RhinoDoc.ActiveDoc.Objects.Select(_MaskingPolylineCurvesGuids, true);
            RhinoDoc.ActiveDoc.Views.Redraw();

            _GeoMaskLabel.Text = getGeoMaskLabelText(_MaskingPolylineCurvesGuids.Count);
        }

        /// Attempt to sign in, fill username, etc. 
        private void signInButton_Click(System.Object sender, EventArgs e)
        {
            _LoginWebPage.ExecuteScript("return handleLogin();");
        }

        /// Optimize the current objects, export to file
        private void exportButton_Click(object sender, EventArgs e)
        {
            // Uses the export tab's merge setting and lets the user pick the file; a thrown error
            // is written to the command line.
            try
            {
                optimizeAndSaveVisibleObjects(_MergeMeshesOnExport, true);
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("Error during upload: " + ex.Message);
            }
        }

        /// Upload the currently exported glb file to the cloud
        private void uploadButton_Click(object sender, EventArgs e)
        {
            uploadModel();
        }

        /// Refresh projects and files lists
        private void refreshButton_Click(object sender, EventArgs e)
        {
            try
            {
                // Reloads the project list for the signed-in user; the reply rebinds the dropdown
                // and then reloads the current project's files.
                getAssociatedProjects(_User);
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("Error during refresh: " + ex.Message);
            }
        }

        /// Sign out and go back to login view
        private void browserBackButton_Click(Object sender, EventArgs e)
        {
            try
            {
                Push2Portal.UI.Push2PortalPlugin.AuthToken = string.Empty;
                _LoginWebPage.Url = new Uri(Credentials.LoginURL);
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("Error thrown going back to login page: " + ex.Message);
            }
        }

        /// Hide notes callouts
        private void notesHideButton_Click(Object sender, EventArgs e)
        {
            // Disables and forgets every shown note callout.
            clearNoteCallouts();
        }

        /// Obtain notes from the server, display called outs in panel onto the map
        private void notesShowButton_Click(Object sender, EventArgs e)
        {
            // Needs a selected project and a selected model, whose modelId is -1 otherwise. Old
            // callouts are cleared first, then the notes are fetched and parsed on a worker thread
            // and each note becomes a collapsed callout at its converted position.
            if (_CurrentlySelectedProject == null)
                return;

            try
            {
                clearNoteCallouts();

                var modelId = currentModelId;
                if (modelId < 0)
                {
                    MessageBox.Show("Please Provide a File Name without spacing!");
                    return;
                }

                // The notes request and parsing run off the UI thread, so exceptions thrown inside
                // the task are not caught by the surrounding try block; its continuation reports them.
                var _ = Task.Run(() =>
                {
                    var notesJsonResponse = Notes.GetNotes(_CurrentlySelectedProject.projectId, modelId, Push2PortalPlugin.AuthToken, Credentials.P2PApiToken);
                    var notesData = JsonConvert.DeserializeObject<NoteData[]>(notesJsonResponse);

                    foreach (var noteData in notesData)
                    {
                        //note callout positions are in Unity space (y up), convert it to Rhino's z up
                        var px = noteData.position[0];
                        // Swapping the second and third components turns a y-up position into
                        // z-up: [1, 2, 3] becomes (1, 3, 2) before scaling and rotation.
                        var py = noteData.position[2];
                        var pz = noteData.position[1];


                        // The conversion factor scales each component, so with a factor of 2 the
                        // point (1, 3, 2) becomes (2, 6, 4) before the rotation from
                        // UnityToRhinoCoordinates is applied.
                        var unitFactor = RhinoFileUtilities.GetUnitConversionFactor();
                        var p = new Point3d(px * unitFactor, py * unitFactor, pz * unitFactor);
                        p.Transform(Transform.RotationZYX(
                                        UnityToRhinoCoordinates.Rotation.Z,
                                        UnityToRhinoCoordinates.Rotation.Y,
                                        UnityToRhinoCoordinates.Rotation.X));
                        // Callouts are added on the UI thread, where Hide and Show clear the list.
                        Application.Instance.Invoke(() => createNoteCallout(p, noteData.note));
                    }

                    RhinoDoc.ActiveDoc.Views.Redraw();
                }).ContinueWith(t => RhinoApp.WriteLine("Error during pulling notes: " + t.Exception.GetBaseException().Message), TaskContinuationOptions.OnlyOnFaulted);
                
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("Error during pulling notes: " + ex.Message);
            }
        }

        /// <summary>
        /// Disabling a conduit stops it drawing; the list is then emptied and views redraw, even
        /// when no callouts were ever shown.
        /// </summary>
        private void clearNoteCallouts()
        {
            if (_NoteCallouts != null)
            {
                foreach (var c in _NoteCallouts)
                {
                    c.Enabled = false;
                }
                _NoteCallouts.Clear();
            }
            RhinoDoc.ActiveDoc.Views.Redraw();
        }

        /// <summary>
        /// Adds one callout conduit at the given point, collapsed at first, with a CalloutClick
        /// built on it and enabled. The conduit is kept in _NoteCallouts so Hide can disable it
        /// later.
        /// </summary>
        private void createNoteCallout(Point3d position, String text)
        {
            CalloutConduit co = new CalloutConduit()
            {
                Anchor = position,
                Text = text,
                Enabled = true,
                Expanded = false
            };

            var click = new CalloutClick(co);
            click.Enabled = true;

            if (_NoteCallouts == null)
                _NoteCallouts = new List<CalloutConduit>();
            _NoteCallouts.Add(co);

            
            RhinoDoc.ActiveDoc.Views.Redraw();
        }

        /// <summary>
        /// Login view hosting the portal's web sign-in page.
        /// </summary>
        private void displayLoginGUI()
        {
            // Replaces the panel content with only the login web view.
            DynamicLayout mLayout = new DynamicLayout
            {
                DefaultSpacing = new Size(5, 5),
                Padding = new Padding(10)
            };

            _LoginWebPage = new WebView();
            // The load handler is hooked before the URL is set so the first page load is caught.
            _LoginWebPage.DocumentLoaded += loginPageLoaded;

            // The current token goes in the query; it is empty when signed out, and the portal
            // page decides from it whether to show sign-in.
            _LoginWebPage.Url = new Uri(Credentials.LoginURL + $"?token={Push2PortalPlugin.AuthToken}");
            _LoginWebPage.Size = new Size(250, 250);
            mLayout.AddSeparateRow(_LoginWebPage);
            Content = mLayout;
        }

        /// <summary>
        /// Main interface after successful login, with main, export, notes and saved views tabs.
        /// </summary>
        private void displayMainGUI()
        {
            // Builds the signed-in view with Main, Export, Notes and Saved Views tabs. The geo
            // text boxes and check boxes are new on each call, while the constructor's buttons and
            // dropdowns are reused. The merge and upload flags are set back to true to match their
            // checked boxes.
            TabControl tabs = new TabControl();
            var loginLbl = new Label() { Text = "Signed in as:" };

            CheckBox mergeMeshesCheckBoxOnUpload = new CheckBox { Checked = true, Text = "Merge geometries?" };
            _MergeMeshesOnUpload = true;
            mergeMeshesCheckBoxOnUpload.CheckedChanged += (sender, e) => _MergeMeshesOnUpload = mergeMeshesCheckBoxOnUpload.Checked.Value;

            TableLayout main_tpg = new TableLayout
            {
                Padding = new Padding(10),
                Spacing = new Size(5, 5),
                Rows =
                {
                    new TableRow(loginLbl, new TableCell(_UserNameLabel, true)),
                    new TableRow(new Label { Text = "Project:" }, _ProjectDropdown, _FileRefreshButton),
                    new TableRow(new Label { Text = "File:"}, _FileDropdown),
                }
            };

            int textBoxWidth = 200;
            _CoordinatesOnServer = new TextBox { Enabled = false, Width = textBoxWidth };
            // The base point boxes are 55 narrower than the others so the box, 5 spacing and
            // 50-wide unit label together fill the same 200 width.
            _ModelBasePointOnServer = new TextBox { Enabled = false, Width = textBoxWidth - 55 };
            _ModelNorthOnServer = new TextBox { Enabled = false, Width = textBoxWidth };
            _ModelForwardOnServer = new TextBox { Enabled = false, Width = textBoxWidth };
            _CoordinatesOnLocal = new TextBox { Enabled = false, Width = textBoxWidth };
            _ModelBasePointOnLocal = new TextBox { Enabled = false, Width = textBoxWidth - 55 };
            _ModelNorthOnLocal = new TextBox { Enabled = false, Width = textBoxWidth };
            _ModelForwardOnLocal = new TextBox { Enabled = false, Width = textBoxWidth };

            StackLayout geo_stack = new StackLayout
            {
                Padding = new Padding(10),
                Orientation = Orientation.Vertical,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Spacing = 5,
                Items =
                {
                    new GroupBox
                    {
                        Text = "Server:",
                        Padding = new Padding(5),
                        Content = new StackLayout
                        {
                            Orientation = Orientation.Vertical,
                            HorizontalContentAlignment = HorizontalAlignment.Stretch,
                            Spacing = 5,
                            Items =
                            {
                                new GroupBox
                                {
                                    Text = "Lat, Long:",
                                    Padding = new Padding(5),
                                    Width = 220,
                                    Content = new StackLayout
                                    {
                                        Orientation = Orientation.Vertical,
                                        HorizontalContentAlignment = HorizontalAlignment.Right,
                                        Spacing = 5,
                                        Items = { _CoordinatesOnServer }
                                    }
                                },
                                new GroupBox
                                {
                                    Text = "Model Base Point:",
                                    Padding = new Padding(5),
                                    Width = 220,
                                    Content = new StackLayout
                                    {
                                        Orientation = Orientation.Vertical,
                                        HorizontalContentAlignment = HorizontalAlignment.Right,
                                        Spacing = 5,
                                        Items =
                                        {
                                            new StackLayout
                                            {
                                                // The server base point is always labelled in
                                                // meters, matching the division done in
                                                // downloadModelMetadataFromServer.
                                                Orientation = Orientation.Horizontal,
                                                Spacing = 5,
                                                Items =
                                                {
                                                    _ModelBasePointOnServer,
                                                    new Label { Text = UnitSystem.Meters.ToString(), Width = 50 }
                                                }
                                            }
                                        }
                                    }
                                },
                                new GroupBox
                                {
                                    Text = "Model North:",
                                    Padding = new Padding(5),
                                    Width = 220,
                                    Content = new StackLayout
                                    {
                                        Orientation = Orientation.Vertical,
                                        HorizontalContentAlignment = HorizontalAlignment.Right,
                                        Spacing = 5,
                                        Items = { _ModelNorthOnServer }
                                    }
                                },
                                new GroupBox
                                {
                                    Text = "Model Forward:",
                                    Padding = new Padding(5),
                                    Width = 220,
                                    Content = new StackLayout
                                    {
                                        Orientation = Orientation.Vertical,
                                        HorizontalContentAlignment = HorizontalAlignment.Right,
                                        Spacing = 5,
                                        Items = { _ModelForwardOnServer }
                                    }
                                }
                            }
                        }
                    },
                    _EAPSyncFromServerButton,
                    _EAPSyncToServerButton,
                    new GroupBox
                    {
                        Text = "Local:",
                        Padding = new Padding(5),
                        Content = new StackLayout
                        {
                            Orientation = Orientation.Vertical,
                            HorizontalContentAlignment = HorizontalAlignment.Stretch,
                            Spacing = 5,
                            Items =
                            {
                                new GroupBox
                                {
                                    Text = "Lat, Long:",
                                    Padding = new Padding(5),
                                    Width = 220,
                                    Content = new StackLayout
                                    {
                                        Orientation = Orientation.Vertical,
                                        HorizontalContentAlignment = HorizontalAlignment.Right,
                                        Spacing = 5,
                                        Items = { _CoordinatesOnLocal }
                                    }
                                },
                                new GroupBox
                                {
                                    Text = "Model Base Point:",
                                    Padding = new Padding(5),
                                    Width = 220,
                                    Content = new StackLayout
                                    {
                                        Orientation = Orientation.Vertical,
                                        HorizontalContentAlignment = HorizontalAlignment.Right,
                                        Spacing = 5,
                                        Items =
                                        {
                                            new StackLayout
                                            {
                                                // The local base point sits next to the document's
                                                // unit label, which checkPotentialUnitChanged keeps
                                                // current.
                                                Items = { _ModelBasePointOnLocal, _ModelUnitSystemLabel },
                                                Orientation = Orientation.Horizontal,
                                                HorizontalContentAlignment = HorizontalAlignment.Center,
                                                Spacing = 5
                                            },
                                            new StackLayout
                                            {
                                                Items = { _ResetMBPButton, _AddOrGetMBPButton, _UpdateMBPButton },
                                                Orientation = Orientation.Horizontal,
                                                HorizontalContentAlignment = HorizontalAlignment.Center,
                                                Spacing = 5
                                            }
                                        }
                                    }
                                },
                                new GroupBox
                                {
                                    Text = "Model North:",
                                    Width = 220,
                                    Content = new StackLayout
                                    {
                                        Orientation = Orientation.Vertical,
                                        HorizontalContentAlignment = HorizontalAlignment.Right,
                                        Spacing = 5,
                                        Items =
                                        {
                                            new StackLayout
                                            {
                                                Items = { _ModelNorthOnLocal },
                                                Orientation = Orientation.Horizontal,
                                                HorizontalContentAlignment = HorizontalAlignment.Center,
                                                Spacing = 5
                                            },
                                            new StackLayout
                                            {
                                                Items = { _ResetModelNorthButton, _AddOrGetModelNorthButton, _UpdateModelNorthButton },
                                                Orientation = Orientation.Horizontal,
                                                HorizontalContentAlignment = HorizontalAlignment.Center,
                                                Spacing = 5
                                            }
                                        }
                                    }
                                },
                                new GroupBox
                                {
                                    Text = "Model Forward:",
                                    Width = 220,
                                    Content = new StackLayout
                                    {
                                        Orientation = Orientation.Vertical,
                                        HorizontalContentAlignment = HorizontalAlignment.Right,
                                        Spacing = 5,
                                        Items =
                                        {
                                            new StackLayout
                                            {
                                                Items = { _ModelForwardOnLocal },
                                                Orientation = Orientation.Horizontal,
                                                HorizontalContentAlignment = HorizontalAlignment.Center,
                                                Spacing = 5
                                            },
                                            new StackLayout
                                            {
                                                Items = { _ResetModelForwardButton, _AddOrGetModelForwardButton, _UpdateModelForwardButton },
                                                Orientation = Orientation.Horizontal,
                                                HorizontalContentAlignment = HorizontalAlignment.Center,
                                                Spacing = 5
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    },
                    _EAPSetButton,
                    new GroupBox
                    {
                        Text = "Geo Masks:",
                        Padding = new Padding(5),
                        Content = new StackLayout
                        {
                            Items =
                            {
                                _GeoMaskLabel,
                                new StackLayout
                                {
                                    Items = { _ResetMaskButton, _HighlightMaskButton, _AddMaskButton },
                                    Orientation = Orientation.Horizontal,
                                    HorizontalContentAlignment = HorizontalAlignment.Center,
                                    Spacing = 5
                                }
                            },
                            Orientation = Orientation.Vertical,
                            HorizontalContentAlignment = HorizontalAlignment.Right,
                            Spacing = 5
                        }
                    }
                }
            };
            // Runs after the local text boxes above exist, so this first fill does not hit
            // displayLocalEAP's null guard.
            Application.Instance.Invoke(() => displayLocalEAP());
            GroupBox geo_grpbx = new GroupBox
            {
                Text = "Geo-Location",
                Content = geo_stack
            };

            CheckBox uploadSavedViewsCheckBox = new CheckBox { Checked = true, Text = "Upload Saved Views?" };
            CheckBox uploadGeoInfoCheckBox = new CheckBox { Checked = true, Text = "Upload Geo Information?" };
            _UploadSavedViews = true;
            _UploadGeoInfo = true;
            // Each toggle only updates its flag; uploadModel reads the flags when Upload is
            // clicked.
            uploadSavedViewsCheckBox.CheckedChanged += (sender, e) => _UploadSavedViews = uploadSavedViewsCheckBox.Checked.Value;
            uploadGeoInfoCheckBox.CheckedChanged += (sender, e) => _UploadGeoInfo = uploadGeoInfoCheckBox.Checked.Value;

            TableLayout upload_tpg = new TableLayout
            {
                Padding = new Padding(10),
                Spacing = new Size(5, 5),
                Rows =
                {
                    new TableRow( mergeMeshesCheckBoxOnUpload ),
                    new TableRow( uploadGeoInfoCheckBox ),
                    new TableRow( uploadSavedViewsCheckBox ),
                    new TableRow(_UploadButton)
                }
            };
            GroupBox upload_grpbx = new GroupBox
            {
                Text = "Upload Parameters",
                Content = upload_tpg
            };

            DynamicLayout main_dynLayout = new DynamicLayout
            {
                DefaultSpacing = new Size(5, 5),
                Padding = new Padding(10)
            };
            main_dynLayout.AddSeparateRow(main_tpg);
            main_dynLayout.AddSeparateRow(upload_grpbx);
            main_dynLayout.AddSeparateRow(geo_grpbx);
            // The null row takes up the spare height so the groups above stay at the top.
            main_dynLayout.Add(null);

            Scrollable main_scroll = new Scrollable
            {
                Content = main_dynLayout
            };
            TabPage main_tab = new TabPage
            {
                Text = "Main",
                Content = main_scroll,
            };
            tabs.Pages.Add(main_tab);

            CheckBox mergeMeshesCheckBoxOnExport = new CheckBox { Checked = true, Text = "Merge geometries?" };
            _MergeMeshesOnExport = true;
            mergeMeshesCheckBoxOnExport.CheckedChanged += (sender, e) => _MergeMeshesOnExport = mergeMeshesCheckBoxOnExport.Checked.Value;
            DynamicLayout export_dynLayout = new DynamicLayout
            {
                DefaultSpacing = new Size(5, 5),
                Padding = new Padding(10)
            };
            export_dynLayout.AddSeparateRow(mergeMeshesCheckBoxOnExport);
            export_dynLayout.AddSeparateRow(_ExportButton);
            export_dynLayout.AddSeparateRow();
            TabPage export_tab = new TabPage()
            {
                Text = "Export",
                Content = export_dynLayout
            };
            tabs.Pages.Add(export_tab);

            DynamicLayout notes_dynLayout = new DynamicLayout
            {
                DefaultSpacing = new Size(5, 5),
                Padding = new Padding(10)
            };
            GroupBox toggle_grpbx = new GroupBox
            {
                Text = "Notes",
                Content = new StackLayout
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalContentAlignment = HorizontalAlignment.Center,
                    Items = { _NotesShowButton, _NotesHideButton }
                }
            };
            notes_dynLayout.AddSeparateRow(toggle_grpbx);
            notes_dynLayout.AddSeparateRow();
            TabPage notes_tab = new TabPage()
            {
                Text = "Notes",
                Content = notes_dynLayout
            };
            tabs.Pages.Add(notes_tab);

            DynamicLayout views_dynLayout = new DynamicLayout
            {
                DefaultSpacing = new Size(5, 5),
                Padding = new Padding(10)
            };
            // The picker is kept in a field because uploadModel reads the saved views from it.
            views_dynLayout.Add(_NamedViewPicker = new NamedViewPicker());
            TabPage views_tab = new TabPage()
            {
                Text = "Saved Views",
                Content = views_dynLayout
            };
            tabs.Pages.Add(views_tab);

            // Replacing Content drops the login web view.
            Content = tabs;
        }




        /// User select different model file name from dropdown list,
        /// update stored file names, update UI for server geo info regardless
        private void fileDropdown_SelectionChanged(object sender, EventArgs e)
        {

            // Server north, base point and forward are cleared before the lookup so a file without
            // them shows blanks; project coordinates stay because they come from the project. An
            // empty selection clears the selected file.
            if (_CurrentlySelectedProject == null)
                return;

            var t = _FileDropdown.SelectedValue as string;
            clearServerModelNorthAndBasepoint();
            if (string.IsNullOrWhiteSpace(t))
            {
                _CurrentlySelectedProjectFile = null;
                return;
            }

            // Files are matched by name; the loop does not stop at a match, so if two entries
            // share a name the last wins. When none matches, the previously selected file is kept.
            if (_ProjectToFiles.ContainsKey(_CurrentlySelectedProject.name))
            {
                ProjectFile matchedFile = null;
                foreach (var pf in _ProjectToFiles[_CurrentlySelectedProject.name])
                {
                    if (pf.name == t)
                        matchedFile = pf;
                }
                if (matchedFile == null)
                    return;

                _CurrentlySelectedProjectFile = matchedFile;

                Vector3d modelNorth;
                Point3d mbp;
                var modelNorthExists = RhinoFileUtilities.GetModelNorth(_CurrentlySelectedProjectFile, out modelNorth);
                var mbExists = RhinoFileUtilities.GetModelBasePoint(_CurrentlySelectedProjectFile, out mbp, false);
                if (modelNorthExists && mbExists)
                    displayServerModelNorthAndBasepoint(modelNorth, mbp);

                Vector3d modelForward;
                var modelForwardSucceeded = RhinoFileUtilities.GetModelForward(_CurrentlySelectedProjectFile, out modelForward);
                if (modelForwardSucceeded)
                    displayServerModelForward(modelForward);
            }

        }

        /// User select a project from dropdown list, get project files,
        /// update stored project names, update UI for server geo info regardless
        private void projectDropdown_SelectionChanged(object sender, EventArgs e)
        {
            // Records the picked project, or null when its name is not in _AssociatedProjectList.
            // It then starts the file list request, clears every server geo box and shows the
            // project's coordinates.
            _CurrentlySelectedProject = getSelectedProject();
            refreshProjectToFilesListAsync();
            clearServerEAP();
            var coordinates = getProjectCoordinates();
            // The default vector is (0, 0, 0), so a project with missing coordinates shows
            // nothing, and so does one at exactly 0, 0 with no elevation.
            if (coordinates != default(Vector3f))
            {
                displayServerCoordinates(coordinates);
            }
        }

        /// Display the Earth Anchor Point information from the current Rhino document.
        private void displayLocalEAP()
        {
            // Returns until displayMainGUI has built the text boxes.
            if (_CoordinatesOnLocal == null)
                return;
            var eap = RhinoDoc.ActiveDoc.EarthAnchorPoint;
            // When no earth location is set, the three location boxes keep whatever text they had;
            // forward is still refreshed.
            if (eap.EarthLocationIsSet())
            {
                // Latitude comes first, then longitude; "0.####" keeps up to four decimals, so
                // 40.712776 shows as 40.7128 and 3.0 as 3.
                _CoordinatesOnLocal.Text = $"{eap.EarthBasepointLatitude.ToString("0.####")}, {eap.EarthBasepointLongitude.ToString("0.####")}";
                _ModelBasePointOnLocal.Text = $"{eap.ModelBasePoint.X.ToString("0.####")}, {eap.ModelBasePoint.Y.ToString("0.####")}, {eap.ModelBasePoint.Z.ToString("0.####")}";
                var mn = eap.ModelNorth;
                // North is unitized only for display: a stored (0, 5, 0) shows as 0, 1, 0.
                mn.Unitize();
                _ModelNorthOnLocal.Text = $"{mn.X.ToString("0.####")}, {mn.Y.ToString("0.####")}, {mn.Z.ToString("0.####")}";
            }
            Vector3d modelForward;
            var modelForwardExists = RhinoFileUtilities.TryGetModelForward(out modelForward);
            if (modelForwardExists)
            {
                // Forward is shown as stored, without unitizing.
                _ModelForwardOnLocal.Text = $"{modelForward.X.ToString("0.####")}, {modelForward.Y.ToString("0.####")}, {modelForward.Z.ToString("0.####")}";
            }
        }
        private void clearLocalEAP()
        {
            _CoordinatesOnLocal.Text = String.Empty;
            _ModelBasePointOnLocal.Text = String.Empty;
            _ModelNorthOnLocal.Text = String.Empty;
            _ModelForwardOnLocal.Text = String.Empty;
        }

        /// <summary>
        /// The input holds longitude, latitude and elevation in X, Y and Z; the box shows latitude
        /// then longitude and omits elevation: (-74.006, 40.7128, 10) shows as 40.7128, -74.006.
        /// </summary>
        private void displayServerEAP(Vector3d longLatElev, Vector3d modelNorth, Point3d modelBasepoint)
        {
            _CoordinatesOnServer.Text = $"{longLatElev.Y.ToString("0.####")}, {longLatElev.X.ToString("0.####")}";
            _ModelBasePointOnServer.Text = $"{modelBasepoint.X.ToString("0.####")}, {modelBasepoint.Y.ToString("0.####")}, {modelBasepoint.Z.ToString("0.####")}";
            // modelNorth is a struct parameter, so unitizing it here leaves the caller's vector
            // unchanged.
            modelNorth.Unitize();
            _ModelNorthOnServer.Text = $"{modelNorth.X.ToString("0.####")}, {modelNorth.Y.ToString("0.####")}, {modelNorth.Z.ToString("0.####")}";
        }

        private void displayServerModelForward(Vector3d modelForward)
        {
            _ModelForwardOnServer.Text = $"{modelForward.X.ToString("0.####")}, {modelForward.Y.ToString("0.####")}, {modelForward.Z.ToString("0.####")}";
        }

        /// <summary>
        /// Same as displayServerEAP without the coordinates, for replies that carry model metadata
        /// but no project location.
        /// </summary>
        private void displayServerModelNorthAndBasepoint(Vector3d modelNorth, Point3d modelBasepoint)
        {
            _ModelBasePointOnServer.Text = $"{modelBasepoint.X.ToString("0.####")}, {modelBasepoint.Y.ToString("0.####")}, {modelBasepoint.Z.ToString("0.####")}";
            modelNorth.Unitize();
            _ModelNorthOnServer.Text = $"{modelNorth.X.ToString("0.####")}, {modelNorth.Y.ToString("0.####")}, {modelNorth.Z.ToString("0.####")}";
        }

        /// <summary>
        /// Used when only the project's location is known, before any model is chosen.
        /// </summary>
        private void displayServerCoordinates(Vector3d longLatElev)
        {
            _CoordinatesOnServer.Text = $"{longLatElev.Y.ToString("0.####")}, {longLatElev.X.ToString("0.####")}";
        }

        /// <summary>
        /// Full clear, used when the project changes.
        /// </summary>
        private void clearServerEAP()
        {
            _CoordinatesOnServer.Text = String.Empty;
            _ModelBasePointOnServer.Text = String.Empty;
            _ModelNorthOnServer.Text = String.Empty;
            _ModelForwardOnServer.Text = String.Empty;
        }

        /// <summary>
        /// Partial clear, used when only the file changes, since the coordinates belong to the
        /// project.
        /// </summary>
        private void clearServerModelNorthAndBasepoint()
        {
            _ModelBasePointOnServer.Text = String.Empty;
            _ModelNorthOnServer.Text = String.Empty;
            _ModelForwardOnServer.Text = String.Empty;
        }

        /// Has the login page loaded successfully?
        void loginPageLoaded(Object sender, WebViewLoadedEventArgs e)
        {
            // Runs for the first load only. With no token the page is awaiting sign-in, so later
            // loads go to signInLoaded. With a token, this load is treated as signed in at once.
            if (String.IsNullOrWhiteSpace(Push2PortalPlugin.AuthToken))
            {
                _LoginWebPage.DocumentLoaded -= loginPageLoaded;
                _LoginWebPage.DocumentLoaded += signInLoaded;
            }
            else
            {
                _LoginWebPage.DocumentLoaded -= loginPageLoaded;
                //for closed but not logged-out case
                signInLoaded(sender, e);
            }
        }

        /// Helper for rhino2 on close of cef form
        static void QueueOnIdle(Action action)
        {
            // The handler unhooks itself before running, so the action runs once, on the next
            // idle.
            EventHandler handler = null;
            handler = (s, e) =>
            {
                RhinoApp.Idle -= handler;
                action();
            };
            RhinoApp.Idle += handler;
        }

        /// Has the login page loaded AND attempted to redirt to localhost? This allows us
        /// to intercept userName and authToken.
        void signInLoaded(Object sender, WebViewLoadedEventArgs e)
        {
            // The whole URL is split on '?', so each part after a '?' is checked on its own.
            // "…?user=Ann?token=abc" gives user "Ann", stored as "ann", and token "abc".
            // Parameters joined by '&' stay in one part: "user=Ann&token=x" makes the user
            // "Ann&token=x".
            Uri signedInUri = e.Uri;

            var parms = signedInUri.ToString().Split('?');
            foreach (var p in parms)
            {
                if (p.ToLower().StartsWith("user="))
                {
                    var u = p.Substring(5);
                    _UserNameLabel.Text = u;
                    if (!String.IsNullOrWhiteSpace(u))
                        _User = u.ToLower().Trim();
                }
                else if (p.ToLower().StartsWith("token="))
                {
                    var t = p.Substring(6);
                    Push2PortalPlugin.AuthToken = t;
                }
            }

            // The switch to the main view, with its project fetch, waits for the next idle. This
            // handler stays attached, so each later page load parses its URL and queues this
            // again.
            QueueOnIdle(() =>
            {
                CursorFix.RestoreCursor();
                Rhino.RhinoApp.SetFocusToMainWindow();
                signedInAndGetProjects();
            });
        }

        /// Called in UI thread, put project list into dropdown
        private void bindProjectList(List<string> projectListFromDatabase)
        {

            // Remembers the selected name, empties the dropdown, loads the new names and restores
            // the selection by that name.
            Application.Instance.Invoke(() =>
            {
                var selKey = _ProjectDropdown.SelectedKey;
                _ProjectDropdown.DataStore = null;
                _ProjectDropdown.SelectedIndex = -1;

                _ProjectDropdown.DataStore = projectListFromDatabase;
                _ProjectDropdown.SelectedKey = selKey;
                // Where restoring the key raises no selection event, the handler runs here instead.
                if (_CurrentlySelectedProject == null && _ProjectDropdown.SelectedIndex >= 0)
                    projectDropdown_SelectionChanged(_ProjectDropdown, EventArgs.Empty);
            });
        }

        /// Once we have valid authtoken, get user projects, setup api endpoints.
        private void signedInAndGetProjects()
        {
            //do not check login explicitly but rely on authtoken not empty!
            displayMainGUI();

            // The project list is requested only after the endpoint request answers; that response
            // itself is not used.
            setupAPIendpoint((string response) => getAssociatedProjects(_User));
            // Each handler is removed before being added so repeated sign-ins leave exactly one
            // subscription per event.
            Rhino.Commands.Command.EndCommand -= onCommandFinishedCheckIfEAP;
            Rhino.Commands.Command.EndCommand += onCommandFinishedCheckIfEAP;
            RhinoDoc.DocumentPropertiesChanged -= checkPotentialUnitChanged;
            RhinoDoc.DocumentPropertiesChanged += checkPotentialUnitChanged;
            RhinoDoc.DocumentPropertiesChanged -= checkPotentialEAPChanged;
            RhinoDoc.DocumentPropertiesChanged += checkPotentialEAPChanged;
        }

        /// <summary>
        /// Only when the unit name differs from the label, for example "Millimeters" becoming
        /// "Meters", are the label and local boxes refreshed.
        /// </summary>
        private void checkPotentialUnitChanged(Object sender, DocumentEventArgs e)
        {
            UnitSystem curUnit = Rhino.RhinoDoc.ActiveDoc.ModelUnitSystem;
            if (_ModelUnitSystemLabel.Text != curUnit.ToString())
            {
                Application.Instance.Invoke(() =>
                {
                    _ModelUnitSystemLabel.Text = curUnit.ToString();
                    displayLocalEAP();
                });
            }
        }

        /// <summary>
        /// Any document property change refreshes the local geo boxes, as anchor edits may arrive
        /// this way.
        /// </summary>
        private void checkPotentialEAPChanged(Object sender, DocumentEventArgs e)
        {
            Application.Instance.Invoke(() =>
            {
                displayLocalEAP();
            });
        }

        /// <summary>
        /// The match is case-insensitive on the command's English name, so any command whose name
        /// contains it triggers a refresh.
        /// </summary>
        private void onCommandFinishedCheckIfEAP(Object sender, CommandEventArgs e)
        {
            //EarthAnchorPoint
            if (e.CommandEnglishName.ToLower().Contains("earthanchorpoint"))
            {

                Application.Instance.Invoke(() =>
                {
                    displayLocalEAP();
                });
            }
        }

        /// Fetch all projects for the given user, parse response and create dropdown for ui.
        /// Action will be called after UI components are updated
        private void getAssociatedProjects(String email)
        {
            // Requests all projects with the token. The reply is parsed, sorted with the project
            // type's own ordering, indexed by name, and bound to the dropdown, after which the
            // current project's files reload. Parse and index errors show a message box, and
            // errors raised while starting the request are ignored.
            try
            {
                Action<String> updateOnWebResponse = async (webResponse) =>
                {
                    try
                    {
                        var projectResponse = JsonConvert.DeserializeObject<API_Portal_Project[]>(webResponse);
                        List<API_Portal_Project> projects = new List<API_Portal_Project>(projectResponse);
                        
                        projects.Sort();
                        _AssociatedProjectList = projects.ToDictionary(p => p.name);

                        bindProjectList(projects.Select(p => p.name).ToList());

                        refreshProjectToFilesListAsync();
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Error at sign-in! Detail: " + ex.Message);
                    }
                };

                Push2PortalCommunication.GetAllProjects(Push2PortalPlugin.AuthToken, Credentials.P2PApiToken, updateOnWebResponse);
            }
            catch (Exception _)
            { }
        }

        /// update file dropdown with self._CurrentlySelectedProjectsFiles,
        /// will set to the currently uploaded model if exists.
        private void updateFileDropdown()
        {
            // The selected file is cleared, then re-matched on the UI thread to the dropdown text
            // before the file list is replaced.
            if (_CurrentlySelectedProject == null)
                return;

            _CurrentlySelectedProjectFile = null;
            Application.Instance.Invoke(() =>
            {
                string currentModelNameCopy = currentModelName;
                if (!string.IsNullOrEmpty(currentModelNameCopy))
                {
                    // findFile looks up the project name directly in _ProjectToFiles.
                    _CurrentlySelectedProjectFile = findFile(_CurrentlySelectedProject.name, currentModelNameCopy);
                }

                if (_CurrentlySelectedProject != null && _ProjectToFiles != null && _ProjectToFiles.ContainsKey(_CurrentlySelectedProject.name))
                {
                    _FileDropdown.DataStore =
                        _ProjectToFiles[_CurrentlySelectedProject.name].Select(p => p.name).ToList();
                }
                else
                {
                    _FileDropdown.DataStore = null;
                }
            });
        }

        /// Read current project's longitude/latitude/elevation (optional)
        private Vector3f getProjectCoordinates()
        {
            // Longitude, latitude and elevation go into X, Y and Z as floats, so values beyond
            // about seven significant digits are rounded. Elevation becomes 0 when missing: lon
            // -74.006, lat 40.7128, no elevation gives (-74.006, 40.7128, 0). Without both
            // longitude and latitude the result is (0, 0, 0).
            if (_CurrentlySelectedProject == null)
                return default;

            var lon = _CurrentlySelectedProject.longitude;
            var lat = _CurrentlySelectedProject.latitude;
            var elev = _CurrentlySelectedProject.elevation;

            if (lon.HasValue && lat.HasValue && elev.HasValue)
                return new Vector3f((float)lon.Value, (float)lat.Value, (float)elev.Value);
            else if (lon.HasValue && lat.HasValue)
                return new Vector3f((float)lon.Value, (float)lat.Value, 0);
            return default;
        }

        /// Request detailed project info for the current project (if any), refresh model dropdown
        /// after answer is received.
        private void refreshProjectToFilesListAsync()
        {
            // Asks for the selected project's detail; the reply rebuilds its file list in
            // refreshProjectToFilesListHelper.
            if (_CurrentlySelectedProject == null)
                return;


            try
            {
                var projId = _CurrentlySelectedProject.projectId;
                Push2PortalCommunication.GetProjectDetail(projId, Push2PortalPlugin.AuthToken, Credentials.P2PApiToken, refreshProjectToFilesListHelper);

            }
            catch (Exception e)
            {
                RhinoApp.WriteLine("Error during refresh: " + e.Message);
            }
        }

        /// Callback for refreshProjectToFilesListAsync
        private void refreshProjectToFilesListHelper(string webResponse)
        {
            // Stores the reply's model list under the reply's project name and rebinds the file
            // dropdown. A null reply, or a detail with no model list, ends in the error message
            // box.
            try
            {
                var projectDetail = JsonConvert.DeserializeObject<API_Portal_Project>(webResponse);
                if (projectDetail == null)
                    throw new System.Exception("No Project Detail Found!");
                // A new name gets a slot first; an existing list is emptied and then replaced by a
                // fresh copy of the reply's models.
                if (!_ProjectToFiles.ContainsKey(projectDetail.name))
                    _ProjectToFiles.Add(projectDetail.name, null);
                else
                    _ProjectToFiles[projectDetail.name].Clear();
                _ProjectToFiles[projectDetail.name] = new List<ProjectFile>(projectDetail.models);
                updateFileDropdown();
            }
            catch (Exception e)
            {
                MessageBox.Show("Error at sign-in! Detail: " + e.Message);
            }
        }


        /// <summary>The panel is closing. Take any necessary action.  This is a good place to dispose of any allocations or unhook any events.</summary>
        public void PanelClosing(uint documentSerialNumber, bool onCloseDocument)
        {
        }

        /// <summary>The panel is hidden. Take any necessary action.  When shown again, a new panel instance will be created.</summary>
        public void PanelHidden(uint documentSerialNumber, ShowPanelReason reason)
        {
        }

        /// <summary>The panel has become visible. Take any necessary action.</summary>
        public void PanelShown(uint documentSerialNumber, ShowPanelReason reason)
        {
        }

        #region API helpers

        /// <summary>
        /// Fetches the API endpoints with both tokens and calls actionOnFinish with the response.
        /// </summary>
        private void setupAPIendpoint(System.Action<string> actionOnFinish = null)
        {
            Push2PortalCommunication.GetAPIEndpoints(Push2PortalPlugin.AuthToken, Credentials.P2PApiToken, actionOnFinish);
        }

        #endregion

        /// <summary>
        /// Returns the first file whose name matches exactly, or null; a project name missing from
        /// _ProjectToFiles makes the dictionary indexer throw.
        /// </summary>
        ProjectFile findFile(string projectName, string fileName)
        {
            var projFiles = _ProjectToFiles[projectName];
            if (projFiles == null)
                return null;
            foreach (var pf in projFiles)
            {
                if (pf.name == fileName)
                    return pf;
            }
            return null;
        }

        string currentFileName
        {
            get
            {
                return currentModelName + "." + AWSUtil_SHoP.Settings.GlbFileExtension;
            }
        }

        /// <summary>
        /// The dropdown's text, so a typed name that is not in the list counts as the model name;
        /// never null.
        /// </summary>
        string currentModelName
        {
            get
            {
                return _FileDropdown.Text ?? "";
            }
        }

        /// <summary>
        /// -1 means no model entry is selected.
        /// </summary>
        int currentModelId
        {
            get
            {
                if (_CurrentlySelectedProjectFile != null)
                    return _CurrentlySelectedProjectFile.modelId;
                return -1;
            }
        }

        /// <summary>
        /// Returns the dropdown's selected project, or null. With nothing selected the value is
        /// null and ContainsKey throws, which the catch turns into null.
        /// </summary>
        API_Portal_Project getSelectedProject()
        {
            try
            {
                var sp = (String)_ProjectDropdown.SelectedValue;
                if (_AssociatedProjectList.ContainsKey(sp))
                    return _AssociatedProjectList[sp];
            }
            catch (Exception _)
            { }
            return null;
        }

        /// <summary>
        /// Comparison ignores case and surrounding spaces, so " not listed " gives an empty string;
        /// any other name is returned unchanged, untrimmed.
        /// </summary>
        public string FilterOutDefaultProjectName(string projectName)
        {
            if (projectName.ToLower().Trim() == DefaultProjectName.ToLower())
                return string.Empty;
            return projectName;
        }

        /// <summary>
        /// Static flag read by the constructor to decide whether to start the WebView2 setup on
        /// Rhino versions below 8.
        /// </summary>
        public static bool CefLoaded = false;
    }

}
