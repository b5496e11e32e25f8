using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Linq;
using Push2Portal.MetaData;
using GeoJSON.Net.Feature;
using GeoJSON.Net.Geometry;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Push2Portal.Utilities;
using Rhino;
using Rhino.Collections;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.UI;
using shop.data;
using static Rhino.RhinoMath;

namespace Push2Portal.MetaData
{
    /// <summary>
    /// Helpers for reading and writing geolocation data, camera views and masking polygons of a Rhino document.
    /// </summary>
    public class RhinoFileUtilities
    {

        public static string ModelForwardKeyInDoc = "ModelForward-P2P"; // Key for storing model forward in Rhino document
        public static string ModelNorthKeyInDoc = "ModelNorth-P2P";
        public static string ModelbasepointKeyInDoc = "ModelBasePoint-P2P";
        public static string MaskingPolygonKeyInDoc = "MaskingPolygon-P2P";
        public static string ModelForwardKeyInCloud = "modelForward"; // Key for storing model forward in cloud
        public static string ModelNorthKeyInCloud = "modelNorth";
        public static string ModelBasePointKeyInCloud = "modelBasePoint";
        public static string ZUpKeyInCloud = "zUp";
        public static string MaskingPolygonKeyInCloud = "maskingPolygon"; // Key for storing masking polygon in cloud
        /// <summary>
        /// Extracts metadata from named views in a Rhino document.
        /// </summary>
        /// <param name="picker"> NamedViewPicker control</param>
        /// <returns>list of notes </returns>
        public static shop.data.NoteData[] GetCamViews(NamedViewPicker picker)
        {
            if (picker == null) return null;
            var views = picker.PickedViews; // direct .NET access to picked views

            if (views.Count == 0) return null;

            shop.data.NoteData[] cameraViews = new shop.data.NoteData[views.Count];
            int index = 0;

            foreach (var view in views)
            {
                var camera = view.Viewport;
                float lens = (float)camera.Camera35mmLensLength;
                Point3d pos = camera.CameraLocation;
                Point3d tar = camera.TargetPoint;

                // Unit conversion factor
                var unitSystem = RhinoDoc.ActiveDoc.ModelUnitSystem;
                var targetUnit = UnitSystem.Meters; 
                double scaleFactor = RhinoMath.UnitScale(unitSystem, targetUnit);
                var scaleFactorf = (float)scaleFactor; // Convert to float for calculations

                // Create metadata object
                shop.data.NoteData cameraView = new shop.data.NoteData();

                cameraView.note = view.Name;

                float[] positionInMeters = { (float)pos.X * scaleFactorf, (float)pos.Y * scaleFactorf, (float)pos.Z * scaleFactorf };

                float[] targetInMeters = { (float)tar.X * scaleFactorf, (float)tar.Y * scaleFactorf, (float)tar.Z * scaleFactorf };
                cameraView.position = positionInMeters;
                cameraView.camera = new camera { position = positionInMeters, target = targetInMeters, fov = lens };
                cameraView.zUp = 2; // Set default value for zUp

                cameraViews[index] = cameraView;
                index++;
            }

            return cameraViews;
        }

