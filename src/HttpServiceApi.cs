/*
 * Sends the launcher's HTTP traffic: GET lookups for install info and a long click id, and
 * form-encoded POST reports. AddDataReport queues event reports in the locked ReportServerData
 * dictionary, and a background thread started by ToStartSSreportThread drains it every 200 ms
 * through ReportData. Only the launcher-close event is posted at once, on the caller's thread.
 * Each report body gets the common device and build fields from DefineConfig through
 * AddConmmenParam, and every URL starts with DefineConfig.ApiHost. GET failures come back as empty
 * strings and POST failures as null, after logging.
 */
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using System.Net.Http;
using Newtonsoft.Json;
using static PcLancher.DataUpload;

namespace PcLancher
{
    public class HttpServiceApi
    {
        /// <summary>
        /// Set by the constructor to the most recently created object; every other member here is
        /// static, so this is the only per-instance state.
        /// </summary>
        public static HttpServiceApi Instance;
        public HttpServiceApi()
        {
            Instance = this;
        }
        /// <summary>
        /// Action paths appended to the host. ErrorMsgAction is joined straight to ApiHost; the
        /// others come after HttpServerApiUrl.
        /// </summary>
        private static string DownGameAction = "/install/game";
        private static string GetLongGclid = "/gclid";
        private static string ErrorMsgAction = "/v1.0/errormsg";
        private static string DataReportAction = "/data/receive";
        private static string GadsReportAction = "/gads";
        /// <summary>
        /// Queue of pending reports keyed by a fresh UUID; it is a plain Dictionary, locked while
        /// used, filled by callers and drained by the ServerDataReport thread.
        /// </summary>
        static public Dictionary<string, DataUpload.ReportEventPush> ReportServerData = new Dictionary<string, DataUpload.ReportEventPush>();

        /// <summary>
        /// GadsReport sends the member name, through ToString, as the "type" field, so renaming a
        /// member changes what the server receives; the numbers are never sent.
        /// </summary>
        public enum GCEvent
        {
            GG_open_downloader = 0,
            GG_start_download_exe = 1,
            GG_fail_download_exe = 2,
            GG_success_download_exe = 3,
            GG_start_extract_exe = 4,
            GG_fail_extract_exe = 5,
            GG_success_extract_exe = 6,
        }   // 限定類型
        /// <summary>
        /// Retries only when an exception is thrown, sleeping 3 seconds between tries, three tries
        /// at most; a null response, a non-"0" error or a normal return ends the loop after one pass.
        /// </summary>
        public static void GetLongGclidFunc(string shortGclid ="")
        {
            // Counts tries, so the third thrown exception ends the loop instead of sleeping again.
            int errorCnt = 0;
            while (true)
            {
                errorCnt++;
                try
                {
                    string gameId = DefineConfig.GameId;
                    string buddle = DefineConfig.BuddleID;
                    // The time stamp is taken on each try, so a retried request carries a fresh
                    // time value.
                    string url = DefineConfig.ApiHost + DefineConfig.HttpServerApiUrl+ GetLongGclid + "?game_id="+ gameId.ToString() + "&bundle="+ buddle + "&time=" + WindowsInfo.GetTimeStamp().ToString()+"&type=1&gvalue="+ shortGclid;
                    // An unreachable server yields "", which passes the null test and makes
                    // JObject.Parse throw, so network failures are still retried through the
                    // catch.
                    string gameInfo = HttpServiceApi.GetHttpResponse(url, 5000);
                    if(gameInfo != null)
                    {
                        JObject jObject = JObject.Parse(gameInfo);
                        // Only an "error" field equal to the string "0" counts as success; a
                        // missing field becomes "" and ends the loop without setting GClidId.
                        if((jObject?["error"]?.ToString() ?? "") == "0")
                        {
                            JToken? url_arr = jObject?["data"] ?? "";
                            if (url_arr != null)
                            {
                                // Every report sends GClidId as its "gclid" field through
                                // AddConmmenParam, so it must be set before the GG_open_downloader
                                // report below is built.
                                DefineConfig.GClidId = url_arr["gvalue"]?.ToString() ?? "";
                                GadsReport(GCEvent.GG_open_downloader);
                            }
                        }
                    }
                    break;
                }catch(Exception er)
                {
                    // The loop stops when errorCnt reaches 3. Earlier failures wait 3 seconds, so
                    // the worst case is two 3-second waits plus up to three 5-second request
                    // timeouts.
                    if (errorCnt >= 3)
                    {
                        break;
                    }
                    Thread.Sleep(3000);
                    continue;
                }
            }
        }
        /// <summary>
        /// Posts one ad-tracking event synchronously on the calling thread. The response is closed
        /// at once and its body is never read, so the outcome shows only in the log.
        /// </summary>
        public static void GadsReport(GCEvent type)
        {
            string typeStr = type.ToString();
            // Like ReportData, this URL puts ApiHost in front of HttpServerApiUrl.
            String serverUrl = DefineConfig.ApiHost + DefineConfig.HttpServerApiUrl + GadsReportAction;
            Dictionary<string, string> reportData = new Dictionary<string, string>();
            reportData["type"] = typeStr;
            reportData = HttpServiceApi.AddConmmenParam(reportData);
            HttpServiceApi.CreatePostHttpResponse(serverUrl, reportData)?.Close();
        }

