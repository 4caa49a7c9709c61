/*
 * Manages the WebView2 runtime for the launcher. It checks whether the runtime is installed,
 * downloads and silently installs it when needed, pre-creates a shared CoreWebView2Environment,
 * and trims the browser cache. The cache folder is a static path under the user's local
 * application data, keyed by the game name, and is shared by PreinitializeAsync, CleanupCache and
 * UninstallMonitor's cache removal. The environment is kept in a static field so other code can
 * reuse it once creation finishes.
 */
using Microsoft.Web.WebView2.Core;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using static System.Windows.Forms.VisualStyles.VisualStyleElement;

namespace PcLancher
{
    public class WebView2Optimizer
    {

        public static CoreWebView2Environment webview2Env = null;
        //环境变量=预加载的环境信息


        public static WebView2Optimizer Instance; // 声明静态实例变量
        private const string WEBVIEW2_URL = "https://go.microsoft.com/fwlink/p/?LinkId=2124703"; // WebView2 运行时下载地址
        
        //官网下载地址 WebView2 Web 清单安装程序
        public static string InstallWebview2RuntimeUrl = "https://developer.microsoft.com/microsoft-edge/webview2/";
        private const string INSTALLER_NAME = "MicrosoftEdgeWebView2RuntimeInstaller.exe";
        /// <summary>
        /// Computed once when the type is first used, so the game name DefineConfig gives at that
        /// moment fixes the folder, e.g. &lt;LocalAppData&gt;\pclancher\&lt;game&gt;\WebView2Cache.
        /// </summary>
        public static string cachePath = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "pclancher",DefineConfig.GetGameName(),"WebView2Cache");


        public WebView2Optimizer()
        {
            // Each construction replaces Instance, so it refers to the most recently created
            // object.
            Instance = this; // 在构造函数中赋值
        }
        public string GetCachePath()
        {
            return cachePath;
        }

       
        //预加载会中断安装过程
        public static async void PreinitializeAsync()
        {
            // Being async void, this cannot be awaited; callers can only see webview2Env become
            // non-null, and on failure the field keeps its previous value.
            Console.WriteLine("cachePath:" + cachePath);
            try
            {

                // A null browser folder uses the installed runtime, and cachePath becomes the user
                // data folder. The arguments cap the disk cache at 100000000 bytes and fix the
                // scale factor at 1.
                webview2Env = await CoreWebView2Environment.CreateAsync(null, cachePath
                    , new CoreWebView2EnvironmentOptions
                    {

                        AdditionalBrowserArguments= "--disk-cache-size=100000000 --force-device-scale-factor=1 --disable-features=msHighDpiScaling"
                    }
                    );
                Console.WriteLine($"webview2Env:{webview2Env}");
            }
            catch (Exception ex)
            {
                Console.WriteLine("webview2Env create error:" + ex.Message + " " + ex.StackTrace);
            }


        }
        /// <summary>
        /// 检查WebView2 Runtime是否存在
        /// </summary>
        /// <returns></returns>
        public static bool IsWebView2RuntimeInstalled()
        {
            try
            {
                string version = CoreWebView2Environment.GetAvailableBrowserVersionString();
                // Any exception, such as when no runtime is present, counts as not installed.
                return !string.IsNullOrEmpty(version);
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// 下载并执行安装程序
        /// </summary>
        /// <returns></returns>
        public static async Task InstallWebView2Runtime()
        {
            try
            {
                // 下载安装程序
                var tempPath = Path.GetTempPath();
                // The file name in the temp folder is fixed, so a previous download is
                // overwritten.
                string installerPath = Path.Combine(tempPath, INSTALLER_NAME);

                using (var client = new WebClient())
                {
                    // 显示下载进度
                    client.DownloadProgressChanged += (s, e) =>
                    {
                        Console.WriteLine($"下载进度: {e.ProgressPercentage}%");
                    };

                    await client.DownloadFileTaskAsync(new Uri(WEBVIEW2_URL), installerPath);
                    Console.WriteLine("下载完成");

                    // 安装运行时
                    var startInfo = new ProcessStartInfo
                    {
                        FileName = installerPath,
                        Arguments = "/silent /install",
                        UseShellExecute = true,
                        Verb = "runas" // 请求管理员权限
                    };

                    var process = new Process { StartInfo = startInfo };
                    process.Start();
                    Console.WriteLine("开始安装");
                    // Blocks the calling thread until the elevated installer exits; the
                    // installer's exit code is not read.
                    process.WaitForExit();
                    Console.WriteLine("内部安装完成");

                }

            }
            catch (Exception ex)
            {
                // Errors are shown to the user and swallowed, so the returned task completes
                // normally even when the install failed.
                System.Windows.Forms.MessageBox.Show("安装失败: " + ex.Message, "错误",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Error);
            }
        }
        public void CleanupCache()
        {
            try
            {
                int fileNum = 0;
                
                // Only files are removed and folders stay; a missing cache folder just reports
                // zero deleted files.
                if (Directory.Exists(cachePath))
                {
                    foreach (var file in Directory.GetFiles(cachePath, "*", SearchOption.AllDirectories))
                    {
                        //.lock
                        if (!file.EndsWith(".lock")&& !IsFileLocked(file))
                        {
                            File.Delete(file);
                            fileNum++;

                        }
                        
                    }
                }
              
                Console.WriteLine($"清理成功: deleteFilenum:{fileNum}");


            }
            catch (Exception ex)
            {
                // An exception stops the loop partway and leaves the files not yet visited in
                // place.
                Console.WriteLine("清理失败: " + ex.Message);
            }
        }



        /// <summary>
        /// Exclusive-open test: any IOException, including one for a missing file, is treated as
        /// locked.
        /// </summary>
        private bool IsFileLocked(string filePath)
        {
            try
            {
                // 尝试以独占模式打开文件(ReadWrite权限，None共享模式)
                using (FileStream stream = File.Open(filePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                    // 文件成功打开，说明未被其他进程锁定
                    return false;
                }
            }
            catch (IOException)
            {
                // 打开失败，文件可能被锁定或不存在
                return true;
            }
        }
        
    }




}
