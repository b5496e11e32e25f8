// Part of a stand-in for Rhino's RhinoCommon, used because Rhino is not available here:
// the console is the command line; Idle and InvokeOnUiThread use Eto's loop.
using System;
using System.Reflection;
using System.Threading;
using Rhino.Commands;

namespace Rhino
{
    public static class RhinoApp
    {
        static readonly object s_idleLock = new object();
        static EventHandler s_idle;
        static Timer s_idleTimer;
        static int s_idlePending;

        public static Version Version { get; } = new Version(8, 0, 0, 0);

        // Writes a line to the command line history (Console.Out).
        public static void WriteLine(string message)
        {
            Console.Out.WriteLine(message);
        }

        public static void WriteLine(string format, params object[] args)
        {
            Console.Out.WriteLine(format, args);
        }

        // Shows the prompt: the stand-in writes it as a line to Console.Out.
        public static void SetCommandPrompt(string prompt)
        {
            Console.Out.WriteLine(prompt);
        }

        // Runs a command script. The only command known here is EarthAnchorPoint (any "_", "-" or
        // "!" prefix; trailing tokens such as "_Enter" are accepted and ignored), which asks its
        // questions on the command line. True when the command completed.
        public static bool RunScript(string script, bool echo)
        {
            var tokens = (script ?? "").Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (echo && tokens.Length > 0)
                WriteLine("Command: " + string.Join(" ", tokens));
            if (tokens.Length == 0)
                return false;
            var name = tokens[0].TrimStart('_', '-', '!');
            if (name.Equals("EarthAnchorPoint", StringComparison.OrdinalIgnoreCase))
                return EarthAnchorPointCommand.Run(RhinoDoc.ActiveDoc);
            WriteLine("Unknown command: " + tokens[0]);
            return false;
        }

        // Raised repeatedly while handlers are attached (about every 50 ms): posted to Eto's UI loop
        // when an Eto application exists, otherwise raised on a background timer thread.
        public static event EventHandler Idle
        {
            add
            {
                lock (s_idleLock)
                {
                    s_idle += value;
                    if (s_idleTimer == null)
                        s_idleTimer = new Timer(OnIdleTick, null, 50, 50);
                }
            }
            remove
            {
                lock (s_idleLock)
                {
                    s_idle -= value;
                    if (s_idle == null && s_idleTimer != null)
                    {
                        s_idleTimer.Dispose();
                        s_idleTimer = null;
                    }
                }
            }
        }

        static void OnIdleTick(object state)
        {
            if (s_idle == null || Interlocked.Exchange(ref s_idlePending, 1) == 1)
                return;
            var app = Eto.Forms.Application.Instance;
            if (app != null)
                app.AsyncInvoke(RaiseIdle);
            else
                RaiseIdle();
        }

        static void RaiseIdle()
        {
            try
            {
                EventHandler handlers;
                lock (s_idleLock)
                    handlers = s_idle;
                Raise(handlers, null, EventArgs.Empty);
            }
            finally
            {
                Volatile.Write(ref s_idlePending, 0);
            }
        }

        // Queues the call on Eto's UI loop when an Eto application exists; otherwise runs it at
        // once. Exceptions are reported on the command line, as Rhino does.
        public static void InvokeOnUiThread(Delegate method, params object[] args)
        {
            if (method == null)
                return;
            Action run = () =>
            {
                try
                {
                    method.DynamicInvoke(args);
                }
                catch (TargetInvocationException ex)
                {
                    Report(ex.InnerException ?? ex);
                }
                catch (Exception ex)
                {
                    Report(ex);
                }
            };
            var app = Eto.Forms.Application.Instance;
            if (app != null)
                app.AsyncInvoke(run);
            else
                run();
        }

        // Brings the host's main Eto form (if any) to the front.
        public static void SetFocusToMainWindow()
        {
            var app = Eto.Forms.Application.Instance;
            var form = app?.MainForm;
            if (form != null)
                app.AsyncInvoke(() => form.BringToFront());
        }

        // Event handlers run one by one; an exception in one is reported and does not stop the rest.
        internal static void Raise(Delegate handlers, object sender, EventArgs args)
        {
            foreach (var handler in handlers?.GetInvocationList() ?? new Delegate[0])
            {
                try
                {
                    handler.DynamicInvoke(sender, args);
                }
                catch (TargetInvocationException ex)
                {
                    Report(ex.InnerException ?? ex);
                }
            }
        }

        internal static void Report(Exception ex)
        {
            WriteLine($"Exception in a plug-in callback: {ex.GetType().Name}: {ex.Message}");
        }
    }
}
