/*
 * Collects analytics events and sends them through a ThinkingData client. AddSSReport stores each
 * event in the static ReportSSData dictionary under a fresh UUID key; the close event is sent at
 * once on the caller's thread instead. SSReport runs on a background thread started by
 * ToStartSSreportThread and checks the dictionary every 200 ms. It sends each stored event through
 * RePortEvent and then removes it. RePortEvent merges the caller's data with device and config
 * fields taken from DefineConfig, sets the public and user properties, and flushes. Any exception
 * raised while sending is swallowed.
 */
using System.Security.Principal;
using Microsoft.Win32;
using Newtonsoft.Json;
using System.Management;
using System.Threading;

namespace PcLancher
{
    public class DataUpload
    {
        public class ReportEventPush
        {
            public SSEvent eventName { get; set; }
            public Dictionary<string, object> reportData { get; set; }
        }
        /// <summary>
        /// The delegate returns a string, but ReportData throws that value away and only logs
        /// before and after the call.
        /// </summary>
        public delegate string Deledata<T>(T reportData);

        public static void ReportData<T>(T reportData, Deledata<T> sr)
        {
            WindowsInfo.ConsoleWrite($"上报数据之前....{reportData}");
            sr(reportData);
            WindowsInfo.ConsoleWrite($"上报数据之后....");
        }




        //上报数据的线程
        public static Dictionary<string, ReportEventPush> ReportSSData = new Dictionary<string, ReportEventPush>();

        /// <summary>
        /// Because the thread is a background thread, it does not keep the process running after
        /// the UI exits.
        /// </summary>
        public static void ToStartSSreportThread()
        {
            Thread th = new Thread(SSReport);
            th.IsBackground = true;
            th.Start();
        }

        /// <summary>
        /// This loop never ends; the only pause is the 200 ms sleep at the end of each pass.
        /// </summary>
        public static void SSReport()
        {
            for (; ; )
            {
                if (ReportSSData.Count > 0)
                {
                    string[] keys;
                    try
                    {
                        // The keys are copied under the lock so that AddSSReport can keep adding
                        // while this pass runs. If the copy fails, continue goes straight back to
                        // the loop without sleeping.
                        lock (ReportSSData) keys = ReportSSData.Keys.ToArray();
                    }
                    catch
                    {
                        continue;
                    }
                    try
                    {
                        for (int i = 0; i < keys.Length; i++)
                        {
                            ReportEventPush data;
                            // The lock is held only for the lookup and for the removal, never
                            // during the network send, so callers adding events are not blocked by
                            // a slow report.
                            lock (ReportSSData) data = ReportSSData[keys[i]];
                            RePortEvent(data.eventName, data.reportData);
                            // An entry is removed only after RePortEvent returns. Since
                            // RePortEvent swallows its own errors, a failed send is removed as
                            // well. Any exception in this loop abandons the rest of the batch, and
                            // those keys stay queued for the next pass.
                            lock (ReportSSData) ReportSSData.Remove(keys[i]);
                        }
                    }
                    catch { }
                }
                Thread.Sleep(200);
            }
        }

