/*
 * Exports the active document's selected mesh objects to a binary glTF file with SharpGLTF.
 * ExportSelectedObjsToGLB takes the path from a save dialog or uses the one passed in. It builds
 * one mesh, node and primitive for each selected mesh object, and shares one material across
 * objects with the same material name. Positions and triangle indices are packed into buffers
 * through CreateAccessor and CreateIndexAccessor, and nothing is saved when no selected object is
 * a mesh with faces.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Eto.Forms;
using Rhino;
using SharpGLTF.Schema2;
using RhinoMesh = Rhino.Geometry.Mesh;

namespace AWSUtil_SHoP {
  public static class Settings {
    public const string GlbFileExtension = "glb";
    public const string GlTFFileExtension = "gltf";
  }

  /// <summary>Writes the selected objects' meshes, with their materials, to a GLB file.</summary>
  public static class IOUtil {
    /// <summary>Asks for the file with a save dialog, then exports; false when the dialog is cancelled.</summary>
    public static bool ExportSelectedObjsToFile() {
      // The path starts empty, so the dialog opens with no suggested file name, and the chosen
      // path is not passed back to the caller.
      var path = string.Empty;
      return ExportSelectedObjsToGLB(ref path, true);
    }

    /// <summary>
    /// Writes every selected mesh object to filePath as one glTF node, one material per material
    /// name. Rhino's Z-up coordinates become glTF's Y-up ones. Returns whether a file was written.
    /// </summary>
    public static bool ExportSelectedObjsToGLB(ref string filePath, bool showDialog) {
      if (showDialog) {
        var dialog = new SaveFileDialog { Title = "Export GLB", FileName = filePath };
        dialog.Filters.Add(new FileFilter("glTF binary", "." + Settings.GlbFileExtension));
        // Cancelling the dialog, or leaving the name blank, returns false before any model is
        // built, and filePath is left unchanged.
        if (dialog.ShowDialog(null) != DialogResult.Ok || string.IsNullOrWhiteSpace(dialog.FileName))
          return false;
        filePath = dialog.FileName;
      }

      var model = ModelRoot.CreateModel();
      var scene = model.UseScene("default");
      // Materials are keyed by name, so two Rhino materials with the same name both use the colour
      // and alpha of the first one exported.
      var materials = new Dictionary<string, Material>();
      var written = 0;

      foreach (var obj in RhinoDoc.ActiveDoc.Objects.GetSelectedObjects(false, false)) {
        // Objects whose geometry is not a mesh, such as curves, are skipped, and so are meshes
        // with no faces.
        if (!(obj.Geometry is RhinoMesh mesh) || mesh.Faces.Count == 0)
          continue;

        var rhinoMat = obj.GetMaterial(true);
        var matName = string.IsNullOrEmpty(rhinoMat?.Name) ? "DefaultMaterial" : rhinoMat.Name;
        if (!materials.TryGetValue(matName, out var material)) {
          material = model.CreateMaterial(matName);
          material.InitializePBRMetallicRoughness();
          var color = rhinoMat?.DiffuseColor ?? System.Drawing.Color.White;
          var alpha = 1f - (float)(rhinoMat?.Transparency ?? 0);
          var baseColor = material.FindChannel("BaseColor").Value;
          // Colour channels are scaled from 0–255 to 0–1; for example, a gray of 128 becomes about
          // 0.502. An alpha below 1 switches the material to BLEND, while opaque materials keep
          // glTF's default mode.
          baseColor.Parameter = new Vector4(color.R / 255f, color.G / 255f, color.B / 255f, alpha);
          if (alpha < 1f)
            material.Alpha = AlphaMode.BLEND;
          materials.Add(matName, material);
        }

        var positions = new List<Vector3>();
        for (int i = 0; i < mesh.Vertices.Count; i++) {
          var v = mesh.Vertices[i];
          // (x, y, z) becomes (x, z, -y), a quarter turn about X that keeps handedness; for
          // example, the Rhino corner (20, 10, 0.3) becomes (20, 0.3, -10).
          positions.Add(new Vector3(v.X, v.Z, -v.Y));
        }
        var indices = new List<int>();
        // Each quad is split into the triangles A, B, C and A, C, D, and each triangle adds one; a
        // six-quad box therefore gives 12 triangles and 36 indices.
        for (int i = 0; i < mesh.Faces.Count; i++) {
          var f = mesh.Faces[i];
          indices.AddRange(new[] { f.A, f.B, f.C });
          if (f.IsQuad)
            indices.AddRange(new[] { f.A, f.C, f.D });
        }

        // The mesh and its node take the object's name, or the object's Id when it has none, so
        // names can repeat across objects.
        var gltfMesh = model.CreateMesh(string.IsNullOrEmpty(obj.Name) ? obj.Id.ToString() : obj.Name);
        var primitive = gltfMesh.CreatePrimitive();
        // The positions are flattened to x, y, z floats, while the count passed is the number of
        // vertices, not the number of floats.
        primitive.SetVertexAccessor("POSITION", CreateAccessor(model, positions.SelectMany(p => new[] { p.X, p.Y, p.Z }).ToArray(), positions.Count));
        primitive.SetIndexAccessor(CreateIndexAccessor(model, indices));
        primitive.Material = material;
        scene.CreateNode(gltfMesh.Name).Mesh = gltfMesh;
        written++;
      }

      // When written is 0, no file is saved, so any file already at filePath stays untouched.
      if (written == 0) {
        RhinoApp.WriteLine("No mesh is selected for export.");
        return false;
      }

      model.SaveGLB(filePath);
      return true;
    }

    /// <summary>
    /// Every accessor gets its own buffer view over a new byte array holding the raw float bytes.
    /// </summary>
    static Accessor CreateAccessor(ModelRoot model, float[] values, int count) {
      var bytes = new byte[values.Length * sizeof(float)];
      System.Buffer.BlockCopy(values, 0, bytes, 0, bytes.Length);
      var accessor = model.CreateAccessor();
      accessor.SetVertexData(model.UseBufferView(bytes, 0, null, 0, BufferMode.ARRAY_BUFFER), 0, count, DimensionType.VEC3, EncodingType.FLOAT, false);
      return accessor;
    }

    static Accessor CreateIndexAccessor(ModelRoot model, List<int> indices) {
      // Indices are stored as 32-bit unsigned values, so meshes with more than 65,535 vertices
      // still fit.
      var bytes = new byte[indices.Count * sizeof(uint)];
      System.Buffer.BlockCopy(indices.Select(i => (uint)i).ToArray(), 0, bytes, 0, bytes.Length);
      var accessor = model.CreateAccessor();
      accessor.SetIndexData(model.UseBufferView(bytes, 0, null, 0, BufferMode.ELEMENT_ARRAY_BUFFER), 0, indices.Count, IndexEncodingType.UNSIGNED_INT);
      return accessor;
    }
  }
}
