/*
 * Holds one shared download-progress record. The static DownProcessInfo instance is created once,
 * and every GameInstallStep object hands back that same reference, so a change made through any
 * caller is seen by all.
 */
using System;

namespace PcLancher
{
    class GameInstallStep
    {
        /// <summary>
        /// Static and readonly, so the reference itself never changes, but any holder can still
        /// overwrite its settable properties.
        /// </summary>
        public static readonly DownProcessInfo gameDownProcessInfo = new DownProcessInfo();
        public DownProcessInfo GetGameInfoInstallStep()
        {
            return gameDownProcessInfo;
        }
    }
    public class DownProcessInfo
    {
        public int Error { get; set; }
        public long CurrentSize { get; set; }

         
        public bool IsInit { get; set; }
        public long TotalSize { get; set; }
        public int Progress { get; set; }
        public int LastTime { get; set; }
        public int Time { get; set; }
        public int Step { get; set; }
        public long TimeBegin { get; set; }

        public string DownfileMd5 { get; set; }
        public string DownForder { get; set; }  //遊戲下載目錄下
        public string DownVersion { get; set; }
        public string DownFileName { get; set; }
        public string DownRealFile { get; set; }
        public string TrunkForder { get; set; }
        public string GameExeFile { get; set; }
        public string GameFullExeFile { get; set; }
        public string DownGameUrl { get; set; }
    }
}
