/*
 * Sends the plug-in's requests to the portal web API and pushes a GLB model file to it from Rhino.
 * Each request helper builds its own headers, a JSON content type plus the access token, calls
 * HttpHelpers, and returns an empty string on failure, which callers test for. The Async wrapper
 * methods run on a background task and report through four actions in a fixed order: command line,
 * command prompt, finish and error; UploadFile reads the same slots. The upload path looks up the
 * project's model by name, creates its record or updates its metadata, asks for a presigned URL,
 * then streams the file there. The three Get methods share static task fields that keep a second
 * fetch of the same kind from starting while one runs.
 */
using Newtonsoft.Json;
using Rhino;
using Rhino.Collections;
using Rhino.Commands;
using Rhino.Geometry;
using shop.data;
using shop.utils;
using Stream = System.IO.Stream;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using static AWSUtil_SHoP.Settings;
using static shop.data.Environment_Portal;


namespace Push2Portal.Communication {
    public class Push2PortalCommunication {
        /// <summary>
        /// Seconds between "Still Processing" messages while UploadFile waits on the response; it
        /// does not end the wait. Example: a reply that takes 25 seconds yields two messages, at 10
        /// and 20 seconds.
        /// </summary>
        static int _TimeOutInSeconds = 10;

        /// <summary>
        /// Put before UploadFile's progress and error messages, but not before the raw response
        /// body sent to slot 0 or the non-OK status message.
        /// </summary>
        static string _MsgPrefix = "P2P - ";

        enum _ProcessPhase {
            Before,
            During,
            Done,
            Error
        };

        /// <summary>
        /// Each field is non-null while its fetch runs; a call that finds it set returns at once
        /// without calling its callback. The task's own body clears it when done.
        /// </summary>
        static Task _PullingEndpoints;
        static Task _PullingProjects;
        static Task _PullingProjectDetail;

        /// <summary>
        /// Looks up the environment list, stores the staging entry's URL in
        /// Environment_Portal.ApiEndpoint, then passes the raw response to the callback. An empty
        /// response deserializes to null, so reading staging throws; the flag is still reset but
        /// the callback is skipped.
        /// </summary>
        public static void GetAPIEndpoints(string token, string apiKey, Action<string> actionOnFinish = null) {
            if (_PullingEndpoints != null)
                return;

            // The task is built unstarted, so the field is already set when its work begins; Start
            // then schedules it on the current task scheduler.
            _PullingEndpoints = new Task(() => {
                string content;
                try {
                    content = GetRequest(Environment_Portal.Environments_Endpoint, token, apiKey);

                    var env = JsonConvert.DeserializeObject<Environments>(content);

                    Environment_Portal.ApiEndpoint = env.staging.url;
                }
                finally {
                    // Reset also when the request or the parse throws, so a later call fetches again.
                    _PullingEndpoints = null;
                }

                // Runs after the finally, so the flag is already clear and the callback may start
                // another fetch.
                if (actionOnFinish != null)
                    actionOnFinish(content);
            });
            _PullingEndpoints.Start();
        }

        /// <summary>
        /// Fetches the project list on a background task and hands the raw response to the
        /// callback. Exceptions thrown by the callback are also caught and logged.
        /// </summary>
        public static void GetAllProjects(string token, string apiKey, Action<string> actionOnFinish) {
            if (_PullingProjects != null)
                return;

            _PullingProjects = new Task(() => {
                try {
                    // A failed request yields an empty string, and the callback still receives it.
                    // A request that throws, such as one made before the API address is known, is
                    // reported below and still clears the flag.
                    var content = GetRequest(Environment_Portal.ProjectDetails_Endpoint, token, apiKey);

                    actionOnFinish(content);
                }
                catch(Exception ex) {
                    Console.WriteLine("Error when getting project list: " + ex.Message);
                }

                // Cleared after the catch, so both a finished and a failed run allow the next
                // call.
                _PullingProjects = null;
            });
            _PullingProjects.Start();
        }

        /// <summary>
        /// Same pattern as GetAllProjects for one project's details, with the endpoint built from
        /// projectId; here only the callback sits inside the try.
        /// </summary>
        public static void GetProjectDetail(int projectId, string token, string apiKey, Action<string> actionOnFinish) {
            if (_PullingProjectDetail != null)
                return;

            _PullingProjectDetail = new Task(() => {
                var content = GetRequest(Environment_Portal.GetProjectInfo_Endpoint(projectId), token, apiKey);

                try {
                    actionOnFinish(content);
                }
                catch(Exception ex) {
                    Console.WriteLine("Error when getting project detail: " + ex.Message);
                }

                _PullingProjectDetail = null;
            });
            _PullingProjectDetail.Start();
        }

