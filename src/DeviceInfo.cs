/*
 * Helpers for the free space on the drive that holds a path and for turning a byte count into a
 * short size string in M or G.
 */
using System.IO;
using System.Management;
namespace PcLancher
{
    class DeviceInfo
    {
        /// <summary>
        /// 获取盘空间数
        /// </summary>
        /// <param name="pathStr"></param>
        /// <returns></returns>
        public long WindowsForderFreeSpace(string pathStr)
        {
            // "D:\Games" gives "D:". A relative path has an empty root, so it matches no drive.
            string targetDrive = Path.GetPathRoot(pathStr).TrimEnd('\\').ToUpper();
            // The result stays -1 when no drive matches or the matching drive throws, for example
            // when it is not ready.
            long freeSpace = -1;
            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                try
                {
                    if (targetDrive != "" && targetDrive == drive.Name.ToUpper().TrimEnd('\\'))
                    {
                        freeSpace = drive.AvailableFreeSpace;
                    }
                }
                catch (Exception ex)
                {
                    // 处理可能出现的异常，如驱动器未准备好
                }
            }
            return freeSpace;
        }
        public string TurnByteToWhichUnit(Int64 originSpace, int isUp = 1)
        {
            // For 1610612736 bytes: 1536 MB is more than 1024, so 1.5 G, ceil(150)/100 gives
            // "1.5G". For 500 MB plus one byte, the M value rounds up to "501M". Values round up
            // in both units, and isUp is never read.
            double freeSpace = originSpace / 1024.0 / 1024.0;
            string theUnit = "M";

            if (freeSpace > 1024)
            {
                freeSpace = originSpace / 1024.0 / 1024.0 / 1024.0;
                theUnit = "G";
            }
            double retSpace = Math.Ceiling(freeSpace);
            if (theUnit == "G")
            {
                retSpace = Math.Ceiling(freeSpace * 100) / 100.0;
                return $"{retSpace}{theUnit}";
            }
            return ($"{(int)retSpace}{theUnit}");
        }
    }
}
