/*
 * A mutable class, not a struct, that holds download state; GameDownInfo fills one shared
 * instance, with IsInit marking that an API reply arrived and IsOk that the reply was usable.
 */
#nullable disable

namespace PcLancher
{
    internal class GameDownInfoStruct
    {
         public bool IsInit { get; set; }
         public bool IsOk { get; set; }
        public long TotalSize { get; set; }
        public  string DownfileMd5 { get; set; }
        public  string DownFileMeta { get; set; }
        public  string DownVersion { get; set; }
        public  string DownFileName { get; set; }
        public  string DownGameUrl { get; set; }
        public bool IsInstallIng { get; set; }   
    }
}