        /// <summary>
        /// Sends a GET with only the bearer token and returns the body on success or an empty
        /// string otherwise, so an empty body reads the same as a failure. A malformed or relative
        /// endpointUri throws from the Uri constructor before any request is made.
        /// </summary>
        public static string GetRequest(string endpointUri, string token) {
            var endpoint = new Uri(endpointUri);
            // construct header with "application/json" content type and AccessToken

            var header = new Dictionary<string, string>() {
                {"content-type", "application/json"},
                {"Authorization", $"Bearer {token}"}
            };

            // get the http response string
            var code = string.Empty;
            // code is filled through the ref parameter and returned only when the call reports
            // success.
            var success = HttpHelpers.InvokeHttpRequest(endpoint, "GET", header, null, ref code);

            if (success)
                return code;

            return string.Empty;
        }

        /// <summary>
        /// Same as the two-argument GetRequest, but also sends the token in authToken and the key
        /// in apiKey, as the POST, PUT and DELETE helpers below do.
        /// </summary>
        public static string GetRequest(string endpointUri, string token, string apiKey) {
            var endpoint = new Uri(endpointUri);
            // construct header with "application/json" content type and AccessToken

            var header = new Dictionary<string, string>() {
                {"content-type", "application/json"},
                {"Authorization", $"Bearer {token}"},
                {"authToken", token},
                {"apiKey", apiKey}
            };

            // get the http response string
            var code = string.Empty;
            var success = HttpHelpers.InvokeHttpRequest(endpoint, "GET", header, null, ref code);
            if (success)
                return code;

            return string.Empty;

        }

        /// <summary>
        /// Sends postData as the body of a POST with the same headers as GetRequest; returns the
        /// response text, or an empty string if the call fails.
        /// </summary>
        public static string PostRequest(string endpointUri, string token, string apiKey, string postData) {
            var endpoint = new Uri(endpointUri);

            // construct header with "application/json" content type and AccessToken
            var header = new Dictionary<string, string>() {
                {"content-type", "application/json"},
                {"Authorization", $"Bearer {token}"},
                {"authToken", token},
                {"apiKey", apiKey}
            };

            // get the http response string
            var code = string.Empty;
            var success = HttpHelpers.InvokeHttpRequest(endpoint, "POST", header, postData, ref code);
            if (success)
                return code;

            return string.Empty;
        }

        /// <summary>
        /// PUT counterpart of PostRequest; the metadata update uses it, and so do both updating and
        /// adding a saved view.
        /// </summary>
        public static string PutRequest(string endpointUri, string token, string apiKey, string postData) {
            var endpoint = new Uri(endpointUri);

            // construct header with "application/json" content type and AccessToken
            var header = new Dictionary<string, string>() {
                {"content-type", "application/json"},
                {"Authorization", $"Bearer {token}"},
                {"authToken", token},
                {"apiKey", apiKey}
            };

            // get the http response string
            var code = string.Empty;
            var success = HttpHelpers.InvokeHttpRequest(endpoint, "PUT", header, postData, ref code);
            if (success)
                return code;

            return string.Empty;
        }

