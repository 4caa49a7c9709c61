/*
 * Starts the launcher. It installs handlers that report unhandled exceptions, marks the process
 * DPI aware, copies the command-line flags into DefineConfig, and records OS and process bitness
 * and a machine_user key there. A named mutex then decides whether to open the main form. If
 * another copy already holds the mutex and neither the runas nor the self-start flag is set, the
 * existing window is brought forward instead. Flag parsing and the environment reads run before
 * the mutex check, because that check reads the flags they set.
 */
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
namespace PcLancher
{
    static class Program
    {
        //自己写的启动器需要运行参数
        public static string[] Args;//各个参数
        public static bool isRannus = false;
        [DllImport("User32.dll")]
        private static extern   bool ShowWindowAsync(IntPtr hWnd, int cmdShow);
            [DllImport("User32.dll")]
        // 声明SetForegroundWindow方法
        private static extern bool SetForegroundWindow(IntPtr hWnd);
        const int SW_SHOWNOACTIVATE = 4;//用最近的大小和位置显示。激活目前激活的窗口仍然保持激活。
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SetProcessDPIAware();
        [STAThread]
        static void Main(string[] args)
        {
            // CatchException sends exceptions on the UI thread to ThreadException rather than the
            // AppDomain handler, so those are reported and the app keeps running; only non-UI
            // exceptions reach the exit path below.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (sender, e) =>
            {
                HandleException(e.Exception);
            };
            AppDomain.CurrentDomain.UnhandledException += (sender, e) =>
            {
                HandleException(e.ExceptionObject as Exception);
                // The report runs on a background task that is not awaited; the one-second pause
                // gives it a chance to run before the process exits with code 1.
                Thread.Sleep(1000);
                Environment.Exit(1);
            };
            // Called before any window is created, so Windows does not bitmap-scale the forms.
            SetProcessDPIAware();

            Args = args;
            DefineConfig.AllArgs = args;
            AnsyLancherParam();
            GetEnvironmet();
            bool returnValue;
            // initiallyOwned is true, so returnValue is true only when this process created the
            // mutex named after the product; the mutex stays held until Application.Run returns
            // and the using block ends.
            using (Mutex mutex = new Mutex(true, Application.ProductName, out returnValue))
            {
                // The userunas and selfstart flags bypass the single-instance rule, so a relaunch
                // with either flag opens a second form even while the first still holds the mutex.
                if (DefineConfig.IsRunAsUNAS || DefineConfig.IsSelfStart||returnValue)
                {
                    Application.EnableVisualStyles();
                    ApplicationConfiguration.Initialize();
                    Application.Run(new Form1()); //运行主窗体
                }
                else
                {
                    Process instance = GetRunningInstance();
                    if (instance != null)
                    {
                        // Shows the other instance's window with its last size and position, then
                        // asks for it to become the foreground window.
                        ShowWindowAsync(instance.MainWindowHandle, SW_SHOWNOACTIVATE);
                        SetForegroundWindow(instance.MainWindowHandle);
                        WindowsInfo.BeforeExit("");
                    }
                }
            }
        }

        static void AnsyLancherParam()
        {
            if (Args != null && Args.Length > 0)
            {
                string evnLangName = "/LANG=";
                string starbyName = "/STARTBY=";
                foreach (string arg in Args)
                {
                    if (arg == "userunas")
                    {
                        DefineConfig.IsRunAsUNAS = true;
                    }
                    if (arg == "selfstart")
                    {
                        DefineConfig.IsSelfStart = true;
                    }
                    //这里找一下参数里有没有平台语言符号LANG
                    if (arg.Contains(evnLangName))
                    {
                        // Takes everything after the marker, so "/LANG= zh-cn " gives "zh-cn"
                        // after Trim; an empty value leaves SetUpBagLang unchanged.
                        int langIndex = arg.IndexOf(evnLangName);
                        string langString = langIndex >= 0 ? arg.Substring(langIndex + evnLangName.Length) : "";
                        langString = langString.Trim();
                        if (langString.Length > 0)
                        {
                            DefineConfig.SetUpBagLang = langString;
                        }
                    }
                    //StarBy zh-cn
                    if (arg.Contains(starbyName))
                    {
                        int ls = arg.IndexOf(starbyName);
                        string str = ls >= 0 ? arg.Substring(ls + starbyName.Length) : "";
                        // Case and surrounding spaces are ignored, so "/STARTBY= BySetup" also
                        // sets IsSetUpBag.
                        if (str.Trim().ToLower() == "bysetup")
                        {
                            DefineConfig.IsSetUpBag = true;
                        }
                    }
                    Console.WriteLine("arg:" + arg);
                }
            };
        }
        private static async void GetEnvironmet()
        {
            string? Architec = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE");
            if (Architec != null && Architec.Contains("64"))
            {
                DefineConfig.IsWindow64 = true;
            }
            // IntPtr.Size is 4 in a 32-bit process and 8 in a 64-bit one, so RunAS64 gives this
            // process's bitness, while IsWindow64 comes from the PROCESSOR_ARCHITECTURE variable.
            DefineConfig.RunAS64 = !(IntPtr.Size == 4);
            string machineName = Environment.MachineName;
            string userName = Environment.UserName;
            // For example, machine PC1 and user bob give "PC1_bob".
            DefineConfig.MachineAndUser = machineName + "_" + userName;
            Console.WriteLine("IsWindow64:" + DefineConfig.IsWindow64 + " is run as 64:" + DefineConfig.RunAS64);
        }

        /// <summary>
        /// 未捕获异常时写错日志回调方法
        /// </summary>
        /// <param name="ex"></param>
        static void HandleException(Exception? ex)
        {
            // ex is null when the AppDomain object is not an Exception; the interpolation below
            // then prints nothing after the header.
            if (ex is UnauthorizedAccessException)
            {
                MessageBox.Show("权限不足：" + ex.Message);
            }
            //保存日志上报
            string errorMsg = $"Unhandled Exception:\n{ex}";
            Dictionary<string, string> exMessage = new Dictionary<string, string>()
            {
                {"content",errorMsg+"\n \n" }
            };
            // Fire-and-forget: the report runs on the thread pool, and its result and errors are
            // discarded.
            _ = Task.Run(() => HttpServiceApi.ErrorReport(exMessage));
        }

        // 检查是否已有实例运行
        public static System.Diagnostics.Process GetRunningInstance()
        {
            var currentProcess = Process.GetCurrentProcess();
            var processes = Process.GetProcessesByName(currentProcess.ProcessName);
            foreach (var process in processes)
            {
                // Returns the first other process with the same process name, provided the
                // executing assembly's path, with slashes turned into backslashes, matches that
                // process's main module path.
                if (process.Id != currentProcess.Id && Assembly.GetExecutingAssembly().Location.Replace("/", "\\") == process.MainModule.FileName)
                {
                    return process;
                }
            }
            // Null when no other process with this name runs from the same executable path.
            return null;
        }
    }





}
