/*
 * Brings another process's main window to the front, checking up to five times at 100 ms intervals
 * for the window to appear.
 */
using System.Diagnostics;
using System.Threading;
using System.Runtime.InteropServices;

namespace PcLancher
{
    public class ProcessHelper
    {
        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        public static void BringToFront(Process process)
        {
            if (process == null || process.HasExited) return;

            // Wait until the window is created
            int retries = 0;
            while (process.MainWindowHandle == IntPtr.Zero && retries++ < 5)
            {
                Thread.Sleep(100);
                // Refresh is needed because Process caches MainWindowHandle; without it, the loop
                // would see the first value every time.
                process.Refresh();
            }

            if (process.MainWindowHandle != IntPtr.Zero)
            {
                SetForegroundWindow(process.MainWindowHandle);
            }
        }
    }
}