        /// <summary>
        /// The caller's dictionary is never changed; its pairs are copied into a new dictionary
        /// that the fixed fields are then added to.
        /// </summary>
        public static void RePortEvent(SSEvent eventName, Dictionary<string, object> reportDataParam = null)
        {
            try
            {
                var reportEvent = eventName.ToString();
                ThinkingData.Analytics.ThinkingdataAnalytics.SetLoggingType(ThinkingData.Analytics.TALogging.TALoggingLog);
                var ta = new ThinkingData.Analytics.ThinkingdataAnalytics(DefineConfig.SSAppId, DefineConfig.SSUrl);
                Dictionary<string, object> reportData = new Dictionary<string, object>();
                if (reportDataParam != null && reportDataParam.Count > 0)
                {
                    foreach (var d in reportDataParam)
                    {
                        // Dictionary.Add throws on a duplicate key. If the caller supplies a key
                        // such as "#distinct_id" that is added again below, that Add throws, the
                        // catch at the end absorbs it, and the event is not sent.
                        reportData.Add(d.Key, d.Value);
                    }
                }
                reportData.Add("#distinct_id", DefineConfig.ReportUUID);
                reportData.Add("#device_id", DefineConfig.DeviceUUid);
                if (eventName == SSEvent.mj_pc_game_download)
                {
                    // The same eventIdGet value is used here and as the id passed to TrackUpdate
                    // below, so the property and the call agree.
                    reportData.Add("#event_id", eventIdGet());
                }
                reportData.Add("IsWindow64Oparator", DefineConfig.IsWindow64.ToString());
                reportData.Add("IsRunAs64", DefineConfig.RunAS64.ToString());

                reportData.Add("MachineInfo", DefineConfig.MachineInfo.ToString());
                reportData.Add("IsRunAsAdmin", DefineConfig.IsRunAsUNAS.ToString());

                reportData.Add("ClientVersion", DefineConfig.WinformVersion.ToString());
                reportData.Add("NetFrameWork", DefineConfig.NetframworkVersion.ToString());
                reportData.Add("InstallGameDir", DefineConfig.InstallGameDir.ToString());
                reportData.Add("game_id", DefineConfig.GetGameId());
                reportData.Add("game_name", DefineConfig.GetGameName());
                reportData.Add("OS", DefineConfig.OsDetail.ToString());
                reportData.Add("MachineUser", DefineConfig.MachineAndUser.ToString());
                reportData.Add("ChannelId", DefineConfig.ChannelId.ToString());
                // Shortcut settings are attached only to the two install events.
                if (eventName == SSEvent.mj_pc_game_install_begin || eventName == SSEvent.mj_pc_game_installfinished)
                {
                    reportData.Add("CreateShortDir", DefineConfig.CreateShortDir.ToString());
                    reportData.Add("CreateShortBy", DefineConfig.CreateShortBy.ToString());


                }

                //公共属性
                var publicReportData = new Dictionary<string, object>
                {
                    { "#bundle_id", DefineConfig.BuddleID },
                    {"#os",DefineConfig.Os },
                };
                ta.SetPublicProperties(publicReportData);


                // Download events go through TrackUpdate under the eventIdGet id; every other
                // event uses a plain Track.
                if (eventName == SSEvent.mj_pc_game_download)   //下载的插入
                {
                    ta.TrackUpdate(reportEvent, eventIdGet(), reportData);
                }
                else
                {

                    ta.Track(reportEvent, reportData);
                }
                var userData = new Dictionary<string, object>
                    {
                        { "#distinct_id", DefineConfig.ReportUUID },
                        { "#bios_id", DefineConfig.DeviceUUid },
                    };
                // The gclid property is added only when an id has been captured; an empty string
                // leaves it out.
                if (DefineConfig.GClidId != "")
                {
                    userData.Add("gclid", DefineConfig.GClidId);
                }
                ta.UserSetOnce(userData);
                // Flush is called after every event, so each RePortEvent call sends its data at
                // once instead of batching it.
                ta.Flush();

            }
            catch
            {
            }
        }

        //上报一个事件，按照先后顺序上报，
        public static void AddSSReport(SSEvent theEvent, Dictionary<string, object> theDatas)
        {
            // The UUID is only a dictionary key that keeps entries unique; it is not sent with the
            // event.
            string eventId = WindowsInfo.CreateUUid();
            ReportEventPush push = new ReportEventPush();
            push.eventName = theEvent;
            push.reportData = theDatas;
            // The close event skips the queue and is sent before this method returns, so it does
            // not wait for the polling thread.
            if (theEvent == SSEvent.mj_pc_launcher_close)
            {
                Console.WriteLine("ss report exit datas");
                RePortEvent(SSEvent.mj_pc_launcher_close, theDatas);
            }
            else
            {
                lock (ReportSSData) ReportSSData.Add(eventId, push);
                Console.WriteLine($"AddSSReport:{theEvent} {JsonConvert.SerializeObject(theDatas)}");
            }
        }

        /// <summary>
        /// The result is ReportUUID followed by DownLoadUUid, plus "_" and the type number when
        /// type is not 0. For example, "abc" and "123" give "abc123" with type 0 and "abc123_2"
        /// with type 2.
        /// </summary>
        public static string eventIdGet(int type = 0)
        {
            string retStr = DefineConfig.ReportUUID + DefineConfig.DownLoadUUid;
            if (type != 0)
            {
                retStr += "_" + type.ToString();
            }
            return retStr;
        }

        /// <summary>
        /// Each enum name is what gets sent as the event name, through ToString in RePortEvent.
        /// </summary>
        public enum SSEvent
        {
            mj_pc_launcher_start = 0,
            mj_pc_game_download = 1,
            mj_pc_launcher_close = 2,
            mj_pc_game_downloadpath = 3,
            mj_pc_find_game = 4,
            mj_pc_game_install_begin = 5,
            mj_pc_game_installfinished = 6,
            mj_pc_game_download_retry = 7,
            mj_pc_game_start = 8,
            mj_pc_game_uninstall = 9,
            mj_pc_uninstall_conform = 10,
        }
    }
}
