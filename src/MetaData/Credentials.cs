/*
 * Reads service settings from a JSON manifest stored beside the plugin file and exposes them as
 * static properties. Every property getter follows the same steps: return the cached manifest's
 * value if one is loaded, otherwise read and deserialize manifest.json through ManifestFilePath,
 * cache it, and return the field. Whichever property is read first loads the file, and later reads
 * of any property use the cached copy. On a read or parse failure the getter writes the message to
 * the console and returns null, leaving the cache as it was.
 */
using Newtonsoft.Json;
using Push2Portal.UI;
using Rhino.PlugIns;
using System;
using System.IO;

namespace Push2Portal.MetaData {
  public class Credentials {

    /// <summary>
    /// Json.NET fills these public fields by matching JSON property names to the field names.
    /// </summary>
    [Serializable]
    public class Manifest {
      public string P2pApiToken;
      public string LoginURL;
      public string SHoPapiUrl;
      public string SHoPapiUploadUrl;
    }

    /// <summary>
    /// Cache shared by all four getters; while it stays null, each getter access tries the file
    /// again.
    /// </summary>
    static Manifest _Manifest;
    public static string ManifestFilePath {
      get {
        // PathFromName gives the plugin file's full path, and its directory is kept, so a plugin
        // file in folder D resolves to D, a separator, then manifest.json.
        var dir = PlugIn.PathFromName(Push2PortalPlugin.Instance.Name);
        dir = Path.GetDirectoryName(dir);
        var path = $"{dir}{Path.DirectorySeparatorChar}manifest.json";
        return path;
      }
    }

    public static string P2PApiToken {
      get {
        try {
          if (_Manifest != null)
            return _Manifest.P2pApiToken;

          var path = ManifestFilePath;
          var content = System.IO.File.ReadAllText(path);

          // Deserialize the JSON string into a manifest
          _Manifest = JsonConvert.DeserializeObject<Manifest>(content);

          return _Manifest.P2pApiToken;
        } catch (Exception ex) {
          System.Console.WriteLine("The manifest file could not be read:");
          System.Console.WriteLine(ex.Message);
        }

        return null;
      }
    }

    /// <summary>
    /// Same load-or-cache steps as P2PApiToken, returning the login address field.
    /// </summary>
    public static string LoginURL {
      get {
        try {
          if (_Manifest != null)
            return _Manifest.LoginURL;

          var path = ManifestFilePath;
          var content = System.IO.File.ReadAllText(path);

          // Deserialize the JSON string into a manifest
          _Manifest = JsonConvert.DeserializeObject<Manifest>(content);

          return _Manifest.LoginURL;
        } catch (Exception ex) {
          System.Console.WriteLine("The manifest file could not be read:");
          System.Console.WriteLine(ex.Message);
        }

        return null;
      }
    }

    /// <summary>
    /// Same load-or-cache steps, returning the API base address field.
    /// </summary>
    public static string SHoPapiUrl {
      get {
        try {
          if (_Manifest != null)
            return _Manifest.SHoPapiUrl;

          var path = ManifestFilePath;
          var content = System.IO.File.ReadAllText(path);

          // Deserialize the JSON string into a manifest
          _Manifest = JsonConvert.DeserializeObject<Manifest>(content);

          return _Manifest.SHoPapiUrl;
        } catch (Exception ex) {
          System.Console.WriteLine("The manifest file could not be read:");
          System.Console.WriteLine(ex.Message);
        }

        return null;
      }
    }

    /// <summary>
    /// Same load-or-cache steps, returning the upload address field from SHoPapiUploadUrl.
    /// </summary>
    public static string UploadUrl {
      get {
        try {
          if (_Manifest != null)
            return _Manifest.SHoPapiUploadUrl;

          var path = ManifestFilePath;
          var content = System.IO.File.ReadAllText(path);

          // Deserialize the JSON string into a manifest
          _Manifest = JsonConvert.DeserializeObject<Manifest>(content);

          return _Manifest.SHoPapiUploadUrl;
        } catch (Exception ex) {
          System.Console.WriteLine("The manifest file could not be read:");
          System.Console.WriteLine(ex.Message);
        }

        return null;
      }
    }
  }
}
