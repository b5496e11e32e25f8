// Part of the replacement for the portal's web API (the real portal service is not available here):
// the in-memory state the server answers from, loaded from the data file (portal-data.json).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PortalServer
{
    /// <summary>Everything the portal knows. Lock on this object while reading or changing it.</summary>
    public class PortalData
    {
        public string ApiKey;
        public List<User> Users = new List<User>();
        public List<Project> Projects = new List<Project>();
        public List<Model> Models = new List<Model>();
        public List<Note> Notes = new List<Note>();
        public List<Upload> Uploads = new List<Upload>();
        /// <summary>Live sign-in tokens, each mapped to its user's email.</summary>
        public Dictionary<string, string> Tokens = new Dictionary<string, string>();

        /// <summary>Reads the data file: apiKey, users, and projects with their members, models and the models' notes.</summary>
        public static PortalData Load(string path)
        {
            var file = JObject.Parse(File.ReadAllText(path));
            var data = new PortalData
            {
                ApiKey = (string)file["apiKey"] ?? throw new InvalidDataException($"{path} has no apiKey."),
                Users = file["users"]?.ToObject<List<User>>() ?? new List<User>()
            };
            foreach (var jp in file["projects"] ?? new JArray())
            {
                var project = jp.ToObject<Project>();
                data.Projects.Add(project);
                foreach (var jm in jp["models"] ?? new JArray())
                {
                    var model = jm.ToObject<Model>();
                    model.ProjectId = project.ProjectId;
                    data.Models.Add(model);
                    foreach (var jn in jm["notes"] ?? new JArray())
                    {
                        var note = jn.ToObject<Note>();
                        note.ProjectId = project.ProjectId;
                        note.ModelId = model.ModelId;
                        data.Notes.Add(note);
                    }
                }
            }
            return data;
        }

        public User FindUser(string email) => Users.FirstOrDefault(u => string.Equals(u.Email, email?.Trim(), StringComparison.OrdinalIgnoreCase));

        /// <summary>The project if it exists and the user is one of its members, else null.</summary>
        public Project ProjectFor(string email, int projectId) =>
            Projects.FirstOrDefault(p => p.ProjectId == projectId && p.HasMember(email));

        public int NextModelId() => Models.Count == 0 ? 1 : Models.Max(m => m.ModelId) + 1;

        public int NextNoteId() => Notes.Count == 0 ? 1 : Notes.Max(n => n.NoteId) + 1;
    }

    public class User
    {
        [JsonProperty("email")] public string Email;
        [JsonProperty("password")] public string Password;
        [JsonProperty("name")] public string Name;
    }

    public class Project
    {
        [JsonProperty("projectId")] public int ProjectId;
        [JsonProperty("name")] public string Name;
        [JsonProperty("latitude")] public double? Latitude;
        [JsonProperty("longitude")] public double? Longitude;
        [JsonProperty("elevation")] public double? Elevation;
        /// <summary>Emails of the users who may see the project.</summary>
        [JsonProperty("members")] public List<string> Members = new List<string>();

        public bool HasMember(string email) => email != null && Members.Any(m => string.Equals(m, email, StringComparison.OrdinalIgnoreCase));
    }

    public class Model
    {
        [JsonProperty("projectId")] public int ProjectId;
        [JsonProperty("modelId")] public int ModelId;
        [JsonProperty("name")] public string Name;
        /// <summary>The model's metadata as the client sent it, e.g. {"geo": FeatureCollection}; null if none.</summary>
        [JsonProperty("metadata")] public JObject Metadata;
    }

    public class Note
    {
        [JsonIgnore] public int ProjectId;
        [JsonIgnore] public int ModelId;
        [JsonProperty("noteId")] public int NoteId;
        [JsonProperty("note")] public string Text;
        /// <summary>[x, y, z] in the viewer's Y-up frame.</summary>
        [JsonProperty("position")] public double[] Position;
        [JsonProperty("camera")] public Camera Camera;
        [JsonProperty("zUp")] public int ZUp;
    }

    public class Camera
    {
        [JsonProperty("position")] public double[] Position;
        [JsonProperty("target")] public double[] Target;
        [JsonProperty("fov")] public double Fov;
    }

    /// <summary>A file put to a pre-signed upload address.</summary>
    public class Upload
    {
        public int ProjectId;
        public int ModelId;
        public string Key;
        public string FileName;
        public string ContentType;
        public string FolderName;
        public byte[] Bytes;
        public DateTime UploadedAt;
    }
}