        public static bool GetModelBasePoint(ProjectFile file, out Point3d modelBasePoint, bool convertToModelUnits = false)
        {
            modelBasePoint = Point3d.Origin;

            // Check that the file has geo metadata
            if (file == null || file.metadata == null || file.metadata.geo == null)
                return false;

            try
            {
                // Extract the geo node and check for EAP
                var geo = file.metadata.geo;

                Feature? eapFeature = geo.FindGeoEAP();

                if (eapFeature == null) return false;

                // Define the index mapping (Z-Up axis)
                int upAxis = 1; //default is 1
                
                // Grab the zUp value from the properties
                if (eapFeature.Properties.TryGetValue(ZUpKeyInCloud, out var zUpObj)) //zUp=1 ... y-Up system
                    upAxis = Convert.ToInt32(zUpObj);

                // hold the north and up values            
                int northAxis = 2; //default is 2 // this is the north axis, which is either 2 or 1
                // Cloud arrays are stored as [x, north, up] in a Y-up layout; with zUp = 1 the
                // north value sits at index 2, otherwise north and up swap, so zUp = 2 reads north
                // from index 1 and up from index 2. A zUp outside 1..2 indexes past the checked
                // three elements and throws, which the catch turns into false.
                if (upAxis != 1) northAxis = 1; // in y-up the north axis is 2, otherwise it is 1

                // Check if the feature has properties and contains model base point
                if (eapFeature.Properties.TryGetValue(ModelBasePointKeyInCloud, out var value))
                {
                    // Check if the value is a JArray and has enough elements
                    if (value is JArray modelBasePointArray && modelBasePointArray.Count >= 3)
                    {
                        // Reorder the point according to the axis mapping
                        modelBasePoint = new Point3d(
                            (double)modelBasePointArray[0],
                            (double)modelBasePointArray[northAxis],
                            (double)modelBasePointArray[upAxis]
                        );

                        // Cloud values are in meters; the factor is model units per meter, so 2 m
                        // becomes 2000 in a millimeter model.
                        if (convertToModelUnits)
                        {
                            // Convert the model base point to the model unit system
                            var unitConversion = GetUnitConversionFactor();
                            // The factor is exactly 1 only for meter models, so the multiply is
                            // skipped there.
                            if (unitConversion != 1f) modelBasePoint *= unitConversion;
                        }
                        return true;
                    }

                    // A base point key that is present but not a three-element array is treated as
                    // a failure and does not fall back to the feature geometry.
                    return false;
                }

                // Fallback: Check the geometry of the feature
                if (eapFeature.Geometry != null)
                {
                    // Check if the geometry is a point
                    if (eapFeature.Geometry is GeoJSON.Net.Geometry.Point point)
                    {
                        // Check if the point has coordinates
                        if (point.Coordinates is GeoJSON.Net.Geometry.Position position)
                        {
                            // The fallback takes the GeoJSON position as (longitude, latitude,
                            // altitude) with no axis remapping, and a missing altitude becomes 0.
                            modelBasePoint = new Point3d(
                                position.Longitude,
                                position.Latitude,
                                position.Altitude ?? 0.0); // handle nullable altitude

                            if (convertToModelUnits)
                            {
                                var unitConversion = GetUnitConversionFactor();
                                if (unitConversion != 1f) modelBasePoint *= unitConversion;
                            }

                            return true;
                        }
                    }
                }

                return false; // No valid model base point found
            }
            catch
            {
                // Any parse or cast error, including a non-numeric zUp or array entry, is reported
                // as no base point while the out value stays at the origin.
                return false;
            }
        }
        public static bool GetModelNorth(ProjectFile file, out Vector3d modelNorth)
        {
            // Callers get world Y as north whenever this returns false.
            modelNorth = new Vector3d(0,1,0);
            // Check that the file has geo metadata
            if (file == null || file.metadata == null || file.metadata.geo == null)
                return false;

            try
            {
                // Extract the geo node and check for EAP
                var geo = file.metadata.geo;

                Feature? eapFeature = geo.FindGeoEAP();
                if (eapFeature == null) return false;
                // Define the index mapping (Z-Up axis)

                int upAxis = 1; // default: Y-up
                if (eapFeature.Properties.TryGetValue(ZUpKeyInCloud, out var zUpObj))
                    upAxis = Convert.ToInt32(zUpObj); // 1 = Y-up, 2 = Z-up

                // hold the north and up values            
                int northAxis = 2;
                // Same axis mapping as the base point: zUp = 1 reads north from index 2, anything
                // else from index 1.
                if (upAxis != 1) northAxis = 1; // in y-up the north axis is 2, otherwise it is 1

                // Check if the feature has properties and contains model north
                if (eapFeature.Properties.TryGetValue(ModelNorthKeyInCloud, out var value))
                {
                    // Check if the value is a JArray and has enough elements
                    if (value is JArray modelNorthArray && modelNorthArray.Count >= 3)
                    {
                        // Reorder the point according to the axis mapping
                        modelNorth = new Vector3d(
                            (double)modelNorthArray[0],
                            (double)modelNorthArray[northAxis],
                            (double)modelNorthArray[upAxis]
                        );

                        return true;
                    }

                    return false;
                }
            }
            catch
            {
                // Ignore parsing errors – fall through to default return
            }

            return false;
        } 
        public static bool GetModelForward(ProjectFile file, out Vector3d modelForward)
        {
            // Callers get world Y as forward whenever this returns false.
            modelForward = new Vector3d(0, 1, 0);
            // Check that the file has geo metadata
            if (file == null || file.metadata == null || file.metadata.geo == null)
                return false;
            try
            {
                // Extract the geo node and check for EAP
                var geo = file.metadata.geo;

                Feature? eapFeature = geo.FindGeoEAP();
                if (eapFeature == null) return false;
                int upAxis = 1; // default: Y-up
                if (eapFeature.Properties.TryGetValue(ZUpKeyInCloud, out var zUpObj))
                    upAxis = Convert.ToInt32(zUpObj); // 1 = Y-up, 2 = Z-up
                // hold the north and up values            
                int northAxis = 2;
                // Same axis mapping as the base point and north readers.
                if (upAxis != 1) northAxis = 1; // in y-up the north axis is 2, otherwise it is 1

                // Check if the feature has properties and contains model forward
                if (eapFeature.Properties.TryGetValue(ModelForwardKeyInCloud, out var value))
                {
                    // Check if the value is a JArray and has enough elements
                    if (value is JArray modelForwardArray && modelForwardArray.Count >= 3)
                    {
                        // Reorder the point according to the axis mapping
                        modelForward = new Vector3d(
                            (double)modelForwardArray[0],
                            (double)modelForwardArray[northAxis],
                            (double)modelForwardArray[upAxis]
                        );

                        return true;
                    }

                    return false;
                }
                
            }
            catch
            {
                // Ignore parsing errors – fall through to default return
            }

            return false;
        }
        /// <summary>
        /// If the Rhino file does not have an Earth Anchor Point set points,
        /// prompts the user to set one using the Rhino UI or gets the info from the server
        /// </summary>
        public static bool GetEap(out EarthAnchorPoint eap, API_Portal_Project project, ProjectFile projectFile)
        {
            if (project == null || projectFile == null)
            {
                eap = null;
                return false;
            }

            // ActiveDoc is read without a null check, so this needs an open document.
            eap = RhinoDoc.ActiveDoc.EarthAnchorPoint;

            bool hasLocation = eap != null && eap.EarthLocationIsSet();
            if (!hasLocation)
            {
                //this is only done once - it will pull from the database afterwards
                RhinoApp.WriteLine("No Earth Anchor Point set in this file.");

                // if there is no latitude and longitude, but there is geoinformation
                // this sets the location for a new file
                bool hasGeoInfo = projectFile != null && projectFile.metadata != null && projectFile.metadata.geo != null;
                // Server latitude/longitude take priority over asking the user; the anchor dialog
                // runs only when both are missing.
                bool hasLatLongOnServer = project.latitude.HasValue && project.longitude.HasValue;

                if (hasLatLongOnServer)
                {
                    RhinoApp.WriteLine("Earth Coordinates (lat/long) set on server, grabbing data...");

                    // Create a new EarthAnchorPoint if doesn't exist
                    eap ??= new EarthAnchorPoint();
                    eap.EarthBasepointLatitude = project.latitude.Value;
                    eap.EarthBasepointLongitude = project.longitude.Value;
                    RhinoApp.WriteLine("Earth Anchor Point lat long set");

                    // When the server has lat/long but the file has no geo metadata, the
                    // coordinates are written to the local eap object and execution falls through
                    // to return false.
                    if (hasGeoInfo)
                    {

                        // Apply other metadata
                        RhinoApp.WriteLine("Earth Anchor Point set on server, grabbing data...");
                        // Base point and north fall back to origin and world Y when missing, so a
                        // partly filled geo node still yields a complete anchor.
                        eap.ModelBasePoint = GetModelBasePoint(projectFile, out var geoModelBasePoint, convertToModelUnits: true)
                            ? geoModelBasePoint
                            : Point3d.Origin;

                        eap.ModelNorth = GetModelNorth(projectFile, out var geoModelNorth)
                            ? geoModelNorth
                            : new Vector3d(0, 1, 0);

                        RhinoApp.WriteLine("Earth Anchor Point Model Base point and Model North set");

                        return true; // Successfully set EAP from server data

                    }
                }
                else
                {
                    // The interactive command edits the document's anchor, so it is read again
                    // afterwards.
                    if (RhinoApp.RunScript("_EarthAnchorPoint", true))
                    {
                        // Refresh EAP after setting
                        eap = RhinoDoc.ActiveDoc.EarthAnchorPoint;
                        return true; // Successfully set EAP from UI
                    }
                }
            }
            else
            {
                // Already set
                eap = RhinoDoc.ActiveDoc.EarthAnchorPoint;
                return true;
            }


            return false; // No EAP set and no server data available
        }
        /// <summary>
        /// Sets the masking polygons for the project based on the selected polygons in Rhino.
        /// </summary>
        /// <param name="copiesToNewLayer">If true, copies the selected polygons to a new layer.</param>
        public static (List<Polyline> polylines, List<Guid> ids) SetMaskingPolygons(bool copiesToNewLayer = true)
        {
            // Clearing the selection first stops objects that were already selected from being
            // taken as the pick.
            RhinoDoc.ActiveDoc.Objects.UnselectAll();
            
            return PromptForPolygons(copiesToNewLayer: copiesToNewLayer); 
        }
        /// <summary>
        /// Gets the GeoJSON feature collection for the local project file, including the Earth Anchor Point (EAP)
        /// and any masking polygons.
        /// </summary>
        /// <param name="maskingPolygons">Polygons to add as masking features</param>
        /// <returns>The feature collection, or null if no Earth Anchor Point is set</returns>
        public static FeatureCollection GetLocalProjectFileGeoInfo(List<Polyline> maskingPolygons)
        {
            var modelNorth = new Vector3d(0, 1, 0);

            var eap = RhinoDoc.ActiveDoc.EarthAnchorPoint;

            // Without a set earth location the model-to-earth transform is meaningless, so nothing
            // is produced.
            if (!(eap != null && eap.EarthLocationIsSet()))
            {
                return null; // No Earth Anchor Point set, cannot create GeoJSON
            }

            try
            {
                var collection = new FeatureCollection(new List<Feature>());

                // Add masking polygons if provided
                if (maskingPolygons != null && maskingPolygons.Count > 0)
                {
                    // The transform maps model coordinates in the document's units to earth
                    // coordinates; X comes out as longitude and Y as latitude.
                    var transform = eap.GetModelToEarthTransform(RhinoDoc.ActiveDoc.ModelUnitSystem);

                    foreach (var maskingPolygon in maskingPolygons)
                    {
                        var maskingPoints = new List<GeoJSON.Net.Geometry.Position>();
                        
                        foreach (var maskingPoint in maskingPolygon)
                        {
                            var transformedPoint = transform * maskingPoint;

                            var x = transformedPoint.X;
                            var y = transformedPoint.Y;

                            // Position takes latitude first, so the transformed Y is passed first.
                            maskingPoints.Add(new GeoJSON.Net.Geometry.Position(y, x, null));
                        }

                        // Rings are closed by PromptForPolygons, which appends the first vertex,
                        // as GeoJSON polygon rings require.
                        var lineString = new GeoJSON.Net.Geometry.LineString(maskingPoints);
                        var polygon = new GeoJSON.Net.Geometry.Polygon(new List<LineString> { lineString });
                        var maskingFeature = new Feature(
                            polygon,
                            new Dictionary<string, object> { ["name"] = MaskingPolygonKeyInCloud });

                        collection.Features.Add(maskingFeature);
                    }


                }

                // modelNorth is an out value here, so the default set at the start of the method
                // only survives if the call throws.
                var plane = eap.GetEarthAnchorPlane(out modelNorth);
                modelNorth.Unitize();

                var modelForward = new Vector3d(0, 1, 0); // Default model forward vector
                // Forward comes from the document string written by SaveModelForwardToDocument;
                // without it world Y is used.
                if (TryGetModelForward(out var savedForward))
                {
                    modelForward = savedForward;
                }

                //get the model base point
                Point3d modelBasepoint = plane.Origin;

                var unitConversion = GetUnitConversionFactor();
                // This divides by the factor that the readers multiply by, converting model units
                // back to meters so the cloud always holds meters.
                if (unitConversion != 1f) modelBasepoint /= unitConversion;

                // Create the updated metadata object to send it to the cloud
                var model_north = new float[] {(float)modelNorth.X, (float)modelNorth.Z, (float)modelNorth.Y};
                var model_forward = new float[] {(float)modelForward.X, (float)modelForward.Z, (float)modelForward.Y};
                // The elevation travels in the EAP point's third coordinate, so the base point goes
                // unchanged, in the same swapped layout as north and forward.
                var model_basepoint = new float[] { (float)modelBasepoint.X, (float)modelBasepoint.Z, (float)modelBasepoint.Y };
                // Always 1, which tells readers to use the layout written just above.
                var z_up = 1;
                var position = new GeoJSON.Net.Geometry.Position(eap.EarthBasepointLatitude, eap.EarthBasepointLongitude, eap.EarthBasepointElevation);
                var basepointPoint = new GeoJSON.Net.Geometry.Point(position);
                var basepointFeature = new Feature(
                    basepointPoint,
                    new Dictionary<string, object>
                    {
                        ["name"] = "EAP",
                        [ModelNorthKeyInCloud] = model_north,
                        [ModelForwardKeyInCloud] = model_forward,
                        [ModelBasePointKeyInCloud] = model_basepoint,
                        [ZUpKeyInCloud] = z_up
                    });

                collection.Features.Add(basepointFeature);

                // The whole collection is serialized to the command line on every call.
                RhinoApp.WriteLine($"GeoJson Geometry: {JsonConvert.SerializeObject(collection)}");
                return collection;
            }
            catch (Exception ex)
            {
                // Any failure, including the transform or serialization, is logged and turned into
                // a null result.
                RhinoApp.WriteLine($"Error processing polygon: {ex.Message}");
            }
            return null;
        }

