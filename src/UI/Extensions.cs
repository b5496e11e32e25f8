using Eto.Forms;
using Rhino.Geometry;

namespace Extensions {
  public static class CursorFix {
    /// <summary>Puts the default cursor back over every window, after the web login left its own.</summary>
    public static void RestoreCursor() {
      foreach (var window in Application.Instance.Windows)
        window.Cursor = Cursors.Default;
    }
  }

  public static class UnityToRhinoCoordinates {
    /// <summary>
    /// Rotation in radians applied after the Y/Z swap: none, the swap is the whole change of frame.
    /// </summary>
    public static readonly Vector3d Rotation = new Vector3d(0, 0, 0);
  }
}
