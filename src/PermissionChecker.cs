/*
 * Checks for administrator rights and for write access to a path, and relaunches the launcher
 * elevated through the shell's runas verb.
 */
using System.Diagnostics;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Windows.Forms;
namespace PcLancher
{
    public static class PermissionChecker
    {
        // 檢查是否以管理員權限運行
        public static bool IsAdmin()
        {
            using var identity = WindowsIdentity.GetCurrent();
            var principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }
        // 檢查目錄/檔案寫入權限
        public static bool CanWriteToPath(string path)
        {
            try
            {
                // 嘗試創建臨時文件測試權限
                if (File.Exists(path))
                {
                    // An existing file is tested by opening it for append; nothing is written, so
                    // its content is unchanged.
                    using (File.Open(path, FileMode.Append)) { }
                }
                else
                {
                    // Otherwise path is treated as a directory, and a temporary file is created
                    // with DeleteOnClose, so it is removed on dispose. Exceptions other than
                    // UnauthorizedAccessException, such as a missing directory, reach the caller.
                    using (File.Create(Path.Combine(path, "test.tmp"), 1, FileOptions.DeleteOnClose)) { }
                }
                return true;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }
        // 以管理員重啟應用
        public static void RestartAsAdmin()
        {
            ProcessStartInfo startInfo = new ProcessStartInfo
            {
                FileName = Application.ExecutablePath,
                Arguments = "userunas", // 讓新實例在舊實例仍持有互斥鎖時也能啟動
                UseShellExecute = true,
                Verb = "runas" // 觸發 UAC
            };

            // If the UAC prompt is refused, Process.Start throws and Exit is not reached;
            // otherwise this instance exits at once.
            Process.Start(startInfo);
            Application.Exit();
        }
    }

}
