using System.Linq;
using Newtonsoft.Json;
using Push2Portal.Communication;
using Push2Portal.MetaData;

namespace shop.data {
  /// <summary>
  /// The portal's addresses. The environments list comes from the manifest's API address; every
  /// other API call is made on ApiEndpoint, which GetAPIEndpoints sets from that list.
  /// </summary>
  public static class Environment_Portal {
    public static string ApiEndpoint { get; set; }

    public static string Environments_Endpoint => Credentials.SHoPapiUrl + "environments";

    public static string ProjectDetails_Endpoint => ApiEndpoint + "projects";

    public static string GetProjectInfo_Endpoint(int projectId) => $"{ApiEndpoint}projects/{projectId}";

    public static string Models_Endpoint => ApiEndpoint + "models";

    public static string Model_Endpoint(int modelId) => $"{ApiEndpoint}models/{modelId}";

    public static string GetUploadPreSignedURL(int projectId, int modelId) =>
      $"{Credentials.UploadUrl}projects/{projectId}/models/{modelId}/upload-url";
  }

  public static class NotesAPIInfo {
    /// <summary>Notes address of the model read last, ending in '/'; a note id is appended to it.</summary>
    public static string NoteUpdateURL;
  }

  public static class Notes {
    /// <summary>All notes of the model as JSON text, or an empty string when the call fails.</summary>
    public static string GetNotes(int projectId, int modelId, string token, string apiKey) {
      NotesAPIInfo.NoteUpdateURL = $"{Environment_Portal.ApiEndpoint}projects/{projectId}/models/{modelId}/notes/";
      return Push2PortalCommunication.GetRequest(NotesAPIInfo.NoteUpdateURL, token, apiKey);
    }

    /// <summary>Only the notes that carry a camera, as JSON text.</summary>
    public static string GetViews(int projectId, int modelId, string token, string apiKey) {
      var content = GetNotes(projectId, modelId, token, apiKey);
      var notes = JsonConvert.DeserializeObject<NoteData[]>(content);
      if (notes == null)
        return string.Empty;
      return JsonConvert.SerializeObject(notes.Where(n => n.camera != null).ToArray());
    }
  }
}
