using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Net.NetworkInformation;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Windows.Forms;
using Newtonsoft.Json;

namespace PcLancher
{
    /// <summary>
    /// COM-visible so the embedded page can call these methods through the host object.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class JsCallForm
    {
        public class JsResponse
        {
            public int Code { get; set; }
            public Object Data { get; set; }
            public string Language { get; set; }
            
        }
        
        /// <summary>
        /// Returns a JSON JsResponse. state stays -1 until init has finished and a download total
        /// size above zero is known; after that state is the Step, and Step 1 adds install progress
        /// fields.
        /// </summary>
        public async Task<string> IsInit()
        {
            Dictionary<string, Object> returnData = new Dictionary<string, Object>();
            returnData["state"] = -1;     //表示安裝初始化
            
            InitInfo gameInstallInfo = Init.initInfo;
            long totalSize = GameDownInfo.InitGameDownInfoData.TotalSize;
            string lang = LanguageManager.WhichCultrue("");
            returnData["lang"] =lang;
            Console.WriteLine($"isint init info:{JsonConvert.SerializeObject(gameInstallInfo)} totalSize:{totalSize}");
            // totalSize above zero shows the download info has loaded; until then the page sees
            // state -1.
            if (gameInstallInfo.IsInit == true && totalSize > 0f)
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
    }
}
