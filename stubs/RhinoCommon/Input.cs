// Part of a stand-in for Rhino's RhinoCommon, used because Rhino is not available here:
// point and object picking, answered on Console.In.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Input
{
    public enum GetResult
    {
        /// <summary>
        /// Only five of RhinoCommon's GetResult values exist in this stub; the real enum has more,
        /// such as Option, Number and String.
        /// </summary>
        NoResult, Cancel, Nothing, Point, Object
    }

    static class CommandLine
    {
        // Shows the prompt and reads one trimmed answer; null at end of input.
        internal static string Ask(string prompt)
        {
            RhinoApp.SetCommandPrompt(prompt);
            return Console.In.ReadLine()?.Trim();
        }

        internal static bool TryParseNumber(string text, out double value) =>
            double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) && RhinoMath.IsValidDouble(value);

        // "x,y" or "x,y,z" (z defaults to 0).
        internal static bool TryParsePoint(string text, out Point3d point)
        {
            point = Point3d.Unset;
            var parts = (text ?? "").Split(',');
            var values = new double[3];
            if (parts.Length < 2 || parts.Length > 3)
                return false;
            for (int i = 0; i < parts.Length; i++)
                if (!TryParseNumber(parts[i].Trim(), out values[i]))
                    return false;
            point = new Point3d(values[0], values[1], values[2]);
            return true;
        }
    }
}

namespace Rhino.Input.Custom
{
    public abstract class GetBaseClass
    {
        GetResult _result = GetResult.NoResult;

        protected string Prompt { get; private set; }

        public void SetCommandPrompt(string prompt)
        {
            Prompt = prompt;
        }

        // Success after a point or object was got, Nothing or Cancel otherwise.
        public Result CommandResult() =>
            _result == GetResult.Point || _result == GetResult.Object ? Result.Success
            : _result == GetResult.Nothing ? Result.Nothing
            : Result.Cancel;

        protected GetResult Finish(GetResult result)
        {
            _result = result;
            return result;
        }
    }

    // Reads "x,y,z" (or "x,y"); "@dx,dy,dz" is relative to the base point.
    public class GetPoint : GetBaseClass
    {
        Point3d _point = Point3d.Unset;
        Point3d _basePoint = Point3d.Unset;
        Point3d _lineStart = Point3d.Unset;

        /// <summary>
        /// This stub ignores showDistanceInStatusBar, while in Rhino it puts the distance from the
        /// base point to the current point in the status bar.
        /// </summary>
        public void SetBasePoint(Point3d basePoint, bool showDistanceInStatusBar)
        {
            _basePoint = basePoint;
        }

        // The rubber band line: the stand-in names its start point in the prompt.
        public void DrawLineFromPoint(Point3d startPoint, bool showDistanceInStatusBar)
        {
            _lineStart = startPoint;
        }

        public GetResult Get()
        {
            var prompt = Prompt ?? "Point";
            if (_lineStart.IsValid)
                prompt += $" (line from {_lineStart})";
            var line = CommandLine.Ask(prompt);
            bool relative = line != null && line.StartsWith("@");
            if (line == null || !CommandLine.TryParsePoint(relative ? line.Substring(1) : line, out var point))
            {
                _point = Point3d.Unset;
                return Finish(GetResult.Cancel);
            }
            _point = relative && _basePoint.IsValid ? _basePoint + (Vector3d)point : point;
            return Finish(GetResult.Point);
        }

        public Point3d Point() => _point;
    }

    // Uses pre-selected objects when enabled (the default) and some pass the filter; otherwise
    // reads one line of comma-separated object names or ids. Hidden and locked objects can't be
    // picked.
    public class GetObject : GetBaseClass
    {
        readonly List<RhinoObject> _picked = new List<RhinoObject>();
        bool _preSelect = true;

        public ObjectType GeometryFilter { get; set; } = ObjectType.None;
        public int ObjectCount => _picked.Count;

        public void EnablePreSelect(bool enable, bool ignoreUnacceptablePreselectedObjects)
        {
            _preSelect = enable;
        }

        public GetResult Get() => GetMultiple(1, 1);

        // maximumNumber 0 means no limit; fewer than minimumNumber picks cancel.
        public GetResult GetMultiple(int minimumNumber, int maximumNumber)
        {
            _picked.Clear();
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null)
                return Finish(GetResult.Cancel);
            int min = Math.Max(1, minimumNumber);
            var preSelected = _preSelect ? doc.Objects.GetSelectedObjects(false, false).Where(Accepts).ToList() : new List<RhinoObject>();
            if (preSelected.Count >= min)
                return Pick(preSelected, min, maximumNumber);

            var line = CommandLine.Ask(Prompt ?? (maximumNumber == 1 ? "Select object" : "Select objects"));
            if (line == null)
                return Finish(GetResult.Cancel);
            var candidates = new List<RhinoObject>();
            foreach (var token in line.Split(',').Select(t => t.Trim()).Where(t => t.Length > 0))
            {
                var matches = Guid.TryParse(token, out var id)
                    ? new[] { doc.Objects.FindId(id) }.Where(o => o != null).ToList()
                    : doc.Objects.Where(o => o.Name == token).ToList();
                var accepted = matches.Where(Accepts).ToList();
                if (accepted.Count == 0)
                    RhinoApp.WriteLine($"No pickable object matches \"{token}\".");
                candidates.AddRange(accepted.Where(o => !candidates.Contains(o)));
            }
            return Pick(candidates, min, maximumNumber);
        }

        GetResult Pick(List<RhinoObject> objects, int min, int max)
        {
            _picked.AddRange(max > 0 ? objects.Take(max) : objects);
            if (_picked.Count >= min)
                return Finish(GetResult.Object);
            _picked.Clear();
            return Finish(GetResult.Cancel);
        }

        bool Accepts(RhinoObject obj) =>
            !obj.IsHidden && !obj.IsLocked
            && (GeometryFilter == ObjectType.None || (GeometryFilter & obj.ObjectType) != 0);

        public ObjRef Object(int index) => new ObjRef(_picked[index]);
        public ObjRef[] Objects() => _picked.Select(o => new ObjRef(o)).ToArray();
    }
}
