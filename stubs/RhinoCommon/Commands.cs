// Part of a stand-in for Rhino's RhinoCommon, used because Rhino is not available here:
// command results, EndCommand and the EarthAnchorPoint command.
using System;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;

namespace Rhino.Commands
{
    /// <summary>
    /// This stub declares only these five results; RhinoCommon's Result has further members, such
    /// as ExitRhino and CancelModelessDialog, though these five keep the same values there.
    /// </summary>
    public enum Result
    {
        Success, Cancel, Nothing, Failure, UnknownCommand
    }

    public class CommandEventArgs : EventArgs
    {
        internal CommandEventArgs(RhinoDoc doc, string englishName, Result result)
        {
            Document = doc;
            CommandEnglishName = englishName;
            CommandResult = result;
        }

        public RhinoDoc Document { get; }
        public string CommandEnglishName { get; }
        public Result CommandResult { get; }
    }

    public abstract class Command
    {
        // Raised after a command run by RhinoApp.RunScript finishes (or is cancelled).
        public static event EventHandler<CommandEventArgs> EndCommand;

        internal static void RaiseEndCommand(RhinoDoc doc, string englishName, Result result)
        {
            RhinoApp.Raise(EndCommand, null, new CommandEventArgs(doc, englishName, result));
        }
    }

    // Asks for latitude, longitude, elevation (meters) and model north ("x,y" or "x,y,z"); an
    // empty answer keeps the current value, an invalid one asks again, end of input cancels.
    // Completing the command stores the anchor in the document, which then counts as located.
    static class EarthAnchorPointCommand
    {
        internal static bool Run(RhinoDoc doc)
        {
            if (doc == null)
            {
                RhinoApp.WriteLine("EarthAnchorPoint: there is no active document.");
                return false;
            }
            var eap = doc.EarthAnchorPoint;
            bool done = Ask(eap);
            if (done)
                doc.EarthAnchorPoint = eap;
            else
                RhinoApp.WriteLine("EarthAnchorPoint cancelled.");
            Command.RaiseEndCommand(doc, "EarthAnchorPoint", done ? Result.Success : Result.Cancel);
            return done;
        }

        static bool Ask(EarthAnchorPoint eap)
        {
            if (!AskNumber("Latitude in degrees", eap.EarthBasepointLatitude, 90, out var latitude)
                || !AskNumber("Longitude in degrees", eap.EarthBasepointLongitude, 180, out var longitude)
                || !AskNumber("Elevation in meters", eap.EarthBasepointElevation, double.MaxValue, out var elevation))
                return false;
            var north = eap.ModelNorth;
            while (true)
            {
                var line = CommandLine.Ask($"Model north direction <{north}>");
                if (line == null)
                    return false;
                if (line.Length == 0)
                    break;
                if (CommandLine.TryParsePoint(line, out var p) && ((Vector3d)p).Length > 0)
                {
                    north = (Vector3d)p;
                    break;
                }
                RhinoApp.WriteLine("Type a direction as x,y or x,y,z.");
            }
            eap.EarthBasepointLatitude = latitude;
            eap.EarthBasepointLongitude = longitude;
            eap.EarthBasepointElevation = elevation;
            eap.ModelNorth = north;
            var east = Vector3d.CrossProduct(north, Vector3d.ZAxis);
            if (east.Unitize())
                eap.ModelEast = east;
            return true;
        }

        static bool AskNumber(string prompt, double current, double limit, out double value)
        {
            while (true)
            {
                value = current;
                var line = CommandLine.Ask($"{prompt} <{RhinoMath.Format(current)}>");
                if (line == null)
                    return false;
                if (line.Length == 0)
                    return true;
                if (CommandLine.TryParseNumber(line, out value) && Math.Abs(value) <= limit)
                    return true;
                RhinoApp.WriteLine(limit < double.MaxValue ? $"Type a number from -{limit} to {limit}." : "Type a number.");
            }
        }
    }
}
