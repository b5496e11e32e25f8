/*
 * Sends an HTTP GET to one fixed address on a background task, once right after Start and then
 * once per interval, until Stop or Dispose cancels it. Start and Stop share the cancellation
 * source and loop task fields, so calling Start after Stop begins a fresh loop. Failed status
 * codes and exceptions are only written to the Rhino command line, and nothing is reported back to
 * the caller.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Rhino;

namespace Push2Portal.Communication
{
    public sealed class EndpointPinger : IDisposable
    {
        /// <summary>
        /// One client is shared by every instance. A timeout shows up as a cancellation that is not
        /// tied to the loop token, so it is logged as an error rather than ignored.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(30)
        };

        private readonly Uri _endpoint;
        private readonly TimeSpan _interval;
        private readonly Dictionary<string, string> _headers;
        private CancellationTokenSource? _cts;
        private Task? _loop;

        public EndpointPinger(
            string endpoint,
            IDictionary<string, string>? headers = null,
            TimeSpan? interval = null)
        {
            // Throws during construction if the string is not a valid absolute URI, so a bad
            // address never reaches the loop.
            _endpoint = new Uri(endpoint);
            _interval = interval ?? TimeSpan.FromMinutes(5);
            // Copies the headers into a case-insensitive dictionary, so later changes to the
            // caller's dictionary have no effect. Two keys that differ only by case make this copy
            // throw.
            _headers = headers != null
                ? new Dictionary<string, string>(headers, StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        public bool IsRunning => _loop != null;

        public void Start()
        {
            // A second Start while the loop is running is ignored, so each instance runs at most
            // one loop.
            if (_loop != null) return;
            _cts = new CancellationTokenSource();
            var token = _cts.Token;
            _loop = Task.Run(() => RunAsync(token));
        }

        public void Stop()
        {
            if (_cts == null) return;
            _cts.Cancel();

            try
            {
                // Waits at most five seconds, then clears the fields whether or not the loop has
                // ended.
                _loop?.Wait(TimeSpan.FromSeconds(5));
            }
            catch (AggregateException)
            {
                // swallow - we're shutting down
            }

            _cts.Dispose();
            _cts = null;
            _loop = null;
        }

        private async Task RunAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                // The ping comes before the delay, so the first request goes out at once. With the
                // default interval, pings start at about 0, 5 and 10 minutes, plus the time each
                // request takes.
                await PingAsync(token).ConfigureAwait(false);

                try
                {
                    // Cancelling during the delay ends the loop at once instead of waiting out the
                    // interval.
                    await Task.Delay(_interval, token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }

        private async Task PingAsync(CancellationToken token)
        {
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, _endpoint);

                foreach (var header in _headers)
                {
                    // Headers that the request's header collection rejects are skipped, and the
                    // others are still sent.
                    if (!request.Headers.TryAddWithoutValidation(header.Key, header.Value))
                    {
                        // Ignore malformed headers silently.
                    }
                }

                using var response = await Http.SendAsync(request, token).ConfigureAwait(false);

                if (!response.IsSuccessStatusCode)
                {
                    Log($"Ping to {_endpoint} failed: {(int)response.StatusCode} {response.ReasonPhrase}");
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                // Expected during shutdown - stay silent.
            }
            catch (Exception ex)
            {
                Log($"Ping to {_endpoint} error: {ex.Message}");
            }
        }

        private static void Log(string message)
        {
            // The loop runs on a thread-pool thread, so the write is passed to Rhino's UI thread.
            RhinoApp.InvokeOnUiThread(() => RhinoApp.WriteLine(message));
        }

        /// <summary>
        /// Only stops the loop. The shared static client stays open.
        /// </summary>
        public void Dispose() => Stop();
    }
}
