/*
 * Works out where the game stands when the launcher starts and records it in the shared static
 * initInfo. Step is 3 when the recorded game executable exists, 1 when the install folder and its
 * game-name subfolder exist, and 0 otherwise; IsInit is set true once a Step is chosen.
 * GetInitInfo clears IsInit and runs InitLancher. The setters let other code overwrite single
 * fields of the same shared record, which JsCallForm.IsInit reads.
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace PcLancher
{
    class Init
    {
        /// <summary>
        /// One shared record for the whole process; Init objects created just to call the setters
        /// all write into this same instance.
        /// </summary>
        public static readonly InitInfo initInfo= new InitInfo() { IsInit = false };

        public async void GetInitInfo()
        {
            // Cleared first, so a reader polling IsInit sees false until InitLancher picks a step.
            initInfo.IsInit = false;
            InitLancher();
        }

        public void SetDownForder(String forderStr)
        {
            initInfo.DownForder = forderStr;
        }

        public void SetDownForderBase(String forderStr)
        {
            initInfo.DownForderBase = forderStr;
        }

        public void SetGameExeFile(string gameExeFile)
        {
            initInfo.GameExeFile = gameExeFile;
        }

        public void SetUnzipGameDir(string unzipGameDir)
        {
            initInfo.UnzipGameDir = unzipGameDir;
        }
        public void SetGameCompanyName(string gameCompanyName)
        {
            initInfo.GameCompanyName = gameCompanyName;
        }
        public void SetGameProductName(string gameProductName)
        {
            initInfo.GameProductName = gameProductName;
        }
        public void SetGameZipFormat(string format)
        {
            initInfo.GameZipExtention = format;
        }
        public void SeGameFullExeFile(String gameFullExeFile)
        {
            initInfo.GameFullExeFile = gameFullExeFile;
        }

        public async void InitLancher()
        {
            GameInstallInfo gameInstallInfo = new GameInstallInfo();
            gameInstallInfo.GameInstallTime();

            string gameDownPath = gameInstallInfo.GameStarPath();
            string gameInstallPath =  gameInstallInfo.GameInstallPath();
            LanguageManager.WhichCultrue("");
            Console.WriteLine("lancher get gameInstallPath:" + gameInstallPath);
            // A recorded executable path that still exists on disk wins over the folder checks;
            // for example, a present exe gives Step 3 without gameInstallPath being checked.
            if (gameDownPath != null && gameDownPath != "" && File.Exists(gameDownPath))
            {
                initInfo.GameFullExeFile = gameDownPath;
                initInfo.DownForder = gameInstallPath;
                initInfo.Step = 3;
                initInfo.IsInit = true;
            }
            else
            {
                // Directory.Exists returns false for a null path, so the logging below does not
                // throw.
                if (string.IsNullOrEmpty(gameInstallPath) || !Directory.Exists(gameInstallPath))
                {
                    Console.WriteLine($"lancher get gameInstallPath2:{gameInstallPath} {Directory.Exists(gameInstallPath)}");
                    initInfo.Step = 0;
                    initInfo.IsInit = true;
                    return;
                }
                string gameName = DefineConfig.GetGameName();
                // Step 1 needs both the install path and its game-name subfolder to exist; if only
                // the base folder is present, the result is Step 0.
                string downForderStr = Path.Combine(gameInstallPath, gameName);
                if (string.IsNullOrEmpty(downForderStr) || !Directory.Exists(downForderStr))
                {
                    Console.WriteLine($"lancher get gameInstallPath2:{downForderStr} {Directory.Exists(downForderStr)}");
                    initInfo.Step = 0;
                    initInfo.IsInit = true;
                    return;
                }

                Init init = new Init();
                init.SetDownForder(downForderStr);
                initInfo.DownForderBase = gameInstallPath;
                initInfo.DownForder = downForderStr;
                initInfo.Step = 1;
                initInfo.IsInit = true;
                // Serialised after all fields are set, so the log shows the final Step 1 record.
                Console.WriteLine("lancher get init info:" + JsonConvert.SerializeObject(initInfo));

            }
        }
    }
    /// <summary>
    /// Launcher state written by Init and read by JsCallForm.IsInit, which sends Step to the page
    /// as "state".
    /// </summary>
    public class InitInfo
    {
        public bool IsInit { get; set; }
        public int LastTime { get; set; }
        public int Step { get; set; }

        public string GameExeFile { get; set; }
        public string GameFullExeFile { get; set; }
        public string DownGameUrl { get; set; }
        public string DownForder { get; set; }
        public string UnzipGameDir { get; set; }
        public string DownForderBase { get; set; }
        public string GameCompanyName { get; set; }
        public string GameProductName { get; set; }
        public string WhichLang { get; set; }

        public string GameZipExtention { get; set; }
    }
}
