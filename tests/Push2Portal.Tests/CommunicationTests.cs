/*
 * Exercises the portal communication layer against local HTTP listeners and a port with nothing
 * behind it. It covers the endpoint pinger's schedule and logging, the request helpers' headers
 * and their empty-string failures, the chain from sign-in to environments to project list, the
 * task timeout and progress wrappers, and the manifest credential cache. Start, ClearOutput,
 * Output, WaitFor and Portal come from TestHost. Output is the captured command-line text that
 * failures are checked against. Loopback records every request with its arrival time, so methods,
 * bodies, headers and spacing can be checked afterwards.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Push2Portal.Communication;
using Push2Portal.MetaData;
using shop.data;
using Xunit;
using static Push2Portal.Tests.TestHost;

namespace Push2Portal.Tests
{
    public class CommunicationTests
    {
        [Fact]
        public void PingerPingsAtOnceThenEveryIntervalAndLogsFailures()
        {
            Start();
            ClearOutput();
            var headers = new Dictionary<string, string> { { "apiKey", "k" }, { "Authorization", "Bearer t" } };
            using (var server = new Loopback())
            {
                using (var slow = new EndpointPinger(server.Url, headers, TimeSpan.FromHours(1)))
                {
                    // With a one-hour interval only the immediate ping on Start can arrive during
                    // the test, so any extra request would come from the second Start.
                    slow.Start();
                    slow.Start();
                    WaitFor(() => server.Count == 1, "the first ping");
                    // This 300 ms pause would show a second ping if the repeated Start had
                    // launched another ping loop.
                    Thread.Sleep(300);
                    Assert.Equal(1, server.Count);
                    slow.Stop();
                    // Restarting after Stop must ping at once again, which brings the count to 2.
                    slow.Start();
                    WaitFor(() => server.Count == 2, "the ping after a restart");
                }
                // From here every answer is 500, and the 100 ms pinger must log the failure and
                // keep to its schedule.
                server.Status = 500;
                using (var fast = new EndpointPinger(server.Url, headers, TimeSpan.FromMilliseconds(100)))
                {
                    fast.Start();
                    WaitFor(() => Output.Contains($"Ping to {server.Url} failed: 500"), "the failed ping on the command line");
                    WaitFor(() => server.Count >= 6, "pings after a failure");
                    fast.Stop();
                    var count = server.Count;
                    // No request may arrive in the 300 ms after Stop.
                    Thread.Sleep(300);
                    Assert.Equal(count, server.Count);
                }
                var seen = server.Seen.ToArray();
                Assert.All(seen, r => Assert.Equal(("k", "Bearer t"), (r.Headers["apiKey"], r.Headers["Authorization"])));
                // seen[0] and seen[1] come from the slow pinger, and the gap to seen[2] spans both
                // pingers, so spacing is checked from seen[3] minus seen[2] onward, between fast
                // pings only. Each gap must be at least 90 ms for the 100 ms interval.
                for (var i = 3; i < seen.Length; i++)
                    Assert.InRange(seen[i].Ms - seen[i - 1].Ms, 90, 5000);
            }
            // Nothing listens on this port, so the ping fails to connect and is logged with
            // "error:" rather than with a status code.
            var dead = FreeUrl();
            using (var pinger = new EndpointPinger(dead, null, TimeSpan.FromHours(1)))
            {
                pinger.Start();
                WaitFor(() => Output.Contains($"Ping to {dead} error:"), "the unreachable ping on the command line");
            }
        }

        [Fact]
        public void RequestHelpersSendTheTokenHeadersAndGiveEmptyOnFailure()
        {
            Start();
            using (var server = new Loopback())
            {
                var url = server.Url;
                Func<string>[] calls =
                {
                    () => Push2PortalCommunication.GetRequest(url, "tok"),
                    () => Push2PortalCommunication.GetRequest(url, "tok", "key"),
                    () => Push2PortalCommunication.PostRequest(url, "tok", "key", "{\"a\":1}"),
                    () => Push2PortalCommunication.PutRequest(url, "tok", "key", "{\"b\":2}"),
                    () => Push2PortalCommunication.DeleteRequest(url, "tok", "key"),
                };
                Assert.All(calls, call => Assert.Equal("answer", call()));
                var seen = server.Seen.ToArray();
                Assert.Equal(new[] { "GET", "GET", "POST", "PUT", "DELETE" }, seen.Select(r => r.Method));
                Assert.Equal(new[] { "", "", "{\"a\":1}", "{\"b\":2}", "" }, seen.Select(r => r.Body));
                Assert.All(seen, r => Assert.Equal(("application/json", "Bearer tok"), (r.Headers["Content-Type"], r.Headers["Authorization"])));
                // The two-argument GetRequest sends neither authToken nor apiKey. The other four
                // send the token as authToken and the key as apiKey.
                Assert.Equal(new[] { null, "tok", "tok", "tok", "tok" }, seen.Select(r => r.Headers["authToken"]));
                Assert.Equal(new[] { null, "key", "key", "key", "key" }, seen.Select(r => r.Headers["apiKey"]));

                server.Status = 404;
                // A 404 answer still carries the body "answer", but every helper must discard it
                // and return an empty string.
                Assert.All(calls, call => Assert.Equal("", call()));
                // The lambdas captured the variable url, not its value, so the same five calls now
                // go to a dead port.
                url = FreeUrl();
                Assert.All(calls, call => Assert.Equal("", call()));
            }

            // The reason from TrySignIn becomes the assertion message if sign-in fails.
            Assert.True(Portal.TrySignIn("ada@example.com", "lovelace1", out var token, out var reason), reason);
            // With the API address cleared, the project list request is expected to log an error
            // instead of calling back.
            Environment_Portal.ApiEndpoint = null;
            ClearOutput();
            var projects = new ConcurrentQueue<string>();
            Push2PortalCommunication.GetAllProjects(token, Portal.Data.ApiKey, projects.Enqueue);
            WaitFor(() => Output.Contains("Error when getting project list"), "the project list asked for before the API address is known to fail");
            var answers = new ConcurrentQueue<string>();
            Push2PortalCommunication.GetAPIEndpoints(token, "wrong key", answers.Enqueue);
            // The refused fetch ends without its callback; a later one must still be made.
            WaitFor(() =>
            {
                // Each poll sends a new fetch, so several answers may queue up, and all of them
                // are checked below.
                Push2PortalCommunication.GetAPIEndpoints(token, Portal.Data.ApiKey, answers.Enqueue);
                return answers.Count > 0;
            }, "the environments answer after a refused fetch");
            Assert.All(answers, content => Assert.Contains("staging", content));
            // A successful environments fetch stores the API address as the portal base URL plus
            // "api/".
            Assert.Equal(Portal.BaseUrl + "api/", Environment_Portal.ApiEndpoint);
            WaitFor(() =>
            {
                // This is retried on each poll because the earlier failed fetch must not stop
                // later ones from succeeding.
                Push2PortalCommunication.GetAllProjects(token, Portal.Data.ApiKey, projects.Enqueue);
                return projects.Count > 0;
            }, "the project list after a failed fetch");
            Assert.All(projects, content => Assert.Contains("Harbor Tower", content));
        }

        [Fact]
        public void WithTimeoutThrowsPastItsTimeAndShowProgressReportsWhileWaiting()
        {
            var pending = new TaskCompletionSource<int>();
            // The task never completes, so it is cut off after 100 ms. Wait wraps the resulting
            // WebException, with Timeout status, in an AggregateException.
            var late = Assert.Throws<AggregateException>(() => pending.Task.WithTimeout(TimeSpan.FromMilliseconds(100)).Wait(5000));
            Assert.Equal(WebExceptionStatus.Timeout, Assert.IsType<WebException>(late.InnerException).Status);
            // A task that has already finished passes its result through unchanged.
            Assert.Equal(7, Task.FromResult(7).WithTimeout(TimeSpan.FromSeconds(5)).Result);

            var reports = new ConcurrentQueue<string>();
            // ShowProgress reports every 50 ms while the task is pending and then passes on the
            // task's result, 5 here.
            var shown = pending.Task.ShowProgress(TimeSpan.FromMilliseconds(50), reports.Enqueue);
            Assert.True(SpinWait.SpinUntil(() => reports.Count >= 2, 10000), "two progress reports");
            pending.SetResult(5);
            Assert.True(shown.Wait(5000));
            Assert.Equal(5, shown.Result);
            Assert.All(reports, m => Assert.Equal("P2P - Still Processing... Please Hold...", m));
        }

        [Fact]
        public void CredentialsAreReadBesideThePlugInAndABadManifestIsReadAgain()
        {
            Start();
            var path = Credentials.ManifestFilePath;
            // The manifest must sit in the directory of the assembly that holds Credentials.
            Assert.Equal(Path.Combine(Path.GetDirectoryName(typeof(Credentials).Assembly.Location), "manifest.json"), path);
            var saved = File.ReadAllText(path);
            // _Manifest caches the parsed manifest. Clearing it by reflection makes the next
            // property read load the file again.
            var cache = typeof(Credentials).GetField("_Manifest", BindingFlags.NonPublic | BindingFlags.Static);
            var good = "{\"P2pApiToken\":\"t\",\"LoginURL\":\"l\",\"SHoPapiUrl\":\"s\",\"SHoPapiUploadUrl\":\"u\"}";
            var reads = new (Func<string> Read, string Value)[]
            {
                (() => Credentials.P2PApiToken, "t"), (() => Credentials.LoginURL, "l"),
                (() => Credentials.SHoPapiUrl, "s"), (() => Credentials.UploadUrl, "u"),
            };
            try
            {
                foreach (var (read, value) in reads)
                {
                    // null deletes the file, "{broken" is invalid JSON and "null" parses to no
                    // object. Each must make the property null, and the good manifest written next
                    // must then be read, which shows a failed read is not cached.
                    foreach (var bad in new[] { null, "{broken", "null" })
                    {
                        cache.SetValue(null, null);
                        if (bad == null)
                            File.Delete(path);
                        else
                            File.WriteAllText(path, bad);
                        Assert.Null(read());
                        File.WriteAllText(path, good);
                        Assert.Equal(value, read());
                    }
                }
            }
            finally
            {
                // Restores the real manifest and clears the cache so later reads load it afresh.
                File.WriteAllText(path, saved);
                cache.SetValue(null, null);
            }
        }

        static string FreeUrl()
        {
            // Binding port 0 lets the OS pick a free port. The probe is stopped at once, so the
            // URL has nothing behind it unless a Loopback then claims it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return $"http://127.0.0.1:{port}/";
        }

        /// <summary>A loopback server of the test's own: records each request and answers "answer" with Status.</summary>
        sealed class Loopback : IDisposable
        {
            readonly HttpListener _listener = new HttpListener();
            readonly Stopwatch _clock = Stopwatch.StartNew();
            /// <summary>
            /// Ms is the arrival time in milliseconds since the server was created, used for
            /// spacing checks.
            /// </summary>
            public readonly ConcurrentQueue<(string Method, NameValueCollection Headers, string Body, long Ms)> Seen =
                new ConcurrentQueue<(string, NameValueCollection, string, long)>();
            /// <summary>
            /// volatile because the test thread changes it while the listener task reads it for
            /// each request.
            /// </summary>
            public volatile int Status = 200;
            public string Url { get; } = FreeUrl();
            public int Count => Seen.Count;

            public Loopback()
            {
                _listener.Prefixes.Add(Url);
                _listener.Start();
                // Serves requests one at a time on a pool thread until Dispose closes the
                // listener. Closing makes GetContext throw, which ends the loop.
                Task.Run(() =>
                {
                    while (true)
                    {
                        HttpListenerContext context;
                        try
                        {
                            context = _listener.GetContext();
                        }
                        catch (Exception)
                        {
                            return;
                        }
                        var request = context.Request;
                        // The body is read fully before answering, and GET and DELETE give an
                        // empty string.
                        using (var reader = new StreamReader(request.InputStream))
                            Seen.Enqueue((request.HttpMethod, request.Headers, reader.ReadToEnd(), _clock.ElapsedMilliseconds));
                        var bytes = Encoding.UTF8.GetBytes("answer");
                        // StatusCode has to be set before any body bytes are written, since the
                        // first write sends the headers.
                        context.Response.StatusCode = Status;
                        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                        context.Response.Close();
                    }
                });
            }

            public void Dispose() => _listener.Close();
        }
    }
}
