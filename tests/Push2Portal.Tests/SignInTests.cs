/*
 * Checks sign-in, project and model selection, and refresh against the local portal server.
 * SubmitLogin fills the panel's login web page through script and submits it. The other tests open
 * an already signed-in panel and read its private controls. The server data is shared by all
 * tests, so a project added for a test is removed in a finally block. AllProjects calls the
 * project request directly, but only after the panel's own fetch has finished.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Eto.Forms;
using PortalServer;
using Push2Portal.Communication;
using Push2Portal.UI;
using Xunit;
using static Push2Portal.Tests.TestHost;

namespace Push2Portal.Tests
{
    public class SignInTests
    {
        /// <summary>
        /// No email is passed to OpenPanel, so the panel stays on the login page.
        /// </summary>
        static (Push2PortalPanel, WebView) SubmitLogin(string email, string password)
        {
            NewDoc();
            var panel = OpenPanel();
            var web = Field<WebView>(panel, "_LoginWebPage");
            // Both the path and a defined handleLogin function must be present before script can
            // submit the form.
            WaitFor(() => web.Url != null && web.Url.AbsolutePath == "/login" && web.ExecuteScript("return typeof handleLogin;") == "function", "the login page");
            // The values are pasted into the script unescaped, so test inputs must not contain
            // quotes.
            OnUi(() => web.ExecuteScript($"document.getElementById('email').value='{email}';" +
                $"document.getElementById('password').value='{password}'; return handleLogin();"));
            return (panel, web);
        }

        [Fact]
        public void SigningInOnTheLoginPageShowsTheUsersProjects()
        {
            var (panel, _) = SubmitLogin("bob@example.com", "builder2");
            var projects = Field<ComboBox>(panel, "_ProjectDropdown");
            WaitFor(() => Items(projects).Length > 0, "the project list");
            Assert.Equal("bob@example.com", OnUi(() => Field<Label>(panel, "_UserNameLabel").Text));
            Assert.Equal(new[] { "Harbor Tower", "Mill Street Lofts" }, Items(projects));
        }

        [Fact]
        public void AWrongPasswordStaysOnTheLoginPageWithTheServersReason()
        {
            var (panel, web) = SubmitLogin("bob@example.com", "builder3");
            // The reason text comes from the server's answer and is shown on the page.
            WaitFor(() => web.ExecuteScript("return document.getElementById('reason').textContent;") == "Wrong password", "the server's reason");
            // The panel's content stays the login layout, and the page does not navigate away.
            Assert.IsType<DynamicLayout>(OnUi(() => panel.Content));
            Assert.Equal("/login", OnUi(() => web.Url.AbsolutePath));
        }

        [Fact]
        public void ChoosingAProjectAndAModelShowsTheServersGeoInformation()
        {
            NewDoc();
            var panel = OpenPanel("ada@example.com", "lovelace1");
            Choose(panel, "Harbor Tower", "HarborTower_Massing");
            var files = Field<ComboBox>(panel, "_FileDropdown");
            var latLong = Field<TextBox>(panel, "_CoordinatesOnServer");

            Assert.Equal(new[] { "HarborTower_Massing", "HarborTower_Podium" }, Items(files));
            // The coordinates show latitude first, followed by longitude.
            Assert.Equal("40.7003, -74.0124", OnUi(() => latLong.Text));
            Assert.Equal("2, 3, 0", OnUi(() => Field<TextBox>(panel, "_ModelBasePointOnServer").Text));
            Assert.Equal("0.6, 0.8, 0", OnUi(() => Field<TextBox>(panel, "_ModelNorthOnServer").Text));
            Assert.Equal("1, 0, 0", OnUi(() => Field<TextBox>(panel, "_ModelForwardOnServer").Text));

            // A project with no model files clears the file list and the coordinates.
            OnUi(() => Field<ComboBox>(panel, "_ProjectDropdown").SelectedKey = "River Park");
            WaitFor(() => Items(files).Length == 0, "the empty file list of River Park");
            Assert.Equal("", OnUi(() => latLong.Text));
        }

        [Fact]
        public void RefreshReloadsTheProjectListAndKeepsTheChosenProject()
        {
            NewDoc();
            var panel = OpenPanel("ada@example.com", "lovelace1");
            Choose(panel, "Mill Street Lofts");
            // A random id and a unique name keep this project clear of the fixture data.
            var added = new Project { ProjectId = 9000 + new Random().Next(999), Name = "Refresh " + Guid.NewGuid() };
            added.Members.Add("ada@example.com");
            // Other code reads the portal data concurrently, so changes are made under its lock.
            lock (Portal.Data)
                Portal.Data.Projects.Add(added);
            // The finally block removes the project even if an assert fails, so later tests see
            // the original list.
            try
            {
                var projects = Field<ComboBox>(panel, "_ProjectDropdown");
                Click(Field<Button>(panel, "_FileRefreshButton"));
                WaitFor(() => Items(projects).Contains(added.Name), "the reloaded project list");
                Assert.Equal("Mill Street Lofts", OnUi(() => projects.SelectedKey));
                Assert.Equal("40.7412, -73.9897", OnUi(() => Field<TextBox>(panel, "_CoordinatesOnServer").Text));
            }
            finally
            {
                lock (Portal.Data)
                    Portal.Data.Projects.Remove(added);
            }
        }

        [Fact]
        public void AWrongApiKeyOrTokenGivesAnEmptyAnswerThatRefreshSurvives()
        {
            NewDoc();
            var panel = OpenPanel("ada@example.com", "lovelace1");
            var token = Push2PortalPlugin.AuthToken;
            // A valid key and token give a JSON array; either one wrong gives an empty answer.
            Assert.StartsWith("[", AllProjects(token, Portal.Data.ApiKey));
            Assert.Equal("", AllProjects(token, "wrong-key"));
            Assert.Equal("", AllProjects("bad-token", Portal.Data.ApiKey));

            var projects = Field<ComboBox>(panel, "_ProjectDropdown");
            var before = Items(projects);
            ClearOutput();
            // With a bad token, refresh reports a sign-in error and the dropdown keeps its earlier
            // items.
            Push2PortalPlugin.AuthToken = "bad-token";
            Click(Field<Button>(panel, "_FileRefreshButton"));
            WaitFor(() => Output.Contains("Error at sign-in!"), "the refused refresh");
            Assert.Equal(before, Items(projects));
        }

        static string AllProjects(string token, string apiKey)
        {
            // Reads the communication class's private static fetch marker; null means no project
            // fetch is running.
            var busy = typeof(Push2PortalCommunication).GetField("_PullingProjects", BindingFlags.NonPublic | BindingFlags.Static);
            WaitFor(() => busy.GetValue(null) == null, "the panel's own project fetch");
            var answer = new TaskCompletionSource<string>();
            // The callback completes the task; a 20 second wait bounds the test if no answer
            // arrives.
            Push2PortalCommunication.GetAllProjects(token, apiKey, answer.SetResult);
            Assert.True(answer.Task.Wait(20000), "no answer");
            return answer.Task.Result;
        }
    }
}
