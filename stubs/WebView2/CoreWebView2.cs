// Stand-in for the Core part of the Microsoft.Web.WebView2 package (a renderer that needs Edge's
// runtime on Windows): just the members this project calls. There is no script engine; each script
// run is written to the control's log, and host objects become buttons on the control.

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2
    {
        private readonly WinForms.WebView2 view;

        internal CoreWebView2(WinForms.WebView2 view) => this.view = view;

        public void AddHostObjectToScript(string name, object rawObject) => view.AddHostObject(name, rawObject);

        public void Navigate(string uri) => view.ShowAddress(uri);

        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            view.AddLog(javaScript);
            return Task.FromResult("null");
        }
    }

    public class CoreWebView2EnvironmentOptions
    {
        public string AdditionalBrowserArguments { get; set; }
    }

    public class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            if (!string.IsNullOrEmpty(userDataFolder)) Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }

        public static string GetAvailableBrowserVersionString(string browserExecutableFolder = null)
        {
            return typeof(CoreWebView2Environment).Assembly.GetName().Version.ToString();
        }
    }
}
