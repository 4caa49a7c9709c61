/*
 * Checks that reports reach the adjust/testipv6 endpoints on api.launcher.example: a data report,
 * the close report sent by WindowsInfo.BeforeExit, and the gclid lookup that swaps a short id for
 * a long one and then reports it. ApiHost and GClidId are global, so both are restored in finally.
 */
using Xunit;

namespace PcLancher.Tests
{
    [Collection("launcher")]
    public class ServerReportTests
    {
        private readonly LauncherFixture f;

        public ServerReportTests(LauncherFixture fixture)
        {
            f = fixture;
        }

        [Fact]
        public void DataReportAndAttributionReachTheApiHost()
        {
            string apiHost = DefineConfig.ApiHost;
            try
            {
                HttpServiceApi.ReportData(DataUpload.SSEvent.mj_pc_find_game, new Dictionary<string, object> { { "step", "3" } });
                Assert.True(f.ServerSaw("POST http://api.launcher.example/adjust/testipv6/data/receive", "\"type\": \"mj_pc_find_game\"", "\"step\": \"3\""));

                WindowsInfo.BeforeExit("close_window");
                Assert.True(f.ServerSaw("POST http://api.launcher.example/adjust/testipv6/data/receive", "\"type\": \"mj_pc_launcher_close\"", "\"reason\": \"close_window\""));

                // Run as a task with a 15-second wait, so that a stuck retry loop fails the test
                // instead of hanging it; the server answers "short1" with "long-short1".
                Task gclid = Task.Run(() => HttpServiceApi.GetLongGclidFunc("short1"));
                Assert.True(gclid.Wait(15000));
                Assert.Equal("long-short1", DefineConfig.GClidId);
                Assert.True(f.ServerSaw("POST http://api.launcher.example/adjust/testipv6/gads", "\"type\": \"GG_open_downloader\"", "\"gclid\": \"long-short1\""));

                // An unreachable server: three tries, then it gives up.
                DefineConfig.GClidId = "";
                // Port 1 on loopback refuses connections, so every try fails, and GClidId stays
                // empty once it gives up.
                DefineConfig.ApiHost = "http://127.0.0.1:1";
                gclid = Task.Run(() => HttpServiceApi.GetLongGclidFunc("short2"));
                Assert.True(gclid.Wait(15000));
                Assert.Equal("", DefineConfig.GClidId);
            }
            finally
            {
                (DefineConfig.GClidId, DefineConfig.ApiHost) = ("", apiHost);
            }
        }
    }
}
