using System.Linq;
using GeoJSON.Net.Feature;

namespace Push2Portal.Utilities {
  public static class GeoJsonExtensions {
    /// <summary>The Earth Anchor Point feature: the one whose "name" property is "EAP", else null.</summary>
    public static Feature FindGeoEAP(this FeatureCollection collection) {
      return collection?.Features?.FirstOrDefault(f =>
        f?.Properties != null && f.Properties.TryGetValue("name", out var name) && name?.ToString() == "EAP");
    }
  }
}
