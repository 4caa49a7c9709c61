namespace PcLancher
{
    /// <summary>
    /// Small process-wide helpers: time stamps, ids, console log and the close report.
    /// </summary>
    internal static class WindowsInfo
    {
        public enum LogFlag
        {
            MAIN = 0,
        }
        public enum ExceptionFlag
        {
            ERROR = 1,
        }

        /// <summary>
        /// Unix time in seconds.
        /// </summary>
        public static long GetTimeStamp()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }

        /// <summary>
        /// A new unique id; it keys the report queues, so it never repeats.
        /// </summary>
        public static string CreateUUid()
        {
            return Guid.NewGuid().ToString("N");
        }

        public static void ConsoleWrite(string message, int level = 0)
        {
            if (DefineConfig.IsConsoleWrite)
            {
                Console.WriteLine(message);
            }
        }

        /// <summary>
        /// Sends the launcher's close event to analytics and to the launcher's server; both send it
        /// at once, not through their queues.
        /// </summary>
        public static void BeforeExit(string reason)
        {
            var datas = new Dictionary<string, object> { { "reason", reason } };
            DataUpload.AddSSReport(DataUpload.SSEvent.mj_pc_launcher_close, datas);
            HttpServiceApi.AddDataReport(DataUpload.SSEvent.mj_pc_launcher_close, datas);
        }
    }
}
