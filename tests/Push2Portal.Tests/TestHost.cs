using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Eto.Forms;
using Push2Portal.UI;
using Rhino;
using Rhino.PlugIns;
using Rhino.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Push2Portal.Tests
{
    /// <summary>
    /// Starts what Rhino and the portal would provide, once per test run: Eto's Gtk UI loop on a
    /// thread of its own, the portal replacement on a free loopback port (manifest.json beside the
    /// plug-in points at it), and the plug-in loaded as Rhino loads it. The console is Rhino's
    /// command line: Output collects what is written there, Console.SetIn answers its prompts.
    /// </summary>
    public static class TestHost
    {
        static readonly object Gate = new object();
        static readonly StringWriter Captured = new StringWriter();
        /// <summary>The console's writer; its writes lock it, so reads and clears of Captured lock it too.</summary>
        static readonly TextWriter CommandLine = TextWriter.Synchronized(Captured);
        public static PortalServer.Server Portal { get; private set; }

        public static void Start()
        {
            lock (Gate)
            {
                if (Portal != null)
                    return;
                Console.SetOut(CommandLine);
                var ready = new ManualResetEventSlim();
                var ui = new Thread(() =>
                {
                    var app = new Application(Eto.Platforms.Gtk);
                    app.Initialized += (s, e) => ready.Set();
                    app.Run();
                }) { IsBackground = true };
                ui.SetApartmentState(ApartmentState.STA);
                ui.Start();
                ready.Wait();

                var dir = Path.GetDirectoryName(typeof(Push2PortalPlugin).Assembly.Location);
                var port = FreePort();
                Portal = new PortalServer.Server(Path.Combine(dir, "portal-data.json"));
                Portal.Start(port);
                File.WriteAllText(Path.Combine(dir, "manifest.json"),
                    $"{{\"P2pApiToken\":\"{Portal.Data.ApiKey}\",\"LoginURL\":\"{Portal.BaseUrl}login\"," +
                    $"\"SHoPapiUrl\":\"{Portal.BaseUrl}api/\",\"SHoPapiUploadUrl\":\"{Portal.BaseUrl}upload/\"}}");
                Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
                PlugIn.LoadPlugIn(new Push2PortalPlugin());
            }
        }

        static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>A new, empty active document.</summary>
        public static RhinoDoc NewDoc(UnitSystem units = UnitSystem.Meters)
        {
            Start();
            var doc = RhinoDoc.Create(null);
            doc.ModelUnitSystem = units;
            RhinoDoc.ActiveDoc = doc;
            return doc;
        }

        public static string Output
        {
            get
            {
                lock (CommandLine)
                    return Captured.ToString();
            }
        }

        public static void ClearOutput()
        {
            lock (CommandLine)
                Captured.GetStringBuilder().Clear();
        }

        public static void OnUi(Action action) => Application.Instance.Invoke(action);

        public static T OnUi<T>(Func<T> func) => Application.Instance.Invoke(func);

        /// <summary>Waits until the condition, checked on the UI thread, holds; fails the test after the timeout.</summary>
        public static void WaitFor(Func<bool> condition, string what, int timeoutMs = 20000)
        {
            var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!OnUi(condition))
            {
                if (DateTime.UtcNow > end)
                    throw new TimeoutException("Timed out waiting for " + what + "\n" + Output);
                Thread.Sleep(50);
            }
        }

        /// <summary>A private field of the panel, such as one of its controls.</summary>
        public static T Field<T>(object owner, string name) =>
            (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Static).GetValue(owner);

        /// <summary>The texts a dropdown lists.</summary>
        public static string[] Items(ComboBox box) => OnUi(() => box.DataStore?.Cast<string>().ToArray() ?? new string[0]);

        public static void Click(Button button) => OnUi(() => button.PerformClick());

        /// <summary>
        /// Opens the panel for the active document as Rhino does. With a token from an earlier
        /// sign-in the login page sends the panel straight on to the main view.
        /// </summary>
        public static Push2PortalPanel OpenPanel(string email = null, string password = null)
        {
            Start();
            Push2PortalPlugin.AuthToken = string.Empty;
            if (email != null)
            {
                Assert.True(Portal.TrySignIn(email, password, out var token, out var reason), reason);
                Push2PortalPlugin.AuthToken = token;
            }
            OnUi(() => Panels.OpenPanel(Push2PortalPanel.PanelId));
            var panel = Panels.GetPanel<Push2PortalPanel>(RhinoDoc.ActiveDoc);
            if (email != null)
                WaitFor(() => Field<Label>(panel, "_UserNameLabel").Text == email && Items(Field<ComboBox>(panel, "_ProjectDropdown")).Length > 0, "the signed-in main view");
            return panel;
        }

        /// <summary>Chooses a project, then (optionally) a model file, through the panel's dropdowns.</summary>
        public static void Choose(Push2PortalPanel panel, string project, string file = null)
        {
            var projects = Field<ComboBox>(panel, "_ProjectDropdown");
            var files = Field<ComboBox>(panel, "_FileDropdown");
            OnUi(() => projects.SelectedKey = project);
            WaitFor(() => Items(files).Length > 0 && Field<object>(panel, "_CurrentlySelectedProject") != null, "the file list of " + project);
            if (file != null)
            {
                OnUi(() => files.SelectedKey = file);
                WaitFor(() => Field<object>(panel, "_CurrentlySelectedProjectFile") != null, "the model " + file);
            }
        }
    }
}
