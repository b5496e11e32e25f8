/*
 * Converts the active document's visible, non-reference objects into new mesh objects for export,
 * using one of three strategies. The first joins everything that shares a material into one mesh
 * on a new export layer. The second joins per material and per original layer, except for objects
 * under a "Spaces" layer. The third copies each object as its own mesh. Each strategy puts block
 * instances into blockGuids instead of meshing them. Objects without a material get a white
 * default material, which is added to the document once. The returned ids and layer indices let
 * the caller select or delete the new objects and layers through the helper methods. Name cleanup
 * helpers rewrite layer and material names in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Render;

namespace Push2Portal.Optimization {
  public class Push2PortalOptimization {
    /// <summary>
    /// Name given to the fallback material; the join helpers compare a material's name with it to
    /// swap in the document index of the default material.
    /// </summary>
    public static string DefaultMaterialName = "DefaultMaterial";

    /// <summary>
    /// Keeps an object's source layer and name with its joined mesh so meshes can be grouped by
    /// layer and space objects can keep their names.
    /// </summary>
    private struct MeshWithMeta {
      public Mesh Mesh;
      public int LayerIndex;
      public string Name;
    }

    /// <summary>
    /// Returns one new object per distinct material name, in the same order as the indices appended
    /// to layerIndices, which must not be null; a null blockGuids is replaced with a new list.
    /// </summary>
    public static Guid[] OptimizeByJoiningByMaterial(
      ref List<Guid> blockGuids,
      ref List<int> layerIndices) {
      var doc = RhinoDoc.ActiveDoc;

      // create the list of objects to export
      var objSettings = new ObjectEnumeratorSettings();
      // Takes normal and locked objects but leaves out hidden, reference, light and grip objects,
      // whether selected or not.
      objSettings.IncludeLights = false;
      objSettings.IncludeGrips = false;
      objSettings.NormalObjects = true;
      objSettings.LockedObjects = true;
      objSettings.HiddenObjects = false;
      objSettings.ReferenceObjects = false;
      objSettings.SelectedObjectsFilter = false;
      var allObjsToExport = doc.Objects.GetObjectList(objSettings);

      // we first divide all meshes into material-coded regions
      // the purpose is the make as few draw calls as possible
      // by making one mesh per material, instead of multiple objects
      var geometryByMat = new Dictionary<string, List<Mesh>>();
      var matByName = new Dictionary<string, Material>();

      // some have no material :(
      int defaultMatIndex = -1;
      if (blockGuids == null)
        blockGuids = new();

      foreach (var obj in allObjsToExport) {
        // Block instances are not meshed; their ids go back to the caller through blockGuids.
        if (obj.ObjectType == ObjectType.InstanceReference) {
          blockGuids.Add(obj.Id);
          continue;
        }
        var meshes = obj.GetMeshes(MeshType.Default);

        // Objects that have no render mesh yet are meshed with default parameters, and any that
        // still yield none are skipped.
        if (meshes == null || meshes.Length == 0) {
          obj.CreateMeshes(MeshType.Default, MeshingParameters.Default, true);
          meshes = obj.GetMeshes(MeshType.Default);
        }
        if (meshes == null || meshes.Length == 0)
          continue;

        // All render mesh parts of one object are appended into a single mesh.
        Mesh mesh = new Mesh();
        mesh.Append(meshes);
        string? matName = "";

        Material? mat = obj.GetMaterial(true);
        // With no material or a negative index, the default material is used; Find ignores case
        // and reuses a default material already in the document, and only when none is found are
        // the render material and the material added.
        if (mat == null || mat.MaterialIndex < 0) {
          mat = Material.DefaultMaterial;
          matName = mat.Name = DefaultMaterialName;
          mat.DiffuseColor = System.Drawing.Color.White;
          mat.SpecularColor = System.Drawing.Color.White;
          mat.Transparency = 0.0;
          var newMat = RenderMaterial.CreateBasicMaterial(mat, doc);
          matName = mat.Name;
          defaultMatIndex = doc.Materials.Find(matName, true);
          if (defaultMatIndex == -1) {
            doc.RenderMaterials.Add(newMat);
            // The default material already in the document keeps its index; a new one gets the
            // index it is added at.
            defaultMatIndex = doc.Materials.Add(mat);
          }
        } else if (mat != null && mat.MaterialIndex >= 0 && string.IsNullOrEmpty(mat.Name)) {
          mat.Name = "unnamedMat_" + mat.MaterialIndex.ToString();
          matName = mat.Name;
          mat.CommitChanges();
        } else {
          matName = mat.Name;
        }

        // Meshes are grouped by material name, so different materials with the same name fall into
        // one group.
        if (!geometryByMat.ContainsKey(matName))
          geometryByMat.Add(matName, new());
        geometryByMat[matName].Add(mesh);

        // Only the first material seen for a name is kept, and that material styles the whole
        // group.
        if (!matByName.ContainsKey(matName))
          matByName.Add(matName, mat);
      }

      // The counter is both the suffix of the export layer name and the slot in guids, so the i-th
      // guid lies on the i-th layer index added by this call.
      int counter = 0;
      var keys = matByName.Keys;
      var guids = new Guid[matByName.Count];

      foreach (var key in keys) {
        int layerIndex;
        guids[counter] = JoinMeshesAndCreateLayerWithMaterial(
        matByName[key], counter, geometryByMat[key], defaultMatIndex, out layerIndex);

        layerIndices.Add(layerIndex);
        counter++;
      }

      return guids;
    }

    /// <summary>
    /// Collects objects the same way as OptimizeByJoiningByMaterial, but returns objects joined per
    /// material on each object's original layer, with no new layers made.
    /// </summary>
    public static List<Guid> OptimizeByJoiningByMaterialButOnOriginalLayers(
    ref List<Guid> blockGuids,
    ref List<int> layerIndices) {
      var doc = RhinoDoc.ActiveDoc;

      // create the list of objects to export
      var objSettings = new ObjectEnumeratorSettings();
      objSettings.IncludeLights = false;
      objSettings.IncludeGrips = false;
      objSettings.NormalObjects = true;
      objSettings.LockedObjects = true;
      objSettings.HiddenObjects = false;
      objSettings.ReferenceObjects = false;
      objSettings.SelectedObjectsFilter = false;
      var allObjsToExport = doc.Objects.GetObjectList(objSettings);

      // we first divide all meshes into material-coded regions
      // the purpose is the make as few draw calls as possible
      // by making one mesh per material, instead of multiple objects
      var richMeshesByMat = new Dictionary<string, List<MeshWithMeta>>();
      var matByName = new Dictionary<string, Material>();

      // some have no material :(
      int defaultMatIndex = -1;
      if (blockGuids == null)
        blockGuids = new();

      foreach (var obj in allObjsToExport) {
        if (obj.ObjectType == ObjectType.InstanceReference) {
          blockGuids.Add(obj.Id);
          continue;
        }
        var meshes = obj.GetMeshes(MeshType.Default);

        if (meshes == null || meshes.Length == 0) {
          obj.CreateMeshes(MeshType.Default, MeshingParameters.Default, true);
          meshes = obj.GetMeshes(MeshType.Default);
        }
        if (meshes == null || meshes.Length == 0)
          continue;

        Mesh mesh = new Mesh();
        mesh.Append(meshes);
        // Layer and name are kept so the join step can group by layer and re-create space objects
        // under their own names.
        MeshWithMeta richMesh = new MeshWithMeta {
          Mesh = mesh,
          LayerIndex = obj.Attributes.LayerIndex,
          Name = obj.Name
        };

        string? matName = "";

        Material? mat = obj.GetMaterial(true);
        if (mat == null || mat.MaterialIndex < 0) {
          mat = Material.DefaultMaterial;
          matName = mat.Name = DefaultMaterialName;
          mat.DiffuseColor = System.Drawing.Color.White;
          mat.SpecularColor = System.Drawing.Color.White;
          mat.Transparency = 0.0;
          var newMat = RenderMaterial.CreateBasicMaterial(mat, doc);
          matName = mat.Name;
          defaultMatIndex = doc.Materials.Find(matName, true);
          if (defaultMatIndex == -1) {
            doc.RenderMaterials.Add(newMat);
            defaultMatIndex = doc.Materials.Add(mat);
          }
        } else if (mat != null && mat.MaterialIndex >= 0 && string.IsNullOrEmpty(mat.Name)) {
          mat.Name = "unnamedMat_" + mat.MaterialIndex.ToString();
          matName = mat.Name;
          mat.CommitChanges();
        } else {
          matName = mat.Name;
        }

        if (!richMeshesByMat.ContainsKey(matName))
          richMeshesByMat.Add(matName, new());
        richMeshesByMat[matName].Add(richMesh);

        if (!matByName.ContainsKey(matName))
          matByName.Add(matName, mat);
      }

      var keys = matByName.Keys;
      var guids = new List<Guid>();
      // Each material group can add several objects, one per layer plus one per space mesh, so the
      // results are concatenated.
      foreach (var key in keys) {
        guids.AddRange(
          JoinMeshesOnOriginalLayerWithSameMaterial(
                                        matByName[key], richMeshesByMat[key], defaultMatIndex));
      }

      return guids;
    }

    /// <summary>
    /// Re-creates every exported object as one mesh object on its own layer with its own name and
    /// material, joining nothing; returns the new ids.
    /// </summary>
    public static List<Guid> OptimizeWithoutJoining(
      ref List<Guid> blockGuids) {
      var doc = RhinoDoc.ActiveDoc;

      // create the list of objects to export
      var objSettings = new ObjectEnumeratorSettings();
      objSettings.IncludeLights = false;
      objSettings.IncludeGrips = false;
      objSettings.NormalObjects = true;
      objSettings.LockedObjects = true;
      objSettings.HiddenObjects = false;
      objSettings.ReferenceObjects = false;
      objSettings.SelectedObjectsFilter = false;
      var allObjsToExport = doc.Objects.GetObjectList(objSettings);

      if (blockGuids == null)
        blockGuids = new();

      var newGuids = new List<Guid>();

      foreach (var obj in allObjsToExport) {
        if (obj.ObjectType == ObjectType.InstanceReference) {
          blockGuids.Add(obj.Id);
          continue;
        }
        var meshes = obj.GetMeshes(MeshType.Default);

        if (meshes == null || meshes.Length == 0) {
          obj.CreateMeshes(MeshType.Default, MeshingParameters.Default, true);
          meshes = obj.GetMeshes(MeshType.Default);
        }
        if (meshes == null || meshes.Length == 0)
          continue;

        var mesh = new Mesh();
        mesh.Append(meshes);
        // The name is not stored here; it is taken straight from obj.Name when the attributes are
        // built.
        var meshMeta = new MeshWithMeta {
          Mesh = mesh,
          LayerIndex = obj.Attributes.LayerIndex
        };

        string? matName = "";

        // some have no material :(
        Material? mat = obj.GetMaterial(true);
        if (mat == null || mat.MaterialIndex < 0) {
          mat = Material.DefaultMaterial;
          matName = mat.Name = DefaultMaterialName;
          mat.DiffuseColor = System.Drawing.Color.White;
          mat.SpecularColor = System.Drawing.Color.White;
          mat.Transparency = 0.0;
          var newMat = RenderMaterial.CreateBasicMaterial(mat, doc);
          matName = mat.Name;
          var defaultMatIndex = doc.Materials.Find(matName, true);
          if (defaultMatIndex == -1) {
            doc.RenderMaterials.Add(newMat);
            defaultMatIndex = doc.Materials.Add(mat);
          }
          // The mesh is given the document's default material, whether added now or already there.
          mat = doc.Materials[defaultMatIndex];
        } else if (mat != null && mat.MaterialIndex >= 0 && string.IsNullOrEmpty(mat.Name)) {
          mat.Name = "unnamedMat_" + mat.MaterialIndex.ToString();
          matName = mat.Name;
          mat.CommitChanges();
        } else {
          matName = mat.Name;
        }

        // The material is set on the object, not taken from the layer, so the copy keeps its look
        // whatever its layer's material is.
        ObjectAttributes attr = new ObjectAttributes();
        attr.LayerIndex = meshMeta.LayerIndex;
        attr.MaterialSource = ObjectMaterialSource.MaterialFromObject;
        attr.MaterialIndex = mat.MaterialIndex;
        attr.Name = obj.Name;

        var newGuid = doc.Objects.AddMesh(meshMeta.Mesh, attr);
        newGuids.Add(newGuid);
      }

      return newGuids;
    }

    /// <summary>
    /// Deletes each id quietly; the caller uses it to remove the objects made by the optimize
    /// methods.
    /// </summary>
    public static void RemoveRhinoObjsByGuids(List<Guid> guids) {
      foreach (var guid in guids)
        RhinoDoc.ActiveDoc.Objects.Delete(guid, true);
    }

    /// <summary>
    /// Does nothing for a null or empty sequence; ids no longer in the document are skipped;
    /// unSelect true deselects instead of selecting.
    /// </summary>
    public static void SelectByGuids(IEnumerable<Guid> guids, bool unSelect = false) {
      if (guids == null || guids.Count() == 0)
        return;
      foreach (var guid in guids) {
        var rhObj = RhinoDoc.ActiveDoc.Objects.FindId(guid);
        if (rhObj != null) {
          rhObj.Select(!unSelect);
        }
      }
    }

    /// <summary>
    /// Deletes each layer quietly, for example the export layers whose indices
    /// OptimizeByJoiningByMaterial returned.
    /// </summary>
    public static void RemoveLayersByIndices(List<int> indices) {
      foreach (var i in indices) {
        RhinoDoc.ActiveDoc.Layers.Delete(i, true);
      }
    }

    /// <summary>
    /// Makes a black layer named after the counter, for example layerEnum 2 gives
    /// "p2pExportLayer_2", sets its render material, and adds the joined mesh with its material
    /// taken from that layer.
    /// </summary>
    static Guid JoinMeshesAndCreateLayerWithMaterial(
      Material mat,
      int layerEnum,
      List<Mesh> meshes,
      int defaultMatIndex,
      out int layerIndex
      ) {
      // create layer using material name
      string layerPrefix = "p2pExportLayer_";
      var doc = RhinoDoc.ActiveDoc;

      string layerName = layerPrefix + layerEnum.ToString();
      layerIndex = doc.Layers.Add(layerName, System.Drawing.Color.Black);
      Layer layer = doc.Layers.FindIndex(layerIndex);
      // For the default material this is replaced below, because the fallback material's own index
      // is not the one that was added to the document.
      layer.RenderMaterialIndex = mat.MaterialIndex;

      // default mat assignment
      if (mat.Name == DefaultMaterialName)
        layer.RenderMaterialIndex = defaultMatIndex;

      // create object attributes with meta
      ObjectAttributes attr = new ObjectAttributes();
      attr.LayerIndex = layerIndex;
      attr.MaterialSource = ObjectMaterialSource.MaterialFromLayer;

      // combine meshes into one
      Mesh combinedMesh = new Mesh();
      combinedMesh.Append(meshes);

      // create a new object from the mesh
      Guid newId = doc.Objects.AddMesh(
        combinedMesh,
        attr
        );

      return newId;
    }

    /// <summary>
    /// Joins one material group into one mesh per original layer; meshes whose layer path includes
    /// "Spaces" are instead added one by one with their names kept.
    /// </summary>
    static List<Guid> JoinMeshesOnOriginalLayerWithSameMaterial(
      Material mat,
      List<MeshWithMeta> richMeshes,
      int defaultMatIndex
      ) {
      // only make one mesh per layer

      int matIndex = mat.MaterialIndex;

      // default mat assignment
      if (mat.Name == DefaultMaterialName)
        matIndex = defaultMatIndex;


      // append meshes by layer
      var meshesByLayer = new Dictionary<int, Mesh>();
      var spaceMeshes = new List<MeshWithMeta>();
      foreach (var richMesh in richMeshes) {

        // if geometry was under a layer called spaces, don't optimize
        bool isUnderSpacesLayer = IsUnderLayerName("Spaces", richMesh.LayerIndex);
        if (isUnderSpacesLayer) {
          spaceMeshes.Add(richMesh);
          continue;
        }

        if (!meshesByLayer.ContainsKey(richMesh.LayerIndex))
          meshesByLayer.Add(richMesh.LayerIndex, new Mesh());
        meshesByLayer[richMesh.LayerIndex].Append(richMesh.Mesh);
      }

      // combine meshes into one and create a new object
      var doc = RhinoDoc.ActiveDoc;
      var newIDs = new List<Guid>();
      // Each joined mesh is added on the layer it came from, with the material assigned on the
      // object.
      foreach (var keyVal in meshesByLayer) {

        ObjectAttributes attr = new ObjectAttributes();
        attr.LayerIndex = keyVal.Key;
        attr.MaterialSource = ObjectMaterialSource.MaterialFromObject;
        attr.MaterialIndex = matIndex;

        Guid newId = doc.Objects.AddMesh(
          keyVal.Value,
          attr
          );

        newIDs.Add(newId);
      }

      foreach (var spaceMesh in spaceMeshes) {

        // recreate each space object on its original layer, keeping its name
        ObjectAttributes attr = new ObjectAttributes();
        attr.LayerIndex = spaceMesh.LayerIndex;
        attr.MaterialSource = ObjectMaterialSource.MaterialFromObject;
        attr.MaterialIndex = matIndex;
        attr.Name = spaceMesh.Name;
        newIDs.Add(doc.Objects.AddMesh(spaceMesh.Mesh, attr));
      }

      return newIDs;
    }

    /// <summary>
    /// Splits the layer's full path at "::" and compares each segment, trimmed and lowercased, for
    /// example "Site::spaces ::Room" matches "Spaces"; a missing layer or empty path gives false.
    /// </summary>
    public static bool IsUnderLayerName(string parentLayerName, int layerIndex) {
      // check if the layer or one of its parent layers has the given name
      var doc = RhinoDoc.ActiveDoc;
      var layer = doc.Layers.FindIndex(layerIndex);

      if (layer == null)
        return false;

      if (string.IsNullOrWhiteSpace(layer.FullPath))
        return false;

      var layerNames = layer.FullPath.Split(new string[] { "::" }, StringSplitOptions.RemoveEmptyEntries);
      if (layerNames == null || layerNames.Length == 0)
        return false;

      foreach (var name in layerNames) {
        if (name.ToLower().Trim() == parentLayerName.ToLower().Trim())
          return true;
      }
      return false;
    }

    /// <summary>
    /// Null or whitespace names come back unchanged; otherwise, for example, a\b"c becomes a/b'c.
    /// </summary>
    public static string CleanupName(string name) {
      if (string.IsNullOrWhiteSpace(name))
        return name;

      // convert backslashes to forward slashes
      name = name.Replace('\\', '/');
      name = name.Replace("\"", "'");

      // The bytes are read back with the encoding that wrote them, so every character stays; only
      // a lone surrogate, which UTF-8 can't hold, becomes a replacement character.
      byte[] bytes = System.Text.Encoding.UTF8.GetBytes(name);
      name = System.Text.Encoding.UTF8.GetString(bytes);
      return name;
    }

    /// <summary>
    /// Runs CleanupName over every named layer and assigns the result only when it differs.
    /// </summary>
    public static void CleanupLayerNames() {

      var doc = RhinoDoc.ActiveDoc;
      foreach (var layer in doc.Layers) {

        if (string.IsNullOrWhiteSpace(layer.Name))
          continue;

        string cleanName = CleanupName(layer.Name);
        if (cleanName != layer.Name) {
          layer.Name = cleanName;
        }
      }
    }

    /// <summary>
    /// Same as CleanupLayerNames for materials; CommitChanges is needed to store each rename in the
    /// document.
    /// </summary>
    public static void CleanupMaterialNames() {

      var doc = RhinoDoc.ActiveDoc;
      foreach (var mat in doc.Materials) {

        if (string.IsNullOrWhiteSpace(mat.Name))
          continue;

        string cleanName = CleanupName(mat.Name);
        if (cleanName != mat.Name) {
          mat.Name = cleanName;
          mat.CommitChanges();
        }
      }
    }
  }
}
