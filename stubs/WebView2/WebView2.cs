// Stand-in for the WinForms WebView2 control of the Microsoft.Web.WebView2 package (a renderer that
// needs Edge's runtime on Windows). Compiled in its place off Windows. Instead of the page it shows
// the address it was sent to, one button per public method of each host object (string parameters
// take the text of the input box; the returned text is shown) and a log of the scripts run.
using System.Reflection;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private readonly Label address = new Label { Dock = DockStyle.Top, Height = 24 };
        private readonly TextBox input = new TextBox { Dock = DockStyle.Top, Name = "input" };
        private readonly FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 70 };
        private readonly TextBox result = new TextBox { Dock = DockStyle.Top, Height = 60, Multiline = true, ReadOnly = true, Name = "result" };
        private readonly ListBox log = new ListBox { Dock = DockStyle.Fill, Name = "log", HorizontalScrollbar = true };

        public WebView2()
        {
            Controls.Add(log);
            Controls.Add(result);
            Controls.Add(buttons);
            Controls.Add(input);
            Controls.Add(address);
        }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            CoreWebView2 ??= new CoreWebView2(this);
            return Task.FromResult(0);
        }

        internal void ShowAddress(string uri) => address.Text = uri;

        internal void AddLog(string line)
        {
            log.Items.Add(line);
            log.TopIndex = log.Items.Count - 1;
        }

        internal void AddHostObject(string name, object host)
        {
            foreach (MethodInfo method in host.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
            {
                if (method.IsSpecialName) continue;
                var button = new Button { Text = method.Name, Name = name + "." + method.Name, AutoSize = true };
                button.Click += async (s, e) => result.Text = await Call(host, method);
                buttons.Controls.Add(button);
            }
        }

        private async Task<string> Call(object host, MethodInfo method)
        {
            try
            {
                object[] args = method.GetParameters()
                    .Select(p => p.ParameterType == typeof(string) ? input.Text : (p.HasDefaultValue ? p.DefaultValue : null))
                    .ToArray();
                object ret = method.Invoke(host, args);
                if (ret is Task task)
                {
                    await task;
                    ret = task.GetType().GetProperty("Result")?.GetValue(task);
                    if (ret?.GetType().Name == "VoidTaskResult") ret = null;
                }
                return ret?.ToString() ?? "";
            }
            catch (Exception ex)
            {
                return "error: " + (ex.InnerException ?? ex).Message;
            }
        }
    }
}
