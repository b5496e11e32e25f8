/*
 * Shows one check box for each named view of the active document, labelled with the view's name,
 * and keeps every box paired with its view. The views are read once, in the constructor, so views
 * added afterwards are not listed. PickedViews returns the views whose boxes are checked at that
 * moment. When there are no named views, a message is shown instead and PickedViews is empty.
 */
using System.Collections.Generic;
using System.Linq;
using Eto.Forms;
using Rhino;
using Rhino.DocObjects;

namespace Push2Portal.MetaData {
  /// <summary>Lists the active document's named views, each with a check box.</summary>
  public class NamedViewPicker : Panel {
    readonly List<(CheckBox box, ViewInfo view)> _Items = new List<(CheckBox, ViewInfo)>();

    public NamedViewPicker() {
      var layout = new StackLayout { Spacing = 5 };
      foreach (var view in RhinoDoc.ActiveDoc.NamedViews) {
        var box = new CheckBox { Text = view.Name };
        _Items.Add((box, view));
        layout.Items.Add(box);
      }
      if (_Items.Count == 0)
        layout.Items.Add(new Label { Text = "This document has no named views." });
      Content = layout;
    }

    /// <summary>The checked views.</summary>
    public List<ViewInfo> PickedViews => _Items.Where(i => i.box.Checked == true).Select(i => i.view).ToList();
  }
}
