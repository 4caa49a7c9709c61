/*
 * Fetches the game's download description from the install API, then reads the download file's
 * response headers. Every result goes into the one static GameDownInfoStruct that all instances
 * and the static GetDownFileSize share. InitGameDownInfo drives the sequence: it retries
 * RequestGameDownInfo until IsInit is set, stops if the reply was unusable, then retries
 * GetDownFileSize until TotalSize is positive. Both request methods log and swallow their
 * exceptions, so failure shows only through the flags and sizes left on the shared object, and the
 * optional form is told through PopWlanError.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.Http;
using System.IO.Compression;

namespace PcLancher
{
    internal class GameDownInfo
    {
        /// <summary>
        /// Shared state for the whole process; the reference is readonly but each request
        /// overwrites its properties, and GetGameDownInfoData hands out this same object.
        /// </summary>
        public static readonly GameDownInfoStruct InitGameDownInfoData = new GameDownInfoStruct();

        public async Task InitGameDownInfo(Form1 thisForm = null)
        {
            //先请求大厅地址
            int tryTime = 0;
            string apiHost =   DefineConfig.GetInstallGameApi();
            Console.WriteLine("install game apiHost:"+ apiHost);
            // Cleared first so that a flag left from an earlier run cannot end the retry loop
            // before a fresh reply arrives.
            InitGameDownInfoData.IsInit = false;

            // tryTime runs 0, 1, 2, so there are at most three requests, with a one-second pause
            // after each failed one.
            while (tryTime <= 2)    
            {
                await RequestGameDownInfo( apiHost);
                if (InitGameDownInfoData.IsInit)
                {
                    break;
                }
                await Task.Delay(1000);
                tryTime++;
            }
            // IsInit true with IsOk false means the API answered with Error 0 but gave no data or
            // an empty boot name; retrying would not change that, so the error is shown and the
            // size probe is skipped.
            if (!InitGameDownInfoData.IsInit || !InitGameDownInfoData.IsOk)
            {
                thisForm?.PopWlanError();
                return;
            }
            //在获取大厅的文件大小
            tryTime = 0;
            // Same three-attempt pattern; a response without a positive Content-Length leaves
            // TotalSize at 0 and triggers another try.
            while (tryTime <= 2)
            {
                await GetDownFileSize(InitGameDownInfoData.DownGameUrl);
                if (InitGameDownInfoData.TotalSize > 0)
                {
                    break;
                }
                await Task.Delay(1000);
                tryTime++;
            }

            // The error is shown, but the method still goes on to log the collected state.
            if (InitGameDownInfoData.TotalSize == 0)
            {
                thisForm?.PopWlanError();
            }
            Console.WriteLine("InitGameDownInfoData:" + JsonConvert.SerializeObject(InitGameDownInfoData));
        }

        /// <summary>
        /// IsInit becomes true for any reply with Error 0, even one with null Data, while IsOk is
        /// set only when boot_name is non-empty. DownGameUrl is built from the first download
        /// domain plus file_path.
        /// </summary>
        public async Task RequestGameDownInfo(string GameDownUrl)
        {
            //请求http发起get并获取其值
            Console.WriteLine("RequestGameDownInfo begin get file:" + GameDownUrl);
            try
            {
                using (var client = new HttpClient())
                {
                    client.Timeout = TimeSpan.FromSeconds(10);
                    var request = new HttpRequestMessage(HttpMethod.Get, GameDownUrl);
                    // ResponseContentRead buffers the whole JSON body before returning; a
                    // non-success status then throws and is caught below, leaving IsInit false.
                    var response = await client.SendAsync(request, HttpCompletionOption.ResponseContentRead);
                    response.EnsureSuccessStatusCode();
                    string responseContent = await response.Content.ReadAsStringAsync();
                    GetApiUrlResponse getApiUrlResult = JsonConvert.DeserializeObject<GetApiUrlResponse>(responseContent);
                    if (getApiUrlResult != null && getApiUrlResult.Error == 0)
                    {
                        Dictionary<string, Object> realData = getApiUrlResult.Data;
                        Console.WriteLine($"RequestGameDownInfo realData:{realData}");
                        if (realData != null)
                        {
                            // The dictionary indexer throws for a missing key, and a null
                            // boot_name fails at Length; either case lands in the catch with
                            // IsInit still false, so the caller retries.
                            JToken downloadUrl = (JToken)realData["download_url"];
                            string bootName = (string)realData["boot_name"];
                            string gameMarkName = (string)realData["unzip_path"];
                            string gameCompanyName = (string)realData["game_company_name"];
                            string gameProductName = (string)realData["game_product"];
                            Console.WriteLine("RequestGameDownInfo gameMarkName:" + gameMarkName + " gameStartExe:" + bootName);

                            if (bootName.Length > 0 )
                            {
                                InitGameDownInfoData.IsOk = true;
                                new Init().SetUnzipGameDir(gameMarkName);
                                new Init().SetGameExeFile(bootName);
                                new Init().SetGameCompanyName(gameCompanyName);
                                new Init().SetGameProductName(gameProductName);

                                string tmpUrl = "";
                                string filePath = (string)realData["file_path"];
                                if (downloadUrl != null)
                                {
                                    // Only the first domain is used; the URL is plain
                                    // concatenation, so the domain and file_path together must
                                    // supply exactly one separator.
                                    foreach (JToken domain in downloadUrl)
                                    {
                                        string domainUrl = (string)domain;
                                        tmpUrl = domainUrl + filePath;
                                        Console.WriteLine("compar path:" + domainUrl + filePath);
                                        // AbsolutePath drops any query string, so a path ending in
                                        // game.zip gives the format .zip.
                                        string extension = Path.GetExtension(Path.GetFileName(new Uri(tmpUrl).AbsolutePath));
                                        new Init().SetGameZipFormat(extension);
                                        break;//只取第一个
                                    }
                                }
                                // Stays empty when download_url is null or has no entries.
                                InitGameDownInfoData.DownGameUrl = tmpUrl;
                            }
                
                        }
                        InitGameDownInfoData.IsInit = true;
                        Console.WriteLine("RequestGameDownInfo response:get success " + InitGameDownInfoData.DownGameUrl);
                    }
                }
            }
            catch (TaskCanceledException ex) when (ex.CancellationToken == default)
            {
                // The filter admits cancellations that carry no caller token, which here means the
                // 10-second client timeout; like the other handlers it only logs, so the method
                // never rethrows.
                Console.WriteLine("RequestGameDownInfo:请求超时！");
            }
            catch (HttpRequestException ex)
            {
                Console.WriteLine("RequestGameDownInfo 请求出错: " + ex.Message);
            }
            catch (Exception ex)
            {
                Console.WriteLine("RequestGameDownInfo http error:" + ex.Message);
            }
        }
        /// <summary>
        /// Static, so it writes straight into the shared InitGameDownInfoData; it uses only the
        /// response headers, to learn the size, ETag and file extension of the download.
        /// </summary>
        public  static async Task GetDownFileSize(string GameDownUrl)
        {
            //请求http发起get并获取其值
            Console.WriteLine("GetDownFileSize begin get file:" + GameDownUrl);
            try
            {
                using (var client = new HttpClient())
                {
                    client.Timeout = TimeSpan.FromSeconds(20);
                    var request = new HttpRequestMessage(HttpMethod.Get, GameDownUrl);

                    // ResponseHeadersRead returns once the headers arrive, so the archive body
                    // itself is not downloaded here.
                    HttpResponseMessage response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
                    response.EnsureSuccessStatusCode();
                    long? contentLength = response.Content.Headers.ContentLength;
                    var etag = response.Headers.ETag?.ToString() ?? "";
                    // Surrounding quotes are stripped, e.g. "abc123" is stored as abc123 in
                    // DownFileMeta; a missing ETag stores an empty string.
                    string eTagUse = etag != "" ? etag.Trim('"') : "";
                    Console.WriteLine($"GetDownFileSize response:{contentLength} eTagUse:{eTagUse}");
                    InitGameDownInfoData.DownFileMeta = eTagUse;
                    string fileName = response.Content.Headers.ContentDisposition?.FileName;
                    Console.WriteLine("get filename:" + fileName);
                    if (string.IsNullOrEmpty(fileName) == true)
                    {
                        // Without a Content-Disposition file name, the last segment of the URL
                        // path is used instead.
                        fileName = Path.GetFileName(new Uri(GameDownUrl).AbsolutePath);
                    }
                    fileName = fileName?.Trim('\"');
                    // A missing or zero length leaves TotalSize unchanged, which InitGameDownInfo
                    // counts as a failure while TotalSize is still 0.
                    if (contentLength.HasValue && contentLength > 0)
                    {
                        InitGameDownInfoData.TotalSize = contentLength.Value;
                    }
                    if (fileName != null)
                    {
                        string fileExtension = Path.GetExtension(fileName);
                        Console.WriteLine("filename:" + fileName + " extention:" + fileExtension);
                        // Only the server's extension is kept and the base name comes from
                        // DefineConfig.GetGameName(), so a served game.zip is stored under the
                        // configured name plus .zip.
                        InitGameDownInfoData.DownFileName = DefineConfig.GetGameName() + fileExtension;
                    }


                   
                }
            }
            catch (TaskCanceledException ex) when (ex.CancellationToken == default)
            {
                Console.WriteLine("GetDownFileSize 请求超时！");
            }
            catch (HttpRequestException ex)
            {
                Console.WriteLine("GetDownFileSize 请求出错: " + ex.Message);
            }
            catch (Exception ex)
            {
                Console.WriteLine("GetDownFileSize http error:" + ex.Message);
            }
        }

        /// <summary>
        /// Returns the shared instance itself, so callers read and change the same object that the
        /// requests fill in.
        /// </summary>
        public GameDownInfoStruct GetGameDownInfoData()
        {
            return InitGameDownInfoData;
        }


                /// <summary>
                /// Shape of the install API reply; RequestGameDownInfo accepts only Error 0, and it
                /// reads download_url, file_path, boot_name, unzip_path, game_company_name and
                /// game_product from Data.
                /// </summary>
                public class GetApiUrlResponse
                {
                    public int Error { get; set; }
                    public string Message { get; set; }
                    public Dictionary<string, object> Data { get; set; }
                }
    }

}
