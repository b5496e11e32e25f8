// Replacement for the portal's web API and login page (the real portal service is not available here).
// An HttpListener server answering every request from the in-memory PortalData: login, environments,
// projects, models, pre-signed uploads and notes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PortalServer
{
    public class Server
    {
        static readonly JsonSerializer Writer = JsonSerializer.Create(new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
        readonly Dictionary<string, (Upload Pending, string Signature)> _signed = new Dictionary<string, (Upload, string)>();
        HttpListener _listener;
        Thread _loop;

        public Server(string dataFile)
        {
            Data = PortalData.Load(dataFile);
        }

        /// <summary>The server's whole state; lock on it while reading or changing it.</summary>
        public PortalData Data { get; }

        /// <summary>The port listened on since Start.</summary>
        public int Port { get; private set; }

        public string BaseUrl => $"http://localhost:{Port}/";

        public bool IsRunning => _listener?.IsListening == true;

        /// <summary>Listens on http://localhost:PORT/ (and http://127.0.0.1:PORT/ where that binds); port 0 picks a free one.</summary>
        public void Start(int port)
        {
            if (IsRunning)
                throw new InvalidOperationException("The portal replacement is already running.");
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            HttpListener listener;
            try
            {
                listener = Listen(port, true);
            }
            catch (Exception)
            {
                listener = Listen(port, false);
            }
            Port = port;
            _listener = listener;
            _loop = new Thread(() => Accept(listener)) { IsBackground = true, Name = "PortalServer" };
            _loop.Start();
        }

        public void Stop()
        {
            var listener = _listener;
            _listener = null;
            if (listener == null)
                return;
            try
            {
                listener.Stop();
                listener.Close();
            }
            catch (ObjectDisposedException)
            {
            }
            _loop?.Join(2000);
        }

        /// <summary>Checks an email and password; on success issues a new token for the user, else gives the reason.</summary>
        public bool TrySignIn(string email, string password, out string token, out string reason)
        {
            token = null;
            lock (Data)
            {
                var user = Data.FindUser(email);
                reason = user == null ? "Unknown user" : user.Password != password ? "Wrong password" : null;
                if (reason != null)
                    return false;
                token = Guid.NewGuid().ToString();
                Data.Tokens[token] = user.Email;
                return true;
            }
        }

        static HttpListener Listen(int port, bool alsoLoopbackAddress)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://localhost:{port}/");
            if (alsoLoopbackAddress)
                listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            try
            {
                listener.Start();
            }
            catch
            {
                listener.Close();
                throw;
            }
            return listener;
        }

        void Accept(HttpListener listener)
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    break;
                }
                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            Reply reply;
            try
            {
                reply = Route(request);
            }
            catch (BadRequest ex)
            {
                reply = Reply.Error(400, ex.Message);
            }
            catch (Exception ex)
            {
                reply = Reply.Error(500, ex.Message);
            }
            Console.WriteLine($"{DateTime.Now:HH:mm:ss} {request.HttpMethod} {request.RawUrl} -> {reply.Status}");
            try
            {
                var response = context.Response;
                response.StatusCode = reply.Status;
                response.ContentType = reply.ContentType;
                if (reply.Location != null)
                    response.RedirectLocation = reply.Location;
                response.ContentLength64 = reply.Body.Length;
                // Connection: close, so no client reuses a connection whose close a child process holding a copy of the socket keeps from arriving.
                response.KeepAlive = false;
                response.OutputStream.Write(reply.Body, 0, reply.Body.Length);
                response.Close();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"  answer not sent: {ex.Message}");
            }
        }

        Reply Route(HttpListenerRequest request)
        {
            var method = request.HttpMethod.ToUpperInvariant();
            var s = request.Url.AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            var host = request.Headers["Host"] ?? $"localhost:{Port}";
            if (s.Length == 1 && s[0] == "login" && method == "GET")
                return LoginPage(request.QueryString["token"], host);
            if (s.Length == 1 && s[0] == "login" && method == "POST")
                return SignInPost(request.ContentType, ReadText(request));
            if (s.Length == 1 && s[0] == "signed-in" && method == "GET")
                return SignedInPage(request.RawUrl);
            if (s.Length >= 3 && s[0] == "upload" && s[1] == "files" && method == "PUT")
                return PutFile(string.Join("/", s.Skip(2)), request.QueryString["signature"], ReadBytes(request));
            if (s.Length < 2 || (s[0] != "api" && s[0] != "upload"))
                return Reply.Error(404, "Not found");
            var body = ReadText(request);
            lock (Data)
            {
                var email = Authenticate(request, out var denial);
                return email == null ? denial : Api(method, s, body, email, host);
            }
        }

        string Authenticate(HttpListenerRequest request, out Reply denial)
        {
            denial = null;
            if (request.Headers["apiKey"] != Data.ApiKey)
            {
                denial = Reply.Error(401, "Missing or wrong apiKey");
                return null;
            }
            var bearer = request.Headers["Authorization"];
            var tokens = new[] { request.Headers["authToken"], bearer != null && bearer.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? bearer.Substring(7) : null }
                .Select(t => t?.Trim()).Where(t => !string.IsNullOrEmpty(t)).ToList();
            if (tokens.Count == 0)
            {
                denial = Reply.Error(401, "Missing sign-in token");
                return null;
            }
            foreach (var token in tokens)
                if (Data.Tokens.TryGetValue(token, out var email))
                    return email;
            denial = Reply.Error(401, "Unknown or expired sign-in token");
            return null;
        }

        Reply Api(string method, string[] s, string body, string email, string host)
        {
            int Id(int i) => int.TryParse(s[i], out var v) ? v : -1;
            bool get = method == "GET", put = method == "PUT", post = method == "POST";
            if (s[0] == "api" && s[1] == "environments" && s.Length == 2 && get)
                return Reply.Json(new JObject { ["staging"] = new JObject { ["url"] = $"http://{host}/api/" } });
            if (s[0] == "api" && s[1] == "projects" && s.Length == 2 && get)
                return Reply.Json(new JArray(Data.Projects.Where(p => p.HasMember(email)).OrderBy(p => p.ProjectId).Select(p => ProjectJson(p, false))));
            if (s[0] == "api" && s[1] == "projects" && s.Length == 3 && get)
            {
                var project = Data.ProjectFor(email, Id(2));
                return project == null ? Reply.Error(404, "Project not found") : Reply.Json(ProjectJson(project, true));
            }
            if (s[0] == "api" && s[1] == "models" && s.Length == 2 && post)
                return CreateModel(email, ParseObject(body));
            if (s[0] == "api" && s[1] == "models" && s.Length == 3 && put)
                return UpdateModel(email, Id(2), ParseObject(body));
            if (s[0] == "api" && s.Length >= 6 && s.Length <= 7 && s[1] == "projects" && s[3] == "models" && s[5] == "notes")
                return NotesCall(method, FindModel(email, Id(2), Id(4)), s.Length == 7 ? Id(6) : (int?)null, body);
            if (s[0] == "upload" && s.Length == 6 && s[1] == "projects" && s[3] == "models" && s[5] == "upload-url" && post)
                return UploadUrl(FindModel(email, Id(2), Id(4)), ParseObject(body), host);
            return Reply.Error(404, "Not found");
        }

        JObject ProjectJson(Project p, bool withModels)
        {
            var json = new JObject { ["projectId"] = p.ProjectId, ["name"] = p.Name };
            if (p.Latitude.HasValue) json["latitude"] = p.Latitude.Value;
            if (p.Longitude.HasValue) json["longitude"] = p.Longitude.Value;
            if (p.Elevation.HasValue) json["elevation"] = p.Elevation.Value;
            if (withModels)
                json["models"] = new JArray(Data.Models.Where(m => m.ProjectId == p.ProjectId).OrderBy(m => m.ModelId).Select(m => JObject.FromObject(m, Writer)));
            return json;
        }

        Model FindModel(string email, int projectId, int modelId) =>
            Data.ProjectFor(email, projectId) == null ? null : Data.Models.FirstOrDefault(m => m.ProjectId == projectId && m.ModelId == modelId);

        Reply CreateModel(string email, JObject body)
        {
            var name = (string)body["name"];
            if (string.IsNullOrWhiteSpace(name))
                throw new BadRequest("A model needs a name");
            var project = Data.ProjectFor(email, (int?)body["projectId"] ?? -1);
            if (project == null)
                return Reply.Error(404, "Project not found");
            var model = new Model { ProjectId = project.ProjectId, ModelId = Data.NextModelId(), Name = name, Metadata = body["metadata"] as JObject };
            Data.Models.Add(model);
            return Reply.Json(JObject.FromObject(model, Writer));
        }

        Reply UpdateModel(string email, int modelId, JObject body)
        {
            var model = Data.Models.FirstOrDefault(m => m.ModelId == modelId && Data.ProjectFor(email, m.ProjectId) != null);
            if (model == null)
                return Reply.Error(404, "Model not found");
            if (body["name"]?.Type == JTokenType.String && !string.IsNullOrWhiteSpace((string)body["name"]))
                model.Name = (string)body["name"];
            if (body["metadata"] is JObject metadata)
                model.Metadata = metadata;
            return Reply.Json(JObject.FromObject(model, Writer));
        }

        Reply NotesCall(string method, Model model, int? noteId, string body)
        {
            if (model == null)
                return Reply.Error(404, "Model not found");
            var existing = noteId == null ? null : Data.Notes.FirstOrDefault(n => n.ModelId == model.ModelId && n.NoteId == noteId);
            switch (method)
            {
                case "GET" when noteId == null:
                    return Reply.Json(new JArray(Data.Notes.Where(n => n.ModelId == model.ModelId).OrderBy(n => n.NoteId).Select(n => JObject.FromObject(n, Writer))));
                case "PUT":
                    var note = ParseObject(body).ToObject<Note>();
                    note.ProjectId = model.ProjectId;
                    note.ModelId = model.ModelId;
                    note.NoteId = existing?.NoteId ?? Data.NextNoteId();
                    if (existing != null)
                        Data.Notes[Data.Notes.IndexOf(existing)] = note;
                    else
                        Data.Notes.Add(note);
                    return Reply.Json(JObject.FromObject(note, Writer));
                case "DELETE" when noteId != null:
                    if (existing == null)
                        return Reply.Error(404, "Note not found");
                    Data.Notes.Remove(existing);
                    return Reply.Json(new JObject { ["deleted"] = existing.NoteId });
            }
            return Reply.Error(404, "Not found");
        }

        Reply UploadUrl(Model model, JObject body, string host)
        {
            if (model == null)
                return Reply.Error(404, "Model not found");
            var fileName = (string)body["fileName"];
            if (string.IsNullOrWhiteSpace(fileName))
                throw new BadRequest("An upload needs a fileName");
            var key = $"{model.ProjectId}/{model.ModelId}/{Guid.NewGuid():N}";
            var signature = Guid.NewGuid().ToString("N");
            _signed[key] = (new Upload
            {
                ProjectId = model.ProjectId, ModelId = model.ModelId, Key = key, FileName = fileName,
                ContentType = (string)body["contentType"], FolderName = (string)body["folderName"]
            }, signature);
            return Reply.Json(new JObject { ["presignedUrl"] = $"http://{host}/upload/files/{key}?signature={signature}" });
        }

        Reply PutFile(string key, string signature, byte[] bytes)
        {
            lock (Data)
            {
                if (!_signed.TryGetValue(key, out var signed))
                    return Reply.Error(404, "Unknown upload address");
                if (signature != signed.Signature)
                    return Reply.Error(403, "The signature does not match");
                var p = signed.Pending;
                Data.Uploads.RemoveAll(u => u.Key == key);
                Data.Uploads.Add(new Upload
                {
                    ProjectId = p.ProjectId, ModelId = p.ModelId, Key = key, FileName = p.FileName,
                    ContentType = p.ContentType, FolderName = p.FolderName, Bytes = bytes, UploadedAt = DateTime.UtcNow
                });
                return Reply.Json(new JObject { ["key"] = key, ["fileName"] = p.FileName, ["size"] = bytes.Length });
            }
        }

        Reply LoginPage(string token, string host)
        {
            lock (Data)
            {
                if (!string.IsNullOrEmpty(token) && Data.Tokens.TryGetValue(token, out var email))
                    return new Reply { Status = 302, ContentType = "text/plain", Location = $"http://{host}{SignedInAddress(email, token)}", Body = new byte[0] };
            }
            return Reply.Html(LoginPages.Form);
        }

        Reply SignInPost(string contentType, string body)
        {
            var fields = contentType != null && contentType.Contains("json")
                ? ParseObject(body).Properties().ToDictionary(p => p.Name, p => (string)p.Value)
                : body.Split('&').Where(f => f.Length > 0).Select(f => f.Split(new[] { '=' }, 2))
                    .ToDictionary(f => Unescape(f[0]), f => f.Length > 1 ? Unescape(f[1]) : "");
            fields.TryGetValue("email", out var email);
            fields.TryGetValue("password", out var password);
            if (!TrySignIn(email, password ?? "", out var token, out var reason))
                return Reply.Error(401, reason);
            lock (Data)
            {
                email = Data.Tokens[token];
            }
            return Reply.Json(new JObject { ["redirect"] = SignedInAddress(email, token), ["user"] = email, ["token"] = token });
        }

        Reply SignedInPage(string rawUrl)
        {
            var token = rawUrl.Split('?').FirstOrDefault(p => p.StartsWith("token=", StringComparison.OrdinalIgnoreCase))?.Substring(6);
            lock (Data)
            {
                var user = token != null && Data.Tokens.TryGetValue(token, out var email) ? Data.FindUser(email) : null;
                return Reply.Html(LoginPages.SignedIn(user));
            }
        }

        // The panel splits the address on every '?', so each pair follows its own '?'.
        static string SignedInAddress(string email, string token) => $"/signed-in?user={email}?token={token}";

        static string Unescape(string s) => Uri.UnescapeDataString(s.Replace('+', ' '));

        static JObject ParseObject(string body)
        {
            try
            {
                return JObject.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
            }
            catch (JsonException ex)
            {
                throw new BadRequest("The body is not a JSON object: " + ex.Message);
            }
        }

        static byte[] ReadBytes(HttpListenerRequest request)
        {
            using (var buffer = new MemoryStream())
            {
                if (request.HasEntityBody)
                    request.InputStream.CopyTo(buffer);
                return buffer.ToArray();
            }
        }

        static string ReadText(HttpListenerRequest request) => Encoding.UTF8.GetString(ReadBytes(request));

        class BadRequest : Exception
        {
            public BadRequest(string message) : base(message)
            {
            }
        }

        class Reply
        {
            public int Status = 200;
            public string ContentType = "application/json; charset=utf-8";
            public string Location;
            public byte[] Body;

            public static Reply Json(JToken body) => new Reply { Body = Encoding.UTF8.GetBytes(body.ToString(Formatting.None)) };

            public static Reply Error(int status, string message) =>
                new Reply { Status = status, Body = Encoding.UTF8.GetBytes(new JObject { ["error"] = message }.ToString(Formatting.None)) };

            public static Reply Html(string html) => new Reply { ContentType = "text/html; charset=utf-8", Body = Encoding.UTF8.GetBytes(html) };
        }
    }
}