        /// <summary>
        /// Turns the caller's values into strings with ToString, adds "type" and the common fields,
        /// then posts synchronously. Queued events run on the report thread; the close event runs
        /// on the caller's thread.
        /// </summary>
        public static void ReportData(DataUpload.SSEvent type, Dictionary<string, object> reportDataParam)
        {
            string typeStr = type.ToString();
            String serverUrl = DefineConfig.ApiHost + DefineConfig.HttpServerApiUrl + DataReportAction;
            Dictionary<string, string> reportData = new Dictionary<string, string>();       
            if (reportDataParam.Count > 0)
            {
                foreach(KeyValuePair<string, object> pair in reportDataParam)
                {
                    // Values must be non-null, and keys must not reuse a common field name such as
                    // "game_id". Otherwise ToString, or the later Dictionary.Add in
                    // AddConmmenParam, throws.
                    reportData.Add(pair.Key, pair.Value.ToString());
                }
            }
            // Indexer assignment, so a caller-supplied "type" key is overwritten by the event name
            // rather than rejected.
            reportData["type"] = typeStr;
            reportData = HttpServiceApi.AddConmmenParam(reportData);
            HttpServiceApi.CreatePostHttpResponse(serverUrl, reportData)?.Close();
        }
        public static void AddDataReport(DataUpload.SSEvent theEvent, Dictionary<string, object> theDatas)
        {
            string uuidStr = WindowsInfo.CreateUUid();
            var reportPush = new DataUpload.ReportEventPush();
            reportPush.eventName = theEvent;
            reportPush.reportData = theDatas;
            // mj_pc_launcher_close bypasses the queue and is posted on the caller's thread, which
            // is blocked for as long as the POST takes.
            if (theEvent == DataUpload.SSEvent.mj_pc_launcher_close)
            {
                HttpServiceApi.ReportData(DataUpload.SSEvent.mj_pc_launcher_close, theDatas);
                return;
            }
            // Locked because the report thread reads and removes entries in the same dictionary.
            lock (ReportServerData) ReportServerData.Add(uuidStr, reportPush);
        }

        /// <summary>
        /// Starts the drain loop as a background thread, which does not keep the process alive, so
        /// reports still queued at exit are not sent.
        /// </summary>
        public static void ToStartSSreportThread()
        {
            WindowsInfo.ConsoleWrite("ToStartSSreportThread start" , (int)WindowsInfo.LogFlag.MAIN);
            Thread postConnectThread = new Thread(new ThreadStart(ServerDataReport));
            postConnectThread.IsBackground = true;
            postConnectThread.Start();
        }