        /// <summary>
        /// DELETE with no body and the same headers; deleteModelSavedViewsHelper counts an empty
        /// result as a failed delete.
        /// </summary>
        public static string DeleteRequest(string endpointUri, string token, string apiKey) {
            var endpoint = new Uri(endpointUri);

            // construct header with "application/json" content type and AccessToken
            var header = new Dictionary<string, string>() {
                {"content-type", "application/json"},
                {"Authorization", $"Bearer {token}"},
                {"authToken", token},
                {"apiKey", apiKey}
            };

            // get the http response string
            var code = string.Empty;
            var success = HttpHelpers.InvokeHttpRequest(endpoint, "DELETE", header, null, ref code);
            if (success)
                return code;

            return string.Empty;
        }

        
        /// <summary>
        /// Streams the file at filePath as the body of a PUT to uri, reports progress through
        /// actions, and returns the response body or error text. Slots are read by index and each
        /// is checked against actions.Length, so a null or short array just skips those messages.
        /// The file is opened before the try, so a missing or locked file throws to the caller
        /// instead of reaching slot 3.
        /// </summary>
        public static string UploadFile(string uri, string filePath, Action<string>[] actions) {
            var result = string.Empty;

            using (FileStream fileStream = new FileStream(filePath, FileMode.Open)) {
                var contentLength = fileStream.Length;
                // No headers are added here; the request carries only what ConstructWebRequest
                // sets.
                var header = new Dictionary<string, string>() {
                };

                try {
                    // construct request
                    var request = HttpHelpers.ConstructWebRequest(new Uri(uri), "PUT", header);
                    // The request buffers the whole body in memory, so the percentages below track
                    // reading the file, and the actual transfer is reported afterwards as
                    // uploading.
                    request.AllowWriteStreamBuffering = true;
                    // No time limit on the response wait; ShowProgress only reports while it
                    // waits.
                    request.Timeout = int.MaxValue;

                    // Chunks of 64 KiB.
                    var bytebuffer = new byte[64 * 1024];
                    var bytesSent = 0L;

                    // start write
                    Console.WriteLine("Uploading GLB model to the cloud...");
                    if (actions != null && actions.Length > 0) {
                        actions[0].Invoke(_MsgPrefix + $"Uploading GLB model to the cloud...");
                    }

                    // Result blocks this thread until the request stream is ready.
                    using (var requestStream = request.GetRequestStreamAsync().Result) {
                        int readSize;

                        while ((readSize = fileStream.Read(bytebuffer, 0, bytebuffer.Length)) > 0) {
                            bytesSent += readSize;
                            // Percent of bytes read so far, rounded to two decimals. Example: a
                            // 204,800-byte file gives 32, 64, 96 and 100 after its four reads. An
                            // empty file skips the loop, so the division by a zero length never
                            // runs.
                            var percent = Math.Round(bytesSent / (double)contentLength * 100, 2);
                            Console.WriteLine($"{percent}% read into memory...");
                            if (actions != null && actions.Length > 1) {
                                actions[1].Invoke(_MsgPrefix + $"{percent}% read into memory...");
                            }
                            requestStream.Write(bytebuffer, 0, readSize);
                        }

                        // Sent after the loop whatever the last percent was, also for an empty
                        // file.
                        Console.WriteLine($"100% read into memory");
                        if (actions != null && actions.Length > 1) {
                            actions[1].Invoke(_MsgPrefix + $"100% read into memory");
                        }
                    }

                    Console.WriteLine("uploading to the cloud...");
                    if (actions != null && actions.Length > 1) {
                        actions[1].Invoke(_MsgPrefix + $"uploading to the cloud...");
                    }

                    // With fewer than two actions the code waits on the response directly;
                    // otherwise ShowProgress wraps it and sends a hold message to slot 1 every
                    // _TimeOutInSeconds until it ends. A failure then arrives wrapped twice, which
                    // GetBaseException in the filter below unwraps.
                    HttpWebResponse response = actions == null || actions.Length <= 1
                        ? (HttpWebResponse)request.GetResponseAsync().Result
                        : (HttpWebResponse)request.GetResponseAsync().ShowProgress(TimeSpan.FromSeconds(_TimeOutInSeconds), actions[1]).Result;

                    // read back response and return as result
                    if (response.StatusCode == HttpStatusCode.OK) {
                        // Only 200 counts as success here; any other status that does not throw,
                        // such as 201 or 204, takes the else branch and goes to slot 3.
                        using (Stream dataStream = response.GetResponseStream()) {
                            if (dataStream != null) {
                                using (StreamReader reader = new StreamReader(dataStream)) {
                                    // result is still empty at this point, so it ends up holding
                                    // just the body.
                                    result += reader.ReadToEnd();
                                }
                            }
                        }

                        // On OK, the raw response body goes to the command line. Slot 2 gets the
                        // success text once, after the using block ends.
                        if (actions != null && actions.Length > 0) {
                            actions[0].Invoke(result);
                        }
                    }

                    else {
                        // Slot 3 gets the status without the prefix, and result is still empty, so
                        // the caller gets an empty string.
                        if (actions != null && actions.Length > 3) {
                            actions[3].Invoke($"HTTP call failed, status code: {response.StatusCode}");
                        }
                        return result;
                    }
                }
                catch (Exception e) when (((e as AggregateException)?.GetBaseException() ?? e) is WebException ex) {
                    // Result wraps the request's WebException in an AggregateException, so the
                    // filter looks through it.
                    // Disposing the error response frees its connection. Its body and status are
                    // added to result and also sent to slot 3.
                    using (HttpWebResponse resp = ex.Response as HttpWebResponse) {
                        if (resp != null) {
                            // On an HTTP error status the WebException carries the response; its
                            // body and then its status code are appended to result with no
                            // separator between them.
                            var responseBody = HttpHelpers.ReadResponseBody(resp);
                            result += "Error:" + responseBody;
                            result += $"Unexpected status code returned: {resp.StatusCode}";

                            Console.Error.WriteLine("Error:{0}", responseBody);
                            if (actions != null && actions.Length > 3) {
                                actions[3].Invoke(_MsgPrefix + "Error:" + responseBody);
                            }
                            Console.Error.WriteLine("Unexpected status code returned: {0}", resp.StatusCode);
                            if (actions != null && actions.Length > 3) {
                                actions[3].Invoke(_MsgPrefix + $"Unexpected status code returned: {resp.StatusCode}");
                            }
                        }
                        else {
                            // With no response object, as when the connection itself fails, only
                            // the exception message is recorded.
                            result += "Error:" + ex.Message;

                            Console.Error.WriteLine("Error:{0}", ex.Message);
                            if (actions != null && actions.Length > 3) {
                                actions[3].Invoke(_MsgPrefix + $"Error:{ex.Message}");
                            }
                        }
                    }
                    // Failure paths return before the success message, so slot 2 only fires after
                    // a completed upload with an OK status.
                    return result;
                }
                catch (Exception ex) {
                    // Any other failure, such as a malformed uri or an error while writing the
                    // request stream, goes to standard error and slot 3, and result is returned as
                    // it stands.
                    Console.Error.WriteLine(ex.Message);
                    if (actions != null && actions.Length > 3) {
                        actions[3].Invoke(_MsgPrefix + ex.Message);
                    }
                    return result;
                }
            }

            if (actions != null && actions.Length > 2) {
                actions[2].Invoke(_MsgPrefix + $"Successfully Pushed to Portal!");
            }

            return result;
        }

