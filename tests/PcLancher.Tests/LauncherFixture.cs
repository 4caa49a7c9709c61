using System.Diagnostics;
using System.Net;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PcLancher.Tests
{
    [CollectionDefinition("launcher")]
    public class LauncherCollection : ICollectionFixture<LauncherFixture>
    {
    }

    /// <summary>
    /// The server stand-in serving a test game (reached as the launcher's HTTP proxy, as start.sh
    /// does), and the launcher's main window on its own UI thread, as Program.Main runs it.
    /// </summary>
    public class LauncherFixture : IDisposable
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "pclancher-tests-" + Guid.NewGuid().ToString("N"));
        public readonly byte[] Data = new byte[6 << 20];
        public Form1 Form;
        public readonly string Url;
        private readonly Process server;
        private readonly List<string> lines = new List<string>();

        public LauncherFixture()
        {
            string game = Path.Combine(Root, "served", "TestGame");
            Directory.CreateDirectory(game);
            WriteScript(Path.Combine(game, "Game.exe"), "echo test game");
            new Random(7).NextBytes(Data);
            File.WriteAllBytes(Path.Combine(game, "data.bin"), Data);
            server = StartServer(game, out Url);
            Environment.SetEnvironmentVariable("http_proxy", Url);
            WebRequest.DefaultWebProxy = new WebProxy(Url);
            DefineConfig.SSUrl = Url + "/logbus";
            ResetRegistry();
            var ui = new Thread(() =>
            {
                Form = new Form1();
                Application.Run(Form);
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.IsBackground = true;
            ui.Start();
            if (!Until(() => Form != null && Form.IsHandleCreated && PageLogReady() && GameDownInfo.InitGameDownInfoData.TotalSize > 0, 60))
            {
                server.Kill();
                throw new TimeoutException("the launcher did not start: " + string.Join("\n", lines));
            }
        }

        private Process StartServer(string game, out string url)
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs", "server.py")))
            {
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            }
            var process = Process.Start(new ProcessStartInfo("python3", $"-u \"{Path.Combine(dir, "stubs", "server.py")}\" 0 \"{game}\" --rate 512")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            });
            url = process.StandardOutput.ReadLine().Substring("listening on ".Length);
            new Thread(() =>
            {
                for (string line; (line = process.StandardOutput.ReadLine()) != null;)
                {
                    lock (lines) lines.Add(line);
                }
            }) { IsBackground = true }.Start();
            return process;
        }

        public static void WriteScript(string path, string body)
        {
            File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
            Process.Start("chmod", $"+x \"{path}\"").WaitForExit();
        }

        public static bool Until(Func<bool> done, int seconds = 30)
        {
            var watch = Stopwatch.StartNew();
            while (!done())
            {
                if (watch.Elapsed.TotalSeconds > seconds) return false;
                Thread.Sleep(50);
            }
            return true;
        }

        public bool ServerSaw(params string[] parts)
        {
            return Until(() => { lock (lines) return lines.Any(l => parts.All(l.Contains)); }, 15);
        }

        public int ServerCount(params string[] parts)
        {
            lock (lines) return lines.Count(l => parts.All(l.Contains));
        }

        public T Ui<T>(Func<T> work) => (T)Form.Invoke(work);

        private bool PageLogReady() => Ui(() => Form.Controls.Find("log", true).Length > 0 && Form.Controls.Find("jsCallForm.IsInit", true).Length > 0);

        /// <summary>
        /// The scripts the launcher ran on the page, as the WebView2 stand-in logs them.
        /// </summary>
        public List<string> PageLog() => Ui(() => ((ListBox)Form.Controls.Find("log", true)[0]).Items.Cast<string>().ToList());

        public string NewFolder() => Directory.CreateDirectory(Path.Combine(Root, Guid.NewGuid().ToString("N"))).FullName;

        public static void ResetRegistry()
        {
            new Library().RemoveRegistryDir();
            Registry.CurrentUser.DeleteSubKeyTree(new Library().GetLancherPath(), false);
            Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\DemoStudio\TestGame", false);
        }

        public void Dispose()
        {
            Form.Invoke(new Action(Form.Close));
            server.Kill();
            Directory.Delete(Root, true);
        }
    }
}