        /// <summary>
        /// Copies the keys under the lock, then handles each entry with the lock released during
        /// the slow POST, so callers can keep queuing. Entries added meanwhile wait for the next
        /// pass, 200 ms later.
        /// </summary>
        public static void ServerDataReport() {
            while (true) {
                if (ReportServerData.Count > 0)
                {
                    string[] keys;
                    lock (ReportServerData) keys = ReportServerData.Keys.ToArray();
                    for (var i = 0; i < keys.Length; i++)
                    {
                        DataUpload.ReportEventPush reportEvent;
                        // Read, send, then remove: an entry leaves the queue only after ReportData
                        // returns.
                        lock (ReportServerData) reportEvent = ReportServerData[keys[i]];
                        HttpServiceApi.ReportData(reportEvent.eventName, reportEvent.reportData);
                        lock (ReportServerData) ReportServerData.Remove(keys[i]);
                    }
                }
                Thread.Sleep(200);
            }
            
        }
        /// <summary>
        /// Prefixes the caller's "content" with OS, device, UUID and runtime details, adds the
        /// common fields and posts unless DefineConfig.isTest is set. reportData must already hold
        /// "content", or the lookup throws KeyNotFoundException, and the caller's dictionary is
        /// changed in place.
        /// </summary>
        public static void ErrorReport(Dictionary<string, string> reportData)
        {
            string reportUrl = DefineConfig.ApiHost + ErrorMsgAction;
            // Logged before the content is rewritten, so the log shows only the caller's original
            // text.
            WindowsInfo.ConsoleWrite("reporturl:" + reportUrl + " " + reportData["content"] + " " + DefineConfig.WinformVersion.ToString(), (int)WindowsInfo.ExceptionFlag.ERROR);
            reportData["content"] = "Os:" + DefineConfig.Os.ToString() +" \nDeviceID:" + DefineConfig.DeviceUUid.ToString() +" \nUUID:" + DefineConfig.ReportUUID.ToString() +"\n" +
                reportData["content"] + "\nBitOperating:"+ DefineConfig.IsWindow64.ToString() + "\nNetFramework:"+ DefineConfig.NetframworkVersion.ToString() + "\nOsDetail:" + DefineConfig.OsDetail.ToString() +"\n";
            reportData = AddConmmenParam(reportData);
            if (!DefineConfig.isTest)
            {
                HttpServiceApi.CreatePostHttpResponse(reportUrl, reportData)?.Close();
            }
        }

        /// <summary>
        /// Adds twelve common fields to the given dictionary in place and returns the same object.
        /// Add throws ArgumentException if any of these keys is already present, so call it only
        /// once per dictionary.
        /// </summary>
        public static Dictionary<string, string> AddConmmenParam(Dictionary<string, string> reportData)
        {
            reportData.Add("game_id", DefineConfig.GameId.ToString());
            reportData.Add("time", WindowsInfo.GetTimeStamp().ToString());
            reportData.Add("bundle", DefineConfig.BuddleID.ToString());
            reportData.Add("os", DefineConfig.Os.ToString());
            reportData.Add("device_id", DefineConfig.DeviceUUid.ToString());
            reportData.Add("reportuuid", DefineConfig.ReportUUID.ToString());
            reportData.Add("gclid", DefineConfig.GClidId.ToString());
            reportData.Add("version", DefineConfig.WinformVersion.ToString());
            reportData.Add("netframeworkversion", DefineConfig.NetframworkVersion.ToString());
            reportData.Add("BitOperating", DefineConfig.IsWindow64.ToString());
            reportData.Add("RunOperatAs", DefineConfig.RunAS64.ToString());
            reportData.Add("MachineInfo", DefineConfig.MachineInfo.ToString());
            return reportData;
        }

        /// <summary>
        /// Uses DefineConfig.GetGameId rather than the GameId field read by GetLongGclidFunc. The
        /// body is returned unparsed, or as "" on any failure.
        /// </summary>
        public static string GetDownGameInfo()
        {
            string gameId = DefineConfig.GetGameId();
            string buddle = DefineConfig.BuddleID;
            string url = DefineConfig.ApiHost + DefineConfig.HttpServerApiUrl+ DownGameAction + "?game_id="+ gameId.ToString() + "&bundle="+ buddle + "&time=" + WindowsInfo.GetTimeStamp().ToString();
            WindowsInfo.ConsoleWrite(url, (int)WindowsInfo.LogFlag.MAIN);
            return HttpServiceApi.GetHttpResponse(url, 5000);
        }