        /// <summary>
        /// Pushes a local model to the portal on a background task: it finds the model by name in
        /// the project, creates its record or updates its metadata, gets a presigned upload URL and
        /// hands the file to UploadFile. The method returns before any of this runs. Progress and
        /// outcome arrive through Rhino's command line and the optional callbacks, and onFinish is
        /// reached only through UploadFile's success slot.
        /// </summary>
        public static void UploadFileRhinoWrapperAsync(string filePath, ProjectFile fileMeta, string authToken, Action<string> onModelListRefresh = null, Action<string> onMetadataUpdate = null, Action<string> onFinish = null) {
            try {
                Action<string> printToRhinoCommandLine = (msg) => {
                    RhinoApp.WriteLine(msg);
                };
                Action<string> printToRhinoCmdPrompt = (msg) => {
                    RhinoApp.SetCommandPrompt(msg ?? "");
                };
                // Finish slot: prints the message, resets the prompt to "Command", then calls
                // onFinish with the same text.
                Action<string> doOnFinish = msg => {
                    RhinoApp.WriteLine(msg ?? "");
                    RhinoApp.SetCommandPrompt("Command");

                    if (onFinish != null)
                        onFinish(msg);
                };

                Action<string> showErrorToRhinoCommandLine = (error) => {
                    RhinoApp.WriteLine(error);
                };

                // The order fixes the slots UploadFile reads: 0 command line, 1 prompt, 2 finish,
                // 3 error.
                Action<string>[] actions = new Action<string>[] { printToRhinoCommandLine, printToRhinoCmdPrompt, doOnFinish, showErrorToRhinoCommandLine };

                Task.Run(() => {
                    ProjectFile projFile = null;
                    bool doesPortalCorrespondToLocalFile = false;
                    // A failed GET yields empty text. Deserializing it then gives null, which
                    // throws in the try, and the upload stops there rather than create a second record.
                    string getResponseContent = GetRequest(Environment_Portal.GetProjectInfo_Endpoint(fileMeta.projectId), authToken, MetaData.Credentials.P2PApiToken);
                    try {
                        RhinoApp.WriteLine("Successfully refreshed model list thru Northwind API");
                        RhinoApp.SetCommandPrompt("Successfully refreshed model list thru Northwind API");

                        //Retreive existing metadata for this project from portal
                        API_Portal_Project projectData = JsonConvert.DeserializeObject<API_Portal_Project>(getResponseContent);
                        // Matching is by fileMeta.name through FindFile; on a match fileMeta takes
                        // the portal's modelId, so the later PUT and upload target that record.
                        ProjectFile matchingProjFileOnPortal = projectData.FindFile(fileMeta.name);
                        if (matchingProjFileOnPortal != null) {
                            doesPortalCorrespondToLocalFile = true;
                            fileMeta.modelId = matchingProjFileOnPortal.modelId;
                        }

                        // Runs only after the parse and lookup succeed, and receives the raw
                        // project JSON.
                        if (onModelListRefresh != null) {
                            onModelListRefresh(getResponseContent);
                        }
                    }
                    catch (Exception) {
                        RhinoApp.WriteLine("Failed to refresh model list thru Northwind API");
                        RhinoApp.SetCommandPrompt("Failed to refresh model list thru Northwind API");
                        return;
                    }

                    if (!doesPortalCorrespondToLocalFile) {
                        //Create the Model Entry
                        string createModelUri = Environment_Portal.Models_Endpoint;
                        // The body holds only name, projectId and metadata; null and default
                        // values are left out, so a zero projectId or null metadata is not sent.
                        var postJSON = PostRequest(createModelUri, authToken, MetaData.Credentials.P2PApiToken, JsonConvert.SerializeObject(new {
                            name = fileMeta.name,
                            projectId = fileMeta.projectId,
                            metadata = fileMeta.metadata
                        },
                                new JsonSerializerSettings {
                                    NullValueHandling = NullValueHandling.Ignore,
                                    DefaultValueHandling = DefaultValueHandling.Ignore
                                }));
                        if (String.IsNullOrEmpty(postJSON)) {
                            RhinoApp.WriteLine("Failed to Create a new model record thru Northwind API");
                            return;
                        }

                        try {
                            projFile = JsonConvert.DeserializeObject<ProjectFile>(postJSON);
                            // fileMeta carries the created model's id (none for an empty record), as
                            // it carries a matched one.
                            fileMeta.modelId = projFile?.modelId ?? 0;
                            RhinoApp.WriteLine("Successfully updated model metadata thru Northwind API");
                            RhinoApp.SetCommandPrompt("Successfully updated model metadata thru Northwind API");

                            if (onMetadataUpdate != null)
                                onMetadataUpdate(postJSON);

                        }
                        catch (Exception ex) {
                            RhinoApp.WriteLine(ex.Message);
                            RhinoApp.WriteLine("Failed to parse model Id from response");
                            return;
                        }

                        // A response of JSON null deserializes without error to a null projFile;
                        // this stops the push before the upload URL is requested.
                        if (projFile == null) {
                            RhinoApp.WriteLine("Model Record Create Response empty... quitting...");
                            return;
                        }
                    }
                    else {
                        // For a matched model, a failed metadata PUT is reported but does not stop
                        // the upload.
                        string putJSON = updateModelMetadataHelper(fileMeta, authToken);
                        if (String.IsNullOrEmpty(putJSON)) {
                            RhinoApp.WriteLine("Failed to Update model metadata thru Northwind API");
                            RhinoApp.SetCommandPrompt("Failed to Update model metadata thru Northwind API");
                        }
                        else {
                            RhinoApp.WriteLine("Successfully updated model metadata thru Northwind API");
                            RhinoApp.SetCommandPrompt("Successfully updated model metadata thru Northwind API");

                            if (onMetadataUpdate != null)
                                onMetadataUpdate(putJSON);
                        }
                        // fileMeta now holds the matched modelId, so it supplies the ids for the
                        // upload URL.
                        projFile = fileMeta;
                    }

                    //Start Model Upload to Portal
                    var uploadLinkUri = Environment_Portal.GetUploadPreSignedURL(projFile.projectId, projFile.modelId);
                    // The ids come from projFile: the POST response in the create path, fileMeta
                    // in the match path. The body names the file fileMeta.name plus the GLB
                    // extension and takes the content type and folder from Settings.
                    var uploadLinkJSON = PostRequest(uploadLinkUri, authToken, MetaData.Credentials.P2PApiToken, JsonConvert.SerializeObject(new {
                        fileName = fileMeta.name + "." + AWSUtil_SHoP.Settings.GlbFileExtension,
                        contentType = AWSUtil_SHoP.Settings.GlTFFileExtension,
                        folderName = AWSUtil_SHoP.Settings.GlbFileExtension
                    }));

                    if (String.IsNullOrEmpty(uploadLinkJSON)) {
                        RhinoApp.WriteLine("Failed to Obtain Upload URL thru Northwind API");
                        return;
                    }

                    UploadLink uploadInfo;
                    try {
                        uploadInfo = JsonConvert.DeserializeObject<UploadLink>(uploadLinkJSON);
                    }
                    catch (Exception ex) {
                        RhinoApp.WriteLine("Upload URL thru Northwind API is mal-formatted");
                        RhinoApp.WriteLine(ex.Message);
                        return;
                    }

                    RhinoApp.WriteLine("Successfully obtained upload URL thru Northwind API");
                    // UploadFile's return value is dropped; its outcome reaches the user only
                    // through the action slots.
                    UploadFile(uploadInfo.presignedUrl, filePath, actions);
                });
            }
            catch (Exception ex) {
                // Catches only failures while setting up and scheduling the task; exceptions
                // thrown inside the Task.Run body are not seen here because the task is not
                // awaited.
                RhinoApp.WriteLine(ex.Message);
                Console.WriteLine(ex.Message);
            }
        }


