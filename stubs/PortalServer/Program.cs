// Entry point of the replacement for the portal's web API and login page (the real portal is not
// available here): `PortalServer.exe --port N --data FILE`, serving until Ctrl+C.
using System;
using System.IO;
using System.Threading;

namespace PortalServer
{
    static class Program
    {
        static int Main(string[] args)
        {
            var port = 5187;
            var dataFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "portal-data.json");
            for (var i = 0; i < args.Length; i++)
            {
                if (args[i] == "--port" && i + 1 < args.Length && int.TryParse(args[i + 1], out port))
                    i++;
                else if (args[i] == "--data" && i + 1 < args.Length)
                    dataFile = args[++i];
                else
                {
                    Console.Error.WriteLine("Usage: PortalServer.exe [--port N] [--data FILE]");
                    return 2;
                }
            }
            var server = new Server(dataFile);
            server.Start(port);
            var d = server.Data;
            Console.WriteLine($"Loaded {dataFile}: {d.Users.Count} users, {d.Projects.Count} projects, {d.Models.Count} models, {d.Notes.Count} notes");
            Console.WriteLine($"Portal replacement listening on http://localhost:{server.Port}/");
            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                stop.Set();
            };
            stop.WaitOne();
            server.Stop();
            return 0;
        }
    }
}