        /// <summary>
        /// Returns the whole body as UTF-8 text, or "" for an invalid URL or any exception, so
        /// callers cannot tell an empty body from a failure. A non-success status makes GetResponse
        /// throw a WebException, which also ends as "".
        /// </summary>
        public static string GetHttpResponse(string url, int Timeout)
        {
            try
            {
                if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) || uri == null)
                {
                    Console.WriteLine("url is not valitor，url:" + url);
                    return "";
                }
                WindowsInfo.ConsoleWrite("inner1 url:" + url, (int)WindowsInfo.LogFlag.MAIN);
                HttpWebRequest request = WebRequest.CreateHttp(new Uri(url));
                if (request == null)
                {
                    Console.WriteLine("create requet error,url:" + url);
                    return "";
                }
                request.Method = "GET";
                request.ContentType = "text/html;charset=UTF-8";
                request.UserAgent = null;
                request.Timeout = Timeout;
                //response可能為空 用using語句處理異常能正常關閉response
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    using (Stream resStream = response.GetResponseStream())
                    {
                        using (StreamReader resStreamReader = new StreamReader(resStream, Encoding.GetEncoding("utf-8")))
                        {
                            return resStreamReader.ReadToEnd();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                WindowsInfo.ConsoleWrite("catch error:" + ex.Message, (int)WindowsInfo.ExceptionFlag.ERROR);
                WindowsInfo.ConsoleWrite("catch type:" + ex.GetType(), (int)WindowsInfo.ExceptionFlag.ERROR);
                WindowsInfo.ConsoleWrite("catch track:" + ex.StackTrace, (int)WindowsInfo.ExceptionFlag.ERROR);
                WindowsInfo.ConsoleWrite("catch source:" + ex.Source, (int)WindowsInfo.ExceptionFlag.ERROR);
                if (ex.InnerException != null)
                {
                    WindowsInfo.ConsoleWrite("ex.InnerException error:" + ex.InnerException.Message, (int)WindowsInfo.ExceptionFlag.ERROR);
                    WindowsInfo.ConsoleWrite("caex.InnerExceptiontch type:" + ex.InnerException.GetType(), (int)WindowsInfo.ExceptionFlag.ERROR);
                    WindowsInfo.ConsoleWrite("ex.InnerException track:" + ex.InnerException.StackTrace, (int)WindowsInfo.ExceptionFlag.ERROR);
                    WindowsInfo.ConsoleWrite("ex.InnerException source:" + ex.InnerException.Source, (int)WindowsInfo.ExceptionFlag.ERROR);
                }
                return "";
            }

        }

        /// <summary>
        /// Posts the parameters as an ASCII form body with a 5-second timeout and returns the
        /// response undisposed. Any exception, including a non-success status raised as
        /// WebException, returns null.
        /// </summary>
        public static HttpWebResponse CreatePostHttpResponse(string url, Dictionary<string, string> parameters)
        {
            try
            {
                HttpWebRequest request = WebRequest.Create(url) as HttpWebRequest;
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";
                request.Timeout = 5000;
                // With null or empty parameters, no body is written before GetResponse.
                if (parameters != null && parameters.Count != 0)
                {
                    StringBuilder buffer = new StringBuilder();
                    int i = 0;
                    foreach (string key in parameters.Keys)
                    {
                        // i only tells the first pair from the rest, so "&" goes before every pair
                        // but the first; for example, type=a and os="b b" become
                        // "type=a&os=b%20b".
                        if (i > 0)
                        {
                            buffer.AppendFormat("&{0}={1}", key, Uri.EscapeDataString(parameters[key] ?? ""));
                        }
                        else
                        {
                            buffer.AppendFormat("{0}={1}", key, Uri.EscapeDataString(parameters[key] ?? ""));
                            i++;
                        }
                    }
                    WindowsInfo.ConsoleWrite("posturl:" + url + " params:" + buffer.ToString(), (int)WindowsInfo.ExceptionFlag.ERROR);
                    // ASCII is enough for values because EscapeDataString has already
                    // percent-encoded every non-ASCII character. Keys are not escaped, so they
                    // must be plain ASCII.
                    byte[] data = Encoding.ASCII.GetBytes(buffer.ToString());
                    using (Stream stream = request.GetRequestStream())
                    {
                        stream.Write(data, 0, data.Length);
                    }
                }
                // The response is handed to the caller undisposed; the caller closes it, since an
                // open response holds one of the host's few connections.
                return request.GetResponse() as HttpWebResponse;
            }
            catch (Exception error)
            {
                WindowsInfo.ConsoleWrite("the post error:" + error.StackTrace, (int)WindowsInfo.ExceptionFlag.ERROR);
                return null;
            }
        }
    }
}
