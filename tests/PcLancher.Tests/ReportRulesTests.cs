/*
 * Checks the rules HttpServiceApi and DataUpload follow when they send reports, judged by the
 * requests the fixture's server records. Each test instance makes a fresh tag that goes into its
 * payloads, so ServerSaw and ServerCount match only this run's requests in the shared log. Global
 * settings the tests change (isTest, ReportUUID, DownLoadUUid) are reset in finally blocks.
 */
using Xunit;

namespace PcLancher.Tests
{
    /// <summary>
    /// The rules of the reports to the launcher's servers, as the server stand-in receives them.
    /// </summary>
    [Collection("launcher")]
    public class ReportRulesTests
    {
        private readonly LauncherFixture f;
        /// <summary>
        /// The "N" format gives 32 hex digits with no dashes, which keeps the tag a simple
        /// substring.
        /// </summary>
        private readonly string tag = Guid.NewGuid().ToString("N");

        public ReportRulesTests(LauncherFixture fixture)
        {
            f = fixture;
        }

        [Fact]
        public void HttpServiceApiPostsAndErrorReports()
        {
            // The value with a space and "&b=3" must arrive as one field, so the parameters are
            // encoded and not split at the ampersand.
            HttpServiceApi.CreatePostHttpResponse(f.Url + "/echo", new Dictionary<string, string> { { "a", "1 2&b=3" }, { "c", tag } })?.Close();
            Assert.True(f.ServerSaw("POST /echo", "\"a\": \"1 2&b=3\"", "\"c\": \"" + tag));

            // A caller's own "time" key is rejected with ArgumentException.
            Assert.Throws<ArgumentException>(() => HttpServiceApi.AddConmmenParam(new Dictionary<string, string> { { "time", "1" } }));
            // An unusable URL yields an empty string rather than an exception.
            Assert.Equal("", HttpServiceApi.GetHttpResponse("not a url", 1000));

            try
            {
                // In test mode the error report is not sent, so the "test-" tag is counted zero
                // times, while the live one reaches the v1.0/errormsg path.
                DefineConfig.isTest = true;
                HttpServiceApi.ErrorReport(new Dictionary<string, string> { { "content", "test-" + tag } });
                DefineConfig.isTest = false;
                HttpServiceApi.ErrorReport(new Dictionary<string, string> { { "content", "live-" + tag } });
            }
            finally
            {
                DefineConfig.isTest = false;
            }
            Assert.True(f.ServerSaw("POST http://api.launcher.example/v1.0/errormsg", "live-" + tag));
            Assert.Equal(0, f.ServerCount("test-" + tag));
        }

        [Fact]
        public void DataUploadQueueAndEvents()
        {
            // Queued events are posted to /logbus and then removed from ReportSSData; a count of
            // exactly one after the pause shows the event was not sent twice.
            DataUpload.AddSSReport(DataUpload.SSEvent.mj_pc_find_game, new Dictionary<string, object> { { "tag", "queued-" + tag } });
            Assert.True(f.ServerSaw("/logbus", "mj_pc_find_game", "queued-" + tag));
            Assert.True(LauncherFixture.Until(() => DataUpload.ReportSSData.Count == 0));
            Thread.Sleep(500);
            Assert.Equal(1, f.ServerCount("queued-" + tag));

            // The close event is posted at once and never enters the queue.
            DataUpload.AddSSReport(DataUpload.SSEvent.mj_pc_launcher_close, new Dictionary<string, object> { { "tag", "close-" + tag } });
            Assert.DoesNotContain(DataUpload.ReportSSData.Values, e => e.eventName == DataUpload.SSEvent.mj_pc_launcher_close);
            Assert.True(f.ServerSaw("/logbus", "mj_pc_launcher_close", "close-" + tag));

            (DefineConfig.ReportUUID, DefineConfig.DownLoadUUid) = ("r-" + tag, "-d1");
            try
            {
                DataUpload.RePortEvent(DataUpload.SSEvent.mj_pc_game_download);
                Assert.True(f.ServerSaw("\"#type\":\"track_update\",\"#event_name\":\"mj_pc_game_download\",\"#event_id\":\"r-" + tag + "-d1\""));
            }
            finally
            {
                (DefineConfig.ReportUUID, DefineConfig.DownLoadUUid) = ("", "");
            }

            // With a "game_id" property supplied, the event never reaches the server within half a
            // second.
            DataUpload.RePortEvent(DataUpload.SSEvent.mj_pc_find_game, new Dictionary<string, object> { { "game_id", "x" }, { "tag", "clash-" + tag } });
            Thread.Sleep(500);
            Assert.Equal(0, f.ServerCount("clash-" + tag));
        }
    }
}
