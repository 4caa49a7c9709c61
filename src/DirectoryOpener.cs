/*
 * Opens Windows Explorer at a path with the item selected. On Windows 6 and later it builds an ID
 * list from the path and passes it to SHOpenFolderAndSelectItems. It falls back to starting
 * explorer.exe with /select when the version is older or the path gives no ID list.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace PcLancher
{
    class DirectoryOpener
    {
        [DllImport("shell32.dll")]
        private static extern int SHOpenFolderAndSelectItems(IntPtr pidlFolder, uint cidl, IntPtr[] apidl, uint dwFlags);

        [DllImport("shell32.dll")]
        private static extern void ILFree(IntPtr pidl);

        [DllImport("shell32.dll")]
        private static extern IntPtr ILCreateFromPath(string pszPath);

        public static void OpenFolder(string path)
        {
            if (Environment.OSVersion.Version.Major >= 6) // Vista or higher
            {
                IntPtr pidl = ILCreateFromPath(path);
                if (pidl != IntPtr.Zero)
                {
                    try
                    {
                        // With a child count of 0, the single ID list names the item itself, so
                        // its folder opens with the item selected.
                        SHOpenFolderAndSelectItems(pidl, 0, null, 0);
                    }
                    finally
                    {
                        // The ID list is freed in finally, so it is released even if the shell
                        // call throws.
                        ILFree(pidl);
                    }
                    return;
                }
            }

            ProcessStartInfo startInfo = new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = "/select,\"" + path + "\"",
                UseShellExecute = true
            };
            Process.Start(startInfo);
        }
    }
}
