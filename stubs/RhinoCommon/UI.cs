// Part of a stand-in for Rhino's RhinoCommon, used because Rhino is not available here:
// panels shown in Eto forms, and mouse callbacks.
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Forms;
using Rhino.Display;
using Rhino.PlugIns;

namespace Rhino.UI
{
    public enum ShowPanelReason
    {
        Show, ShowOnDeserialize
    }

    public interface IPanel
    {
        void PanelShown(uint documentSerialNumber, ShowPanelReason reason);
        void PanelHidden(uint documentSerialNumber, ShowPanelReason reason);
        void PanelClosing(uint documentSerialNumber, bool onCloseDocument);
    }

    public static class Panels
    {
        class Registration
        {
            public PlugIn PlugIn;
            public Type PanelType;
            public string Caption;
            public System.Drawing.Icon Icon;
        }

        static readonly Dictionary<Guid, Registration> s_registered = new Dictionary<Guid, Registration>();
        static readonly Dictionary<(uint, Guid), object> s_instances = new Dictionary<(uint, Guid), object>();
        static readonly Dictionary<(uint, Guid), Form> s_forms = new Dictionary<(uint, Guid), Form>();

        // Registers a panel class; its id is panelType.GUID. The icon is kept, not shown.
        public static void RegisterPanel(PlugIn plugin, Type panelType, string caption, System.Drawing.Icon icon)
        {
            if (panelType == null)
                return;
            s_registered[panelType.GUID] = new Registration { PlugIn = plugin, PanelType = panelType, Caption = caption, Icon = icon };
        }

        // Shows the panel for the active document in an Eto form titled with its caption, creating
        // the panel (constructor taking the document's RuntimeSerialNumber) the first time for that
        // document. Call it on the UI thread. False for an unknown panel or no active document.
        public static bool OpenPanel(Guid panelId)
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null || !s_registered.TryGetValue(panelId, out var registration))
                return false;
            uint serial = doc.RuntimeSerialNumber;
            var key = (serial, panelId);
            if (s_forms.TryGetValue(key, out var open))
            {
                open.BringToFront();
                return true;
            }
            if (!s_instances.TryGetValue(key, out var panel))
            {
                panel = Activator.CreateInstance(registration.PanelType, serial);
                s_instances[key] = panel;
            }
            var form = new Form
            {
                Title = registration.Caption,
                Content = panel as Control,
                ClientSize = new Eto.Drawing.Size(420, 720)
            };
            // The panel is taken out of the form before the window goes, so it can be shown again.
            form.Closing += (s, e) => form.Content = null;
            form.Closed += (s, e) =>
            {
                s_forms.Remove(key);
                (panel as IPanel)?.PanelClosing(serial, false);
            };
            s_forms[key] = form;
            form.Show();
            (panel as IPanel)?.PanelShown(serial, ShowPanelReason.Show);
            return true;
        }

        // The panel of type T opened for the document, or null.
        public static T GetPanel<T>(RhinoDoc doc) where T : class =>
            doc == null ? null : s_instances.Where(p => p.Key.Item1 == doc.RuntimeSerialNumber).Select(p => p.Value as T).FirstOrDefault(p => p != null);
    }

    public class MouseCallbackEventArgs : EventArgs
    {
        internal MouseCallbackEventArgs(RhinoView view, System.Drawing.Point viewportPoint)
        {
            View = view;
            ViewportPoint = viewportPoint;
        }

        public RhinoView View { get; }
        public System.Drawing.Point ViewportPoint { get; }
        public bool Cancel { get; set; }
    }

    public abstract class MouseCallback
    {
        static readonly EnabledSet<MouseCallback> s_enabled = new EnabledSet<MouseCallback>();

        public bool Enabled
        {
            get => s_enabled.Contains(this);
            set => s_enabled.Set(this, value);
        }

        protected virtual void OnMouseDown(MouseCallbackEventArgs e)
        {
        }

        internal static bool RaiseMouseDown(MouseCallbackEventArgs e)
        {
            s_enabled.ForEach(callback => callback.OnMouseDown(e));
            return e.Cancel;
        }
    }
}
