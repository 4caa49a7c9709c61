/*
 * Methods the web page calls on the launcher. The install, start, folder and uninstall actions
 * queue a report through DataUpload, then hand the work to GameInstallMain, UninstallMonitor or
 * Library. IsInit builds the page's start-up state from Init.initInfo and the download size and
 * answers with a JSON JsResponse. The class is COM-visible with a dual interface, so a script host
 * can call its public methods.
 */
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Net.NetworkInformation;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Windows.Forms;
using Newtonsoft.Json;

namespace PcLancher
{
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class JsCallForm
    {
        /// <summary>
        /// Envelope serialised back to the page; IsInit always sets Code to 0.
        /// </summary>
        public class JsResponse
        {
            public int Code { get; set; }
            public Object Data { get; set; }
            public string Language { get; set; }
            
        }
        
        /// <summary>
        /// Answers "state" -1 until Init has finished and the download total size is known; after
        /// that, state is initInfo.Step. Only Step 1 adds install type, progress and sizes from
        /// GameInstallMain, so Step 3 gives just the state and game_path.
        /// </summary>
        public async Task<string> IsInit()
        {
            Dictionary<string, Object> returnData = new Dictionary<string, Object>();
            returnData["state"] = -1;     //表示安裝初始化
            
            InitInfo gameInstallInfo = Init.initInfo;
            long totalSize = GameDownInfo.InitGameDownInfoData.TotalSize;
            // "lang" is always sent, even while state is still -1.
            string lang = LanguageManager.WhichCultrue("");
            returnData["lang"] =lang;
            Console.WriteLine($"isint init info:{JsonConvert.SerializeObject(gameInstallInfo)} totalSize:{totalSize}");
            // Both conditions are needed: IsInit true with a total size of 0 still reports -1.
            if (gameInstallInfo.IsInit == true && totalSize > 0)
            {
                Console.WriteLine($"isint gameInstallInfo.Step:{gameInstallInfo.Step}");
                if (gameInstallInfo.Step == 1)
                {
                    var (installtype, progress, cuSize, allsize) = await GameInstallMain.Instance.InstallGameInfoGetAsync();
                    returnData["install_type"] = installtype;
                    returnData["progress"] = progress;
                    returnData["has_down"] = cuSize;
                    returnData["all_size"] = allsize;

                }
                returnData["game_path"] = gameInstallInfo.DownForder;
                returnData["state"] = gameInstallInfo.Step;
            }
            
            JsResponse response = new JsResponse();
            response.Code = 0;
            response.Data = returnData;
            Console.WriteLine("response:" + JsonConvert.SerializeObject(returnData));
            return JsonConvert.SerializeObject(response);
        }

        /// <summary>
        /// Installs into the folder the user chose, or continues in the recorded one when folder is "".
        /// </summary>
        public async Task InstallGame(string folder)
        {
            if (!string.IsNullOrEmpty(folder))
            {
                // The chosen folder becomes the new base folder in the shared initInfo and in
                // DefineConfig before the download starts.
                new Init().SetDownForderBase(folder);
                DefineConfig.InstallGameDir = folder;
                DataUpload.AddSSReport(DataUpload.SSEvent.mj_pc_game_downloadpath, new Dictionary<string, object> { { "download_path", folder } });
            }
            // A fresh download UUID is created on each install call, before the next report is
            // queued.
            DefineConfig.DownLoadUUid = WindowsInfo.CreateUUid();
            DataUpload.AddSSReport(DataUpload.SSEvent.mj_pc_game_download, new Dictionary<string, object>());
            GameInstallMain.Instance.SetInWhichStep(2);
            // A null folder is passed on as "", the same as an empty one.
            await GameInstallMain.Instance.ToStartInstallGame(folder ?? "");
        }

        public void StopInstall()
        {
            GameInstallMain.Instance.StopInstall();
        }

        public async Task StartGame()
        {
            DataUpload.AddSSReport(DataUpload.SSEvent.mj_pc_game_start, new Dictionary<string, object>());
            await GameInstallMain.Instance.StartGame(GameInstallMain._theForm);
        }

        public void OpenGameFolder()
        {
            DataUpload.AddSSReport(DataUpload.SSEvent.mj_pc_find_game, new Dictionary<string, object>());
            GameInstallMain.Instance.FindGamePath();
        }

        /// <summary>
        /// After the user confirms, removes the game and starts the uninstaller, which ends the launcher.
        /// </summary>
        public void UninstallGame()
        {
            DataUpload.AddSSReport(DataUpload.SSEvent.mj_pc_game_uninstall, new Dictionary<string, object>());
            // A null form, or any answer other than true, cancels before anything is deleted; the
            // uninstall report is still queued first.
            if (GameInstallMain._theForm?.UninstallConfirmPop() != true)
            {
                return;
            }
            DataUpload.AddSSReport(DataUpload.SSEvent.mj_pc_uninstall_conform, new Dictionary<string, object>());
            // The uninstaller starts only when RemoveGame succeeded; on failure, RemoveGame has
            // already shown the error.
            if (RemoveGame())
            {
                // The path is resolved against the launcher's base directory, and the uninstaller
                // gets the short language code, such as "en" or "ja", from WhichBigCatCultrue.
                string uninstallExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, DefineConfig.GetUninstallExe());
                new UninstallMonitor().StartUninstall(uninstallExe, LanguageManager.WhichBigCatCultrue());
            }
        }

        /// <summary>
        /// The game's folder and registry key, its saved-data key and the page cache; false, after
        /// telling the user why, when the folder could not be removed.
        /// </summary>
        internal bool RemoveGame()
        {
            GameInstallInfo gameInstallInfo = new GameInstallInfo();
            string company = gameInstallInfo.GameGameCompanyName();
            string product = gameInstallInfo.GameGameProductName();
            UninstallMonitor monitor = new UninstallMonitor();
            var (issuccess, errortype, errmsg) = monitor.DeleteGamePath();
            if (!issuccess)
            {
                GameInstallMain._theForm?.UninstallErrorPop(errortype, errmsg);
                return false;
            }
            // Registry cleanup is skipped when either name is missing, but the page cache is still
            // cleared.
            if (!string.IsNullOrEmpty(company) && !string.IsNullOrEmpty(product))
            {
                new Library().RemoveGameCacheDataRegistryDir(company, product);
            }
            monitor.DeleteWebviewCache();
            return true;
        }

        public void SetLanguage(string lang)
        {
            // The page's code is normalised first, so "ja" or "JA-jp" becomes "ja-JP" and anything
            // unknown becomes "en-US", before it is saved to the registry and applied.
            string culture = LanguageManager.WhichCultrue(lang);
            new Library().SetLancherLangRegistry(culture);
            LanguageManager.SetCulture(new System.Globalization.CultureInfo(culture));
        }

        public string GetText(string key)
        {
            // Returns "" instead of null when the resource key is missing.
            return LanguageManager.GetString(key) ?? "";
        }
    }
}
