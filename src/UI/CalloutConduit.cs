using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.UI;

namespace Push2Portal.UI {
  /// <summary>
  /// Draws a note as a dot at Anchor: collapsed it shows a short label, expanded the whole text.
  /// </summary>
  public class CalloutConduit : DisplayConduit {
    const int LabelLength = 12;

    public Point3d Anchor { get; set; }
    public string Text { get; set; }
    public bool Expanded { get; set; }

    public string Label {
      get {
        var text = Text ?? string.Empty;
        if (Expanded || text.Length <= LabelLength)
          return text;
        return text.Substring(0, LabelLength) + "...";
      }
    }

    protected override void DrawForeground(DrawEventArgs e) {
      e.Display.DrawDot(Anchor, Label);
    }
  }

  /// <summary>Toggles its callout between collapsed and expanded when the callout's dot is clicked.</summary>
  public class CalloutClick : MouseCallback {
    const double ClickRadius = 10; // pixels

    readonly CalloutConduit _Callout;

    public CalloutClick(CalloutConduit callout) {
      _Callout = callout;
    }

    protected override void OnMouseDown(MouseCallbackEventArgs e) {
      if (!_Callout.Enabled)
        return;
      var dot = e.View.ActiveViewport.WorldToClient(_Callout.Anchor);
      var dx = dot.X - e.ViewportPoint.X;
      var dy = dot.Y - e.ViewportPoint.Y;
      if (dx * dx + dy * dy > ClickRadius * ClickRadius)
        return;
      _Callout.Expanded = !_Callout.Expanded;
      e.Cancel = true;
      RhinoDoc.ActiveDoc.Views.Redraw();
    }
  }
}
