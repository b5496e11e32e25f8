/*
 * Wraps HttpWebRequest for the portal calls. InvokeHttpRequest builds the request through
 * ConstructWebRequest, writes an optional UTF-8 body, and reads the reply with ReadResponseBody.
 * Failures do not throw out of it: each one prints the method, the address and the reason to
 * standard error and returns false, so callers must check the result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace shop.utils {
  /// <summary>Plain HttpWebRequest calls used by the portal communication.</summary>
  public static class HttpHelpers {
    /// <summary>
    /// Sends the request and writes the response body into response. Returns false, with the
    /// reason written out, on any failure or non-success status.
    /// </summary>
    public static bool InvokeHttpRequest(Uri uri, string method, Dictionary<string, string> headers, string body, ref string response) {
      try {
        var request = ConstructWebRequest(uri, method, headers);
        // A null body sends no content and sets no ContentLength; an empty string sets
        // ContentLength to 0. ContentLength has to be set before GetRequestStream is opened.
        if (body != null) {
          var bytes = Encoding.UTF8.GetBytes(body);
          request.ContentLength = bytes.Length;
          using (var stream = request.GetRequestStream())
            stream.Write(bytes, 0, bytes.Length);
        }

        // HttpWebRequest throws a WebException for most error statuses, so those replies end up in
        // the catch below. This range check covers any non-2xx reply that comes back without
        // throwing, and in that case response still holds the reply's body.
        using (var webResponse = (HttpWebResponse)request.GetResponse()) {
          response = ReadResponseBody(webResponse);
          var code = (int)webResponse.StatusCode;
          if (code < 200 || code > 299) {
            Console.Error.WriteLine($"{method} {uri} failed: {code} {webResponse.StatusDescription}");
            return false;
          }
        }
        return true;
      }
      catch (WebException ex) {
        // The error body is read only for the message; response keeps whatever value the caller
        // passed in.
        using (var errorResponse = ex.Response as HttpWebResponse) {
          if (errorResponse != null)
            Console.Error.WriteLine($"{method} {uri} failed: {(int)errorResponse.StatusCode} {ReadResponseBody(errorResponse)}");
          else
            Console.Error.WriteLine($"{method} {uri} failed: {ex.Message}");
        }
      }
      catch (Exception ex) {
        Console.Error.WriteLine($"{method} {uri} failed: {ex.Message}");
      }
      return false;
    }

    public static HttpWebRequest ConstructWebRequest(Uri uri, string method, Dictionary<string, string> headers) {
      var request = (HttpWebRequest)WebRequest.Create(uri);
      request.Method = method;
      if (headers != null) {
        foreach (var header in headers) {
          // Content-Type is a restricted header and has to be set through its property.
          if (string.Equals(header.Key, "content-type", StringComparison.OrdinalIgnoreCase))
            request.ContentType = header.Value;
          else
            request.Headers[header.Key] = header.Value;
        }
      }
      return request;
    }

    /// <summary>
    /// Reads the whole body as text; a response without a stream gives an empty string instead of
    /// failing.
    /// </summary>
    public static string ReadResponseBody(HttpWebResponse response) {
      using (var stream = response.GetResponseStream()) {
        if (stream == null)
          return string.Empty;
        using (var reader = new StreamReader(stream))
          return reader.ReadToEnd();
      }
    }
  }
}
