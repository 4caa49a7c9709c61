// Stand-in for the ThinkingData.Analytics SDK (analytics; no package is served): just the members
// DataUpload calls. It builds each record (type, event name, the id of TrackUpdate, time,
// properties with the public ones), prints the records while the logging type is TALoggingLog, and
// on Flush posts them as JSON to the server URL it was given.
using System.Net;
using System.Text;
using Newtonsoft.Json;

namespace ThinkingData.Analytics
{
    public enum TALogging
    {
        TALoggingNone,
        TALoggingLog,
    }

    public class ThinkingdataAnalytics
    {
        private static TALogging loggingType = TALogging.TALoggingNone;
        private readonly string appId;
        private readonly string serverUrl;
        private readonly Dictionary<string, object> publicProperties = new Dictionary<string, object>();
        private readonly List<Dictionary<string, object>> records = new List<Dictionary<string, object>>();

        public ThinkingdataAnalytics(string appId, string serverUrl)
        {
            this.appId = appId;
            this.serverUrl = serverUrl;
        }

        public static void SetLoggingType(TALogging type) => loggingType = type;

        public void SetPublicProperties(Dictionary<string, object> properties)
        {
            foreach (var pair in properties) publicProperties[pair.Key] = pair.Value;
        }

        public void Track(string eventName, Dictionary<string, object> properties) => Add("track", eventName, null, properties, true);

        public void TrackUpdate(string eventName, string eventId, Dictionary<string, object> properties) => Add("track_update", eventName, eventId, properties, true);

        public void UserSetOnce(Dictionary<string, object> properties) => Add("user_setOnce", null, null, properties, false);

        private void Add(string type, string eventName, string eventId, Dictionary<string, object> properties, bool withPublic)
        {
            var merged = withPublic ? new Dictionary<string, object>(publicProperties) : new Dictionary<string, object>();
            foreach (var pair in properties) merged[pair.Key] = pair.Value;
            var record = new Dictionary<string, object> { { "#type", type } };
            if (eventName != null) record["#event_name"] = eventName;
            if (eventId != null) record["#event_id"] = eventId;
            record["#time"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
            record["properties"] = merged;
            records.Add(record);
            if (loggingType == TALogging.TALoggingLog) Console.WriteLine("[ThinkingData] " + JsonConvert.SerializeObject(record));
        }

        public void Flush()
        {
            if (records.Count == 0) return;
            string body = JsonConvert.SerializeObject(new { appid = appId, data = records });
            records.Clear();
            try
            {
                using (var client = new WebClient())
                {
                    client.Headers[HttpRequestHeader.ContentType] = "application/json";
                    client.Encoding = Encoding.UTF8;
                    client.UploadString(serverUrl, body);
                }
            }
            catch (Exception ex)
            {
                if (loggingType == TALogging.TALoggingLog) Console.WriteLine("[ThinkingData] flush failed: " + ex.Message);
            }
        }
    }
}
