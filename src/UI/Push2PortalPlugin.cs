using Rhino.PlugIns;
using Rhino.UI;

namespace Push2Portal.UI {
  /// <summary>
  /// The plug-in that Rhino loads. It registers the Push2Portal panel and holds the portal token
  /// that the login page hands back.
  /// </summary>
  public class Push2PortalPlugin : PlugIn {
    public Push2PortalPlugin() {
      Instance = this;
    }

    public static Push2PortalPlugin Instance { get; private set; }

    /// <summary>The portal token of the signed-in user; empty when signed out.</summary>
    public static string AuthToken { get; set; } = string.Empty;

    protected override LoadReturnCode OnLoad(ref string errorMessage) {
      Panels.RegisterPanel(this, typeof(Push2PortalPanel), "Push2Portal", Properties.Resources.Push2PortalIcon);
      return LoadReturnCode.Success;
    }
  }
}
