/*
 * Provides an async setup method with an empty body that completes at once.
 */
using System.Threading.Tasks;

namespace Push2Portal.UI.Helpers {
  public static class WebView2Setup {
    public static async Task InitializeWebView2EnvironmentAsync() {
    }
  }
}