        public static void SaveModelForwardToDocument(Vector3d modelForward)
        {
            // Save the model forward vector to the Rhino document
            modelForward.Unitize();
            // Stored as "x|y|z" in the invariant number format, which TryParseIntoVector3d reads on
            // a machine of any culture.
            RhinoDoc.ActiveDoc.Strings.SetString(ModelForwardKeyInDoc, FormattableString.Invariant($"{modelForward.X}|{modelForward.Y}|{modelForward.Z}"));
        }

        public static bool TryGetModelForward(out Vector3d modelForward)
        {
            // Retrieve the model forward vector from the Rhino document
            var content = RhinoDoc.ActiveDoc.Strings.GetValue(ModelForwardKeyInDoc);
            if (TryParseIntoVector3d(content, out modelForward)) return true;
            return false;
        }

        public static bool TryParseIntoVector3d(string input, out Vector3d result)
        {
            // Unset is returned on failure, so a caller that ignores the bool gets an invalid
            // vector instead of zero.
            result = Vector3d.Unset;

            if (string.IsNullOrWhiteSpace(input))
                return false;

            var parts = input.Split('|');

            // Exactly three fields are required; extra separators reject the value.
            if (parts.Length != 3)
                return false;

            if (!double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double x) ||
                !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double y) ||
                !double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double z))
            {
                return false;
            }

            result = new Vector3d(x, y, z);
            return true;
        }

        public static float GetUnitConversionFactor()
        {
            var unitSystem = RhinoDoc.ActiveDoc.ModelUnitSystem;
                
            if (unitSystem == UnitSystem.Meters)
            {
                return 1.0f; // No conversion needed
            }
            else
            {
                // Scale from meters to model units, e.g. 1000 for millimeters and about 3.28 for
                // feet.
                return (float)RhinoMath.UnitScale(UnitSystem.Meters, unitSystem);
            }
        }

        /// <summary>
        /// Returns the vector from the first to the second picked point, in model units and not
        /// unitized.
        /// </summary>
        public static bool PromptForLine(out Vector3d resultVector)
        {
            resultVector = Vector3d.Unset;

            // Get the first point
            Rhino.Input.Custom.GetPoint gp = new Rhino.Input.Custom.GetPoint();
            gp.SetCommandPrompt("First point of curve");
            gp.Get();
            if (gp.CommandResult() != Rhino.Commands.Result.Success)
                return false;

            Point3d pt1 = gp.Point();

            // Get the second point with a dynamic line preview
            var gp2 = new Rhino.Input.Custom.GetPoint();
            gp2.SetCommandPrompt("Second point of curve");
            // The base point drives the rubber band preview and relative input for the second
            // pick.
            gp2.SetBasePoint(pt1, true);
            gp2.DrawLineFromPoint(pt1, true); // Show the rubber band line
            gp2.Get();
            if (gp2.CommandResult() != Rhino.Commands.Result.Success)
                return false;

            Point3d pt2 = gp2.Point();
            resultVector = pt2 - pt1;
            return true;
        }

        public static (List<Polyline> polylines, List<Guid> ids) PromptForPolygons(int minVertices = 3, bool copiesToNewLayer = true)
        {
            var go = new Rhino.Input.Custom.GetObject();

            // At least one object is required and there is no upper limit; the limit of ten is
            // checked next.
            var res = go.GetMultiple(1, 0); // Pick multiple objects

            if (res == Rhino.Input.GetResult.Cancel)
                return (null, null);

            // validation if too many objects are selected
            if (go.ObjectCount > 10)
            {
                RhinoApp.WriteLine("You can only select up to 10 polygons at a time.");
                return (null, null);
            }

            bool placeCopyOnLayer = copiesToNewLayer;
            // The masking layer is looked up by full path, so a layer with the same name nested
            // under a parent is not found.
            var polygonLayerId = RhinoDoc.ActiveDoc.Layers.FindByFullPath(RhinoFileUtilities.MaskingPolygonKeyInDoc, -1);

            // Create new layer if it does not exist
            if (placeCopyOnLayer)
            {
                if (polygonLayerId < 0)
                {
                    var newLayer = new Layer
                    {
                        Name = RhinoFileUtilities.MaskingPolygonKeyInDoc,
                        Color = System.Drawing.Color.Black
                    };

                    polygonLayerId = RhinoDoc.ActiveDoc.Layers.Add(newLayer);
                    if (polygonLayerId < 0) // Should be >= 0 on success
                    {
                        RhinoApp.WriteLine("Failed to create layer: " +
                                           RhinoFileUtilities.MaskingPolygonKeyInDoc);
                    }
                }

                // If the layer cannot be created the picked objects are used as they are and
                // nothing is copied.
                placeCopyOnLayer = polygonLayerId >= 0;
            }

            var polylines = new List<Polyline>();
            var validObjRefs = new List<Rhino.DocObjects.ObjRef>(); // Store valid polygon ObjRefs
            var newGuids = new List<Guid>(); // Store IDs of new objects

            // Filter valid polylines
            foreach (var objRef in go.Objects())
            {
                var curve = objRef.Curve();
                if (curve == null)
                {
                    continue;
                }

                // Only curves that are exactly polylines are accepted; arcs and smooth curves are
                // silently skipped.
                if (curve.TryGetPolyline(out var polyline))
                {
                    // Vertex count is checked before closing, so with the default minimum of 3 a
                    // triangle given as three open points passes.
                    if (polyline == null || polyline.Count < minVertices)
                    {
                        continue;
                    }

                    // If polyline isn't closed then force close it by adding first point to the end
                    if (!polyline.IsClosed) polyline.Add(polyline[0]);

                    polylines.Add(polyline);
                    validObjRefs.Add(objRef); // Store valid polygon ObjRefs
                }
                
            }

            if (placeCopyOnLayer)
            {
                // Get the objects already on the layer once, before the loop
                var existingObjects =
                    LayerObjectIterator.GetObjectsOnLayer(RhinoDoc.ActiveDoc, polygonLayerId);

                int copiesAddedToLayer = 0; // Track number of new objects added
                foreach (var objRef in validObjRefs)
                {
                    var rhinoObject = objRef.Object();
                    // Skip if duplicate (exact or shape-only)
                    if (DuplicateChecker.IsDuplicate(rhinoObject, existingObjects, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance))
                    {
                        RhinoApp.WriteLine("Skipping duplicate.");
                        continue;
                    }

                    // Duplicate the geometry and apply the new layer
                    var rhinoObjGeom = rhinoObject.Geometry.Duplicate();
                    var atts = rhinoObject.Attributes.Duplicate();
                    atts.LayerIndex = polygonLayerId;

                    // An empty Guid means the add failed; those objects are left out of the
                    // returned ids.
                    var addedId = RhinoDoc.ActiveDoc.Objects.Add(rhinoObjGeom, atts);
                    if (addedId != Guid.Empty)
                    {
                        copiesAddedToLayer++;
                        newGuids.Add(addedId); // Store ID of new object
                    }
                }
            }
            else
            {
                // If we are not copying to a new layer, just add the existing polygons
                foreach (var objRef in validObjRefs)
                {
                    var rhinoObject = objRef.Object();
                    // With no copying, the returned ids point at the user's own objects, so
                    // deleting by these ids removes the originals.
                    newGuids.Add(rhinoObject.Id); // Store ID of existing object
                }
            }
            return (polylines, newGuids);
        }

        

        public static bool PromptForPoint(out Point3d resultPoint)
        {
            var go = new Rhino.Input.Custom.GetObject();
            go.SetCommandPrompt("Select a point object");
            go.GeometryFilter = Rhino.DocObjects.ObjectType.Point;
            go.EnablePreSelect(true, false);

            var res = go.Get();
            // Point() is null for anything that is not a point object, even though the filter
            // should prevent that.
            if (res == Rhino.Input.GetResult.Object && go.Object(0).Point() != null)
            {
                var point = go.Object(0).Point();
                var p = point.Location;
                RhinoApp.WriteLine($"Point coordinates: {p}");
                resultPoint = p;
                return true;
            }
            else
            {
                RhinoApp.WriteLine("No point object was selected.");
                resultPoint = Point3d.Unset;
                return false;
            }
        }
        public static bool DeleteLayerByName(RhinoDoc doc, string layerName)
        {
            // Find the layer index
            int layerIndex = doc.Layers.FindByFullPath(layerName, -1);
            if (layerIndex < 0)
            {
                RhinoApp.WriteLine("Layer '" + layerName + "' not found.");
                return false;
            }

            Layer layer = doc.Layers[layerIndex];

            // If it's the current layer, pick another layer as the current
            if (doc.Layers.CurrentLayerIndex == layerIndex)
            {
                // Choose some other fallback layer (like 0)
                int fallbackLayerIndex = doc.Layers.FindByFullPath("Default", -1);
                // Falls back to index 0 when there is no "Default" layer; if that is the layer
                // being deleted, deletion can still fail.
                if (fallbackLayerIndex < 0) fallbackLayerIndex = 0;

                doc.Layers.SetCurrentLayerIndex(fallbackLayerIndex, true);
            }

            // Also unlock the layer if it's locked
            if (layer.IsLocked)
                layer.IsLocked = false;

            // Now attempt deletion
            return doc.Layers.Delete(layerIndex, quiet: true);
        }
    }


}
