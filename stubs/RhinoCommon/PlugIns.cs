// Part of a stand-in for Rhino's RhinoCommon, used because Rhino is not available here:
// the plug-in base class and a registry of loaded plug-ins.
using System;
using System.Collections.Generic;

namespace Rhino.PlugIns
{
    public enum LoadReturnCode
    {
        Success, ErrorShowDialog, ErrorNoDialog
    }

    public abstract class PlugIn
    {
        static readonly Dictionary<string, PlugIn> s_loaded = new Dictionary<string, PlugIn>(StringComparer.OrdinalIgnoreCase);

        // The simple name of the plug-in's assembly.
        public string Name => GetType().Assembly.GetName().Name;

        protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;

        // The file of a loaded plug-in's assembly; null for a name that was not loaded.
        public static string PathFromName(string pluginName)
        {
            lock (s_loaded)
                return pluginName != null && s_loaded.TryGetValue(pluginName, out var plugIn) ? plugIn.GetType().Assembly.Location : null;
        }

        // Registers the plug-in and runs its OnLoad, as Rhino does when it loads one. On failure the
        // registration is undone and the error message is written to the command line.
        public static bool LoadPlugIn(PlugIn plugIn)
        {
            if (plugIn == null)
                return false;
            lock (s_loaded)
                s_loaded[plugIn.Name] = plugIn;
            string errorMessage = "";
            var code = plugIn.OnLoad(ref errorMessage);
            if (code == LoadReturnCode.Success)
                return true;
            lock (s_loaded)
                s_loaded.Remove(plugIn.Name);
            RhinoApp.WriteLine($"Unable to load {plugIn.Name}: {(string.IsNullOrEmpty(errorMessage) ? code.ToString() : errorMessage)}");
            return false;
        }
    }
}