        /// <summary>
        /// Sends fileMeta's metadata to its model record on a background task and reports through
        /// the same four slots; unlike the upload wrapper, the finish slot leaves the command
        /// prompt unchanged.
        /// </summary>
        public static void UpdateModelMetadataAsync(ProjectFile fileMeta, string authToken, Action<string> onFinish = null) {
            try {
                Action<string> printToRhinoCommandLine = (msg) => {
                    RhinoApp.WriteLine(msg);
                };
                Action<string> printToRhinoCmdPrompt = (msg) => {
                    RhinoApp.SetCommandPrompt(msg ?? "");
                };
                Action<string> doOnFinish = msg => {
                    RhinoApp.WriteLine(msg ?? "");

                    if (onFinish != null)
                        onFinish(msg);
                };

                Action<string> showErrorToRhinoCommandLine = (error) => {
                    RhinoApp.WriteLine(error);
                };

                Action<string>[] actions = new Action<string>[] { printToRhinoCommandLine, printToRhinoCmdPrompt, doOnFinish, showErrorToRhinoCommandLine };

                Task.Run(() => {
                    // fileMeta.modelId must already be set, since the endpoint is built from it.
                    string putResponseJSON = updateModelMetadataHelper(fileMeta, authToken);

                    // On failure slot 3 prints an empty line and onFinish is not called; on
                    // success slot 2 prints the response and passes it to onFinish.
                    if (String.IsNullOrEmpty(putResponseJSON)) {
                        if (actions != null && actions.Length > 3)
                            actions[3](String.Empty);

                        RhinoApp.WriteLine("Failed to Update model metadata thru Northwind API");
                        RhinoApp.SetCommandPrompt("Failed to Update model metadata thru Northwind API");
                    }
                    else {
                        if (actions != null && actions.Length > 2)
                            actions[2](putResponseJSON);
                    }
                });
            }
            catch (Exception ex) {
                RhinoApp.WriteLine(ex.Message);
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Serializes the whole ProjectFile without its null and default-valued members and PUTs it
        /// to the model endpoint for fileMeta.modelId; returns the response text, or an empty
        /// string on failure.
        /// </summary>
        public static string updateModelMetadataHelper(ProjectFile fileMeta, string authToken) {
            string uri = Environment_Portal.Model_Endpoint(fileMeta.modelId);
            return PutRequest(uri, authToken, MetaData.Credentials.P2PApiToken, JsonConvert.SerializeObject(fileMeta,
                    new JsonSerializerSettings {
                        NullValueHandling = NullValueHandling.Ignore,
                        DefaultValueHandling = DefaultValueHandling.Ignore
                    }));
        }

        /// <summary>
        /// Syncs local saved views with the portal model's notes. It matches by text, then updates
        /// the matched portal notes or adds new ones.
        /// </summary>
        public static void UpdateModelSavedViewsAsync(int projectId, int modelId, NoteData[] views, string authToken, Action<string> onFinish = null) {
            try {
                Action<string> printToRhinoCommandLine = (msg) => {
                    RhinoApp.WriteLine(msg);
                };
                Action<string> printToRhinoCmdPrompt = (msg) => {
                    RhinoApp.SetCommandPrompt(msg ?? "");
                };
                Action<string> doOnFinish = msg => {
                    RhinoApp.WriteLine(msg ?? "");

                    if (onFinish != null)
                        onFinish(msg);
                };

                Action<string> showErrorToRhinoCommandLine = (error) => {
                    RhinoApp.WriteLine(error);
                };

                Action<string>[] actions = new Action<string>[] { printToRhinoCommandLine, printToRhinoCmdPrompt, doOnFinish, showErrorToRhinoCommandLine };

                // The returned notes go to onFinish as one JSON array only when every request
                // succeeded; otherwise slot 3 prints an empty line and onFinish is not called.
                Task.Run(() => {
                    //Get Existing Views for this Project Model
                    NoteData[] existingNotes = getModelSavedViewsHelper(projectId, modelId, authToken);
                    if (existingNotes == null) {
                        RhinoApp.WriteLine("Error occurred while updating saved views");
                        return;
                    }

                    //Categorize the Views List
                    List<NoteData> viewsToUpdate = new List<NoteData>();
                    List<NoteData> viewsToAdd = new List<NoteData>();
                    List<NoteData> viewsToDelete = new List<NoteData>();

                    // Two local views whose trimmed text matches the same portal note both take
                    // its noteId, so both PUTs target that one note.
                    foreach (NoteData viewData in views) {
                        NoteData matchingViewDataOnPortal = doesViewExist(existingNotes, viewData);
                        if (matchingViewDataOnPortal != null) {
                            viewsToUpdate.Add(viewData);
                            // The local copy takes the matched portal view's noteId, so the PUT
                            // updates that note in place; it is not deleted afterwards.
                            viewData.noteId = matchingViewDataOnPortal.noteId;
                        }
                        else {
                            viewsToAdd.Add(viewData);
                        }
                    }

                    //Update the Model Saved Views thru the Documents API
                    List<NoteData> updateAndAddJSON = updateModelSavedViewsHelper(projectId, modelId, authToken, viewsToUpdate, viewsToAdd);
                    List<string> deleteJSON = deleteModelSavedViewsHelper(projectId, modelId, authToken, viewsToDelete);

                    // Each request adds one entry, null on failure, so success needs no nulls and
                    // exactly one entry per view. Example: two updates and one add expect three
                    // notes; one failed PUT leaves a null and marks the whole sync as failed.
                    bool encounteredErrorWhileUpdatingOrAdding = updateAndAddJSON.Any(item => item == null) || updateAndAddJSON.Count != (viewsToUpdate.Count + viewsToAdd.Count);
                    bool encounteredErrorWhileDeleting = deleteJSON.Any(item => item == null) || deleteJSON.Count != viewsToDelete.Count;

                    if (encounteredErrorWhileUpdatingOrAdding || encounteredErrorWhileDeleting) {
                        if (actions != null && actions.Length > 3)
                            actions[3](String.Empty);

                        RhinoApp.WriteLine("Error occurred while updating saved views");
                        RhinoApp.SetCommandPrompt("Error occurred while updating saved views");
                    }
                    else {
                        // The array follows request order: updated views first, then added ones.
                        if (actions != null && actions.Length > 2)
                            actions[2](JsonConvert.SerializeObject(updateAndAddJSON.ToArray(),
                                    new JsonSerializerSettings {
                                        NullValueHandling = NullValueHandling.Ignore,
                                        DefaultValueHandling = DefaultValueHandling.Ignore
                                    }));
                    }
                });
            }
            catch (Exception ex) {
                RhinoApp.WriteLine(ex.Message);
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Returns the first portal view whose note equals the local note after trimming, compared
        /// ordinally without regard to case, or null if none does. Example: " Lobby View" matches
        /// "lobby view".
        /// </summary>
        static NoteData doesViewExist(NoteData[] existingViews, NoteData viewToCheck) {
            // The caller stops before this when the portal returned no views. Both notes must be
            // non-null.
            foreach (NoteData existingView in existingViews) {
                if (String.Compare(existingView.note.Trim(), viewToCheck.note.Trim(), StringComparison.OrdinalIgnoreCase) == 0) {
                    return existingView;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the portal's saved views for this project model, parsed from the text
        /// Notes.GetViews returns.
        /// </summary>
        public static NoteData[] getModelSavedViewsHelper(int projectId, int modelId, string authToken) {
            string getJSON = Notes.GetViews(projectId, modelId, authToken, MetaData.Credentials.P2PApiToken);
            // An empty or failed GET response deserializes to null here, which the caller reports
            // as an error.
            return JsonConvert.DeserializeObject<NoteData[]>(getJSON);
        }

        /// <summary>
        /// Sends one DELETE per view to the note URL plus its noteId and returns one entry per view
        /// in the same order: the response text, or null when it is empty or whitespace. A
        /// successful delete with an empty body therefore also records null. Null or empty input
        /// gives an empty list.
        /// </summary>
        public static List<string> deleteModelSavedViewsHelper(int projectId, int modelId, string authToken, List<NoteData> viewsToDelete) {
            List<string> deleteJSON = new List<string>();
            if (viewsToDelete != null && viewsToDelete.Count > 0) {
                foreach (NoteData viewData in viewsToDelete) {
                    string uri = NotesAPIInfo.NoteUpdateURL + viewData.noteId.ToString();
                    string deleteResponse = DeleteRequest(uri, authToken, MetaData.Credentials.P2PApiToken);
                    if (String.IsNullOrWhiteSpace(deleteResponse))
                        deleteJSON.Add(null);
                    else
                        deleteJSON.Add(deleteResponse);
                }
            }
            return deleteJSON;
        }


        /// <summary>
        /// PUTs each view and returns the parsed replies, updates first and then adds, with null
        /// for any empty reply. Updates go to the note URL plus the view's noteId; new views go to
        /// the base note URL with no id. A reply that is not valid JSON makes DeserializeObject
        /// throw out of this method.
        /// </summary>
        public static List<NoteData> updateModelSavedViewsHelper(int projectId, int modelId, string authToken, List<NoteData> viewsToUpdate, List<NoteData> viewsToAdd) {
            string uri = NotesAPIInfo.NoteUpdateURL;
            List<NoteData> response = new List<NoteData>();
            if (viewsToUpdate != null && viewsToUpdate.Count > 0) {
                foreach (NoteData viewData in viewsToUpdate) {
                    string updateUri = NotesAPIInfo.NoteUpdateURL + viewData.noteId.ToString();
                    string putJSON = PutRequest(updateUri, authToken, MetaData.Credentials.P2PApiToken, JsonConvert.SerializeObject(viewData,
                                new JsonSerializerSettings {
                                    NullValueHandling = NullValueHandling.Ignore,
                                    DefaultValueHandling = DefaultValueHandling.Ignore
                                }));

                    if (String.IsNullOrWhiteSpace(putJSON))
                        response.Add(null);
                    else
                        response.Add(JsonConvert.DeserializeObject<NoteData>(putJSON));
                }
            }

            if (viewsToAdd != null && viewsToAdd.Count > 0) {
                foreach (NoteData viewData in viewsToAdd) {
                    string putJSON = PutRequest(uri, authToken, MetaData.Credentials.P2PApiToken, JsonConvert.SerializeObject(viewData,
                                new JsonSerializerSettings {
                                    NullValueHandling = NullValueHandling.Ignore,
                                    DefaultValueHandling = DefaultValueHandling.Ignore
                                }));

                    if (String.IsNullOrWhiteSpace(putJSON))
                        response.Add(null);
                    else
                        response.Add(JsonConvert.DeserializeObject<NoteData>(putJSON));
                }
            }

            return response;
        }


    }

    /// <summary>
    /// Helpers that wait on a task from inside a second task started with Task.Factory.StartNew, so
    /// the caller gets a task back instead of blocking.
    /// </summary>
    public static class AsyncExtensions {
        /// <summary>
        /// Returns a task that yields the original result if it finishes within timeout, or fails
        /// with a timeout WebException; the original task keeps running either way. The timeout
        /// becomes int milliseconds, so 10 seconds waits 10000 ms per Wait call.
        /// </summary>
        public static Task<T> WithTimeout<T>(this Task<T> task, TimeSpan timeout) {
            return Task.Factory.StartNew(() => {
                var completedTask = task.Wait((int)timeout.TotalMilliseconds);
                if (!completedTask) {
                    throw new WebException("The operation has timed out", WebExceptionStatus.Timeout);
                }

                return task.Result;
            });
        }

        /// <summary>
        /// Waits on task in rounds of timeout, calls onProgress after each round that ends
        /// unfinished, and returns the result once it completes. Example: 10-second rounds and a
        /// 25-second task give two progress calls.
        /// </summary>
        public static Task<T> ShowProgress<T>(this Task<T> task, TimeSpan timeout, Action<string> onProgress) {
            return Task.Factory.StartNew(() => {
                while (true) {
                    // Wait returns false after a full round without completion; for a faulted or
                    // cancelled task it throws an AggregateException instead, which fails the
                    // returned task.
                    var completedTask = task.Wait((int)timeout.TotalMilliseconds);
                    if (task.IsCompleted) {
                        return task.Result;
                    }

                    if (task.IsFaulted || task.IsCanceled) {
                        break;
                    }

                    if (onProgress != null) {
                        onProgress("P2P - Still Processing... Please Hold...");
                    }
                }

                return task.Result;
            });
        }
    }
}
