/*
 * Hands uninstalling over to a separate elevated uninstaller, and removes the game's files and
 * registration. StartUninstall launches the uninstaller with this process's id, the language and a
 * source type, then asks the launcher's message loops to end. DeleteGamePath deletes the game
 * folder under the install path and removes the registry entry only after that succeeds.
 * DeleteDirectory returns a tuple of a success flag, an error kind ("Access", "process_running",
 * "Exception") and a message. DeleteWebviewCache reuses DeleteDirectory in a mode that leaves
 * locked files in place.
 */
using System;
using System.Diagnostics;
using System.Security.Principal;

namespace PcLancher
{
    /// <summary>
    /// 卸载包带进度条启动修正卸载
    /// </summary>
    public class UninstallMonitor
    {
        /// <summary>
        /// Kept as a field so the Exited handler and the HasExited check refer to the launched
        /// uninstaller.
        /// </summary>
        private Process _uninstallProcess;
        private bool _uninstallStarted;

        public bool StartUninstall(string uninstallExePath,string language="en")
        {
            try
            {
                int processId = Process.GetCurrentProcess().Id;
                // The "runas" verb needs UseShellExecute set to true and makes Windows ask for
                // elevation; a refusal surfaces as Win32Exception 1223 below. processId passes
                // this launcher's id to the uninstaller.
                _uninstallProcess = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = uninstallExePath,
                        UseShellExecute = true,
                        Arguments = $"--from_type=game_lancher --lang={language} --processId={processId}",
                        WindowStyle = ProcessWindowStyle.Normal,
                        Verb = "runas"//win 虚拟权限(提权符号)
                    },
                    EnableRaisingEvents = true // 启用进程退出通知
                };
                Console.WriteLine("unstall param:--from_type=game_lancher --lang=" + language);
                // Raised only because EnableRaisingEvents is set; it ends the current message loop
                // once the uninstaller closes.
                _uninstallProcess.Exited += (sender, e) =>
                {
                    if (_uninstallStarted)
                    {
                        Application.ExitThread(); 
                    }
                };

                _uninstallStarted = _uninstallProcess.Start();

                if (_uninstallStarted)
                {
                    // Application.Exit asks every message loop to close but does not stop this
                    // method, which still returns below.
                    Application.Exit();
                }

                // True while the uninstaller is still running at the moment of the check.
                return !_uninstallProcess.HasExited;
            }
            catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
            {
                // 用户取消管理员权限请求 (错误码1223)
                Console.WriteLine("UninstallMonitor:用户提权失败");
                return false;
            }
            catch (Exception ex)
            {
                // 其他异常处理
                Console.WriteLine("UninstallMonitor:"+ex.Message);
                return false;
            }
        }
        public (bool issuccess, string errortype, string errmsg) DeleteGamePath()
        {
            GameInstallInfo gameInstallInfo = new GameInstallInfo();
            //我们得加上游戏名称~不然下载器会搞不清状况~
            string gameIntallPath = gameInstallInfo.GameInstallPath();
            string gameName = DefineConfig.GetGameName();
            // A missing install folder counts as success, since there is nothing to delete.
            if (string.IsNullOrEmpty(gameIntallPath) || !Directory.Exists(gameIntallPath))
            {
                return (true, "", "没有创建游戏目录");
            }
            string gameFullPath = Path.Combine(gameIntallPath, gameName);
            var delRet = DeleteDirectory(gameFullPath);
            if (!delRet.issuccess)
            {
                Console.WriteLine("删除失败");
                // && binds tighter than ||, so this reads: process_running, or Access while
                // running as administrator. For example, "Access" with admin rights is reported as
                // "process_running", while "Access" without them stays "Access".
                if (delRet.errortype=="process_running" || delRet.errortype == "Access" && PermissionChecker.IsAdmin())
                {
                    delRet.errortype = "process_running";
                }
                return delRet;
            }
           
            Console.WriteLine("lancher get gameInstallPath:" + gameFullPath);
            // Runs only when the folder delete succeeded; its result is logged but does not change
            // what is returned.
            var (success, error) = new Library().RemoveRegistryDir();
            if (success)
            {

                Console.WriteLine("游戏注册移除成功");
            }


            return delRet;
        }
        /// <summary>
        /// 判断文件是否被锁定
        /// </summary>
        /// <param name="filePath">文件路径</param>
        /// <returns>true: 被锁定, false: 未被锁定</returns>

        public static bool IsFileLocked(string filePath)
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
        /// <summary>
        /// 强制删除文件夹（暴力递归删除）
        /// </summary>
        /// <param name="targetDir">目标文件夹路径</param>
        public static (bool issuccess, string errortype, string errmsg) DeleteDirectory(string targetDir,bool isLockExtra=false)
        {

            try
            {
                // A missing folder reports success with errortype "not exsits", so callers that
                // check issuccess treat it as deleted.
                if (!Directory.Exists(targetDir))
                    return (true, "not exsits", "目录已删除");

                // 删除文件夹内所有文件（包括只读）
                foreach (string file in Directory.GetFiles(targetDir, "*", SearchOption.AllDirectories))
                {
                    // With isLockExtra false every file is deleted; with it true, ".lock" files
                    // and files that cannot be opened exclusively are left in place. Clearing the
                    // attributes first lets read-only files be deleted.
                    if (!isLockExtra || ( !file.EndsWith(".lock")&&!IsFileLocked(file)))
                    {
                        File.SetAttributes(file, FileAttributes.Normal);
                        File.Delete(file);
                    }

                }

                // 删除所有子文件夹（后序遍历确保空文件夹）
                foreach (string dir in Directory.GetDirectories(targetDir))
                {
                    // Subfolder results are ignored; a subfolder that keeps files makes the
                    // non-recursive delete of this folder fail, which lands in one of the catches.
                    DeleteDirectory(dir, isLockExtra);
                }

                // 删除根目录
                Directory.Delete(targetDir, false);
                return (true, "", "");
            }
            catch (UnauthorizedAccessException ex)
            {
                // 权限问题时尝试提权操作
                Console.WriteLine("权限不足: " + ex.Message);
                return (false, "Access", "权限不足");
            }
            catch (IOException ioex) when ((ioex.HResult & 0xFFFF) == 32)
            {
                // 进程占用特征码32
                return (false, "process_running", "文件进程被占用");

            }
            catch (Exception ex)
            {
                Console.WriteLine("错误: " + ex.Message);
                return (false, "Exception", ex.Message);
            }

        }


        public void DeleteWebviewCache()
        {
            var webView2 = new WebView2Optimizer();
            string cachePath = webView2.GetCachePath();
            // Runs in locked-file mode, so files held open stay behind, and when any do the final
            // folder delete fails; the result is not checked.
            DeleteDirectory(cachePath, true);
           
        }
    }
}
