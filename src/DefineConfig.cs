/*
 * Static, process-wide settings that the rest of the launcher reads and writes. IntGetGameInfo
 * loads the "Game" section of conf.ini from the application's base directory. It overwrites the
 * game id and name, the analytics app id, the test flag and the channel. In test mode it also
 * points ApiHost at the test host. GetInstallGameApi builds its request from ApiHost and GameId,
 * so it returns the configured values only after IntGetGameInfo has run. DataUpload.RePortEvent
 * reads many of the public fields here when it builds each event.
 */
using System.Web;
using Newtonsoft.Json;
namespace PcLancher
{
    internal class DefineConfig
    {
        public static string[] AllArgs;

        public static bool IsSelfStart = false;

        public static void IntGetGameInfo()
        {
            string iniFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "conf.ini");
            Ini iniFile = new Ini(iniFilePath);
            // A missing key gives null, which is turned into an empty string.
            GameId = iniFile.ReadValue("Game", "GameId") ?? "";
            GameName = iniFile.ReadValue("Game", "GameName") ?? "";
            // SSAppId is replaced only when the ini value is present and non-empty; otherwise the
            // field keeps the value it had before.
            SSAppId = iniFile.ReadValue("Game", "SSAppId") is { } s && s != "" ? s : SSAppId;
            // Test mode turns on only when the value is exactly "9999"; any other text, or a
            // missing key, leaves it off.
            isTest = iniFile.ReadValue("Game", "IsTest") == "9999";
            if (DefineConfig.isTest)
            {
                // Nothing here switches ApiHost back, so once test mode has set the test host,
                // that host stays for the rest of the process.
                DefineConfig.ApiHost = DefineConfig.ApiHostTest;
            }
            ChannelId = iniFile.ReadValue("Game", "ChannelId") ?? "";
            Console.WriteLine($"IntGetGameInfo func:{DefineConfig.isTest} {DefineConfig.ApiHost}");
            Console.WriteLine($"int get gameId:{GameId} GameName:{GameName} SSAppId:{SSAppId}");
        }

        public static string GameId = "";
        public static string GameName = "";
        public static string CompantName = "Examplesoft";
        public static string SSAppId = "YOUR_SS_APP_ID";
        public static bool isTest = false;
        public static string BuddleID = "";                 //bundleid
        public static string ChannelId = "";


        public static bool IsConsoleWrite = true;
        public static int ConsoleLevel = 0;           //windows 弹窗的不输出到控制台
        public static bool ISMessageBoxError = false;       //弹出错误，用来判断如果是级别错误的情况下弹出级别高的日志
        public static string StartType = "";                //手动打开的程序

        #region 数数的一些参数定义
        public static string SSUrl = "https://analytics.launcher.example/logbus";
        #endregion

        public static string GetGameId()
        {

            return GameId;
        }
        public static string GetGameName()
        {
            return GameName;
        }
        public static string GetCompantName()
        {
            return CompantName;
        }

        #region //后台接口参数
        #region //http测试域名参数
        public static string HttpServerApiUrl = "/adjust/testipv6";
        public static string ApiHost = "http://api.launcher.example";
        private static readonly string ApiHostTest = "http://pre-api.launcher.example";
        private static readonly string GetGameInfoUrl = "/v1.0/install/game";
        private static readonly string uninstallExe = "uninst.exe";
        #endregion
        #region //获取应用启动的配置文件信息
        /// <summary>
        /// Every call logs the test flag and the host before returning ApiHost.
        /// </summary>
        public static string GetApiHost()
        {
            Console.WriteLine($"isTest:{DefineConfig.isTest} ");
            Console.WriteLine("GetApiHost func ApiHost:" + ApiHost);
            return DefineConfig.ApiHost;
        }
        public static string GetInstallGameApi()
        {
            string retStr = GetApiHost();
            // The URL is host, then path, then a query holding the game id and the current
            // timestamp. With GameId "12" it ends in "/v1.0/install/game?game_id=12&time="
            // followed by the timestamp. GameId is added as written, without encoding.
            return retStr + GetGameInfoUrl + "?game_id=" + GetGameId() + "&time=" + WindowsInfo.GetTimeStamp();
        }

        public static string GetUninstallExe()
        {
            return uninstallExe;
        }
        #endregion
        #endregion
        #region//三方归因参数定义

        public static string GClidId = "";
        public static string Os = "";
        public static string OsDetail = "";
        public static string DeviceUUid = "";
        /// <summary>
        /// RePortEvent does not read this field; it reads GClidId for the gclid property.
        /// </summary>
        public static string shortGClidId = "";

        /// <summary>
        /// This value is used as the analytics distinct id and is also the first part of
        /// eventIdGet.
        /// </summary>
        public static string ReportUUID = "";
        #endregion

        public static bool IsRunAsUNAS = false;         //是否是管理员方式运行
        public static bool IsWindow64 = true;          //是否是64位操作系统
        public static bool RunAS64 = true;             //是否是64位启动器
        public static string NetframworkVersion = "";   //netframwork 的版本
        public static string WinformVersion = "";       //窗口版本
        public static string MachineInfo = "";          //机器信息
        public static string InstallGameDir = "";       //安装的路径
        public static string CreateShortDir = "";       //是否创建快捷方式目录
        public static string CreateShortBy = "";        //1全勾选，2桌面勾选，3开打菜单栏目
        public static bool IsSetUpBag = false;          //是否是升级包
        public static string SetUpBagLang = "";         //升级包语言
        public static string SetUpFileDir = "";           //安装目录
        public static string SetUpFile = "";            //安装包名字


        public static string MachineAndUser = "";           //系统名称+用户名称
        public static string DownLoadUUid = "";               //启动器下载的每个游戏的uuid
    }
}
