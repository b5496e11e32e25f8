// Replacement for the portal's web login page and its signed-in landing page (the real portal is not
// available here). The form's script posts email and password to /login and either follows the
// redirect the server answers or shows the server's reason in #reason without leaving the page.
using System.Net;

namespace PortalServer
{
    static class LoginPages
    {
        public const string Form = """
            <!DOCTYPE html>
            <html>
            <head>
              <meta charset="utf-8">
              <title>Portal sign-in</title>
              <style>
                body { font-family: sans-serif; margin: 2em; }
                label, input, button { display: block; margin: 0.3em 0; }
                #reason { color: #b00020; min-height: 1.2em; }
              </style>
            </head>
            <body>
              <h1>Sign in to the portal</h1>
              <form id="login" method="post" action="/login" onsubmit="return handleLogin();">
                <label for="email">Email</label>
                <input id="email" name="email" type="email" autocomplete="username">
                <label for="password">Password</label>
                <input id="password" name="password" type="password" autocomplete="current-password">
                <button id="submit" type="submit" onclick="return handleLogin();">Sign in</button>
                <div id="reason"></div>
              </form>
              <script>
                function handleLogin() {
                  var reason = document.getElementById('reason');
                  var body = 'email=' + encodeURIComponent(document.getElementById('email').value) +
                    '&password=' + encodeURIComponent(document.getElementById('password').value);
                  var xhr = new XMLHttpRequest();
                  xhr.open('POST', '/login', true);
                  xhr.setRequestHeader('Content-Type', 'application/x-www-form-urlencoded');
                  xhr.setRequestHeader('Accept', 'application/json');
                  xhr.onload = function () {
                    var answer = {};
                    try { answer = JSON.parse(xhr.responseText); } catch (e) { }
                    if (xhr.status === 200 && answer.redirect) {
                      window.location.href = answer.redirect;
                    } else {
                      reason.textContent = answer.error || ('Sign-in failed (' + xhr.status + ')');
                    }
                  };
                  xhr.onerror = function () { reason.textContent = 'The portal could not be reached'; };
                  reason.textContent = '';
                  xhr.send(body);
                  return false;
                }
              </script>
            </body>
            </html>
            """;

        public static string SignedIn(User user)
        {
            var text = user == null
                ? "Not signed in. <a href=\"/login\">Sign in</a>"
                : $"Signed in as {WebUtility.HtmlEncode(user.Email)} ({WebUtility.HtmlEncode(user.Name)})";
            return $"<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"><title>Portal</title></head><body><p id=\"status\">{text}</p></body></html>\n";
        }
    }
}
