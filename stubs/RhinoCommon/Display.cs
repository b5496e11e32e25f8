// Part of a stand-in for Rhino's RhinoCommon, used because Rhino is not available here:
// conduits draw onto the command line; one top view.
using System;
using System.Collections.Generic;
using Rhino.Geometry;
using Rhino.UI;

namespace Rhino.Display
{
    public abstract class DisplayConduit
    {
        static readonly EnabledSet<DisplayConduit> s_enabled = new EnabledSet<DisplayConduit>();

        public bool Enabled
        {
            get => s_enabled.Contains(this);
            set => s_enabled.Set(this, value);
        }

        protected virtual void DrawForeground(DrawEventArgs e)
        {
        }

        internal static void DrawAll(RhinoView view)
        {
            var args = new DrawEventArgs(new DisplayPipeline(), view.ActiveViewport);
            s_enabled.ForEach(conduit => conduit.DrawForeground(args));
        }
    }

    // The enabled conduits or mouse callbacks of a class, called in the order they were enabled;
    // what one of them throws is reported on the command line, as Rhino does.
    internal sealed class EnabledSet<T> where T : class
    {
        readonly List<T> _items = new List<T>();

        public void Set(T item, bool enabled)
        {
            lock (_items)
            {
                _items.Remove(item);
                if (enabled)
                    _items.Add(item);
            }
        }

        public bool Contains(T item)
        {
            lock (_items)
                return _items.Contains(item);
        }

        public void ForEach(Action<T> action)
        {
            T[] items;
            lock (_items)
                items = _items.ToArray();
            foreach (var item in items)
            {
                try
                {
                    action(item);
                }
                catch (Exception ex)
                {
                    RhinoApp.Report(ex);
                }
            }
        }
    }

    public class DrawEventArgs : EventArgs
    {
        internal DrawEventArgs(DisplayPipeline display, RhinoViewport viewport)
        {
            Display = display;
            Viewport = viewport;
        }

        public DisplayPipeline Display { get; }
        public RhinoViewport Viewport { get; }
    }

    public class DisplayPipeline
    {
        internal DisplayPipeline()
        {
        }

        // Writes "Dot (x,y,z): text" to the command line.
        public void DrawDot(Point3d location, string text)
        {
            RhinoApp.WriteLine($"Dot ({RhinoMath.Format(location.X)},{RhinoMath.Format(location.Y)},{RhinoMath.Format(location.Z)}): {text}");
        }
    }

    public class RhinoView
    {
        internal RhinoView(RhinoDoc doc)
        {
            Document = doc;
        }

        public RhinoDoc Document { get; }
        public RhinoViewport ActiveViewport { get; } = new RhinoViewport();

        // Stand-in entry for a mouse click at a viewport point: every enabled MouseCallback gets
        // OnMouseDown. True when a callback set Cancel.
        public bool MouseDown(System.Drawing.Point viewportPoint) =>
            MouseCallback.RaiseMouseDown(new MouseCallbackEventArgs(this, viewportPoint));
    }

    // A plain top view: world (x, y) shows at client (x, -y), one unit per pixel.
    public class RhinoViewport
    {
        internal RhinoViewport()
        {
        }

        public Point2d WorldToClient(Point3d worldPoint) => new Point2d(worldPoint.X, -worldPoint.Y);
    }
}
