/*
 * Checks what the launcher takes in at start: the install step worked out from the registry and
 * the folders, the game settings from conf.ini, the reply IsInit gives the page, and how
 * ExecuteScript reaches the page. Tests that change conf.ini or the registry restore or reset
 * them, because the form and settings are shared by the collection.
 */
using Newtonsoft.Json.Linq;
using Xunit;

namespace PcLancher.Tests
{
    [Collection("launcher")]
    public class StartTests
    {
        private readonly LauncherFixture f;

        public StartTests(LauncherFixture fixture)
        {
            f = fixture;
        }

        [Fact]
        public void InstallStateAtStartComesFromTheRegistry()
        {
            LauncherFixture.ResetRegistry();
            new Init().InitLancher();
            // An empty registry gives step 0.
            Assert.Equal(0, Init.initInfo.Step);

            var library = new Library();
            string basePath = f.NewFolder();
            // An install path whose game-name folder exists gives step 1 and sets DownForderBase
            // to that path.
            Directory.CreateDirectory(Path.Combine(basePath, DefineConfig.GetGameName()));
            library.SetRegistry(GameInstallInfo.REG_GAME_INSTALL_PATH, basePath);
            new Init().InitLancher();
            Assert.Equal(1, Init.initInfo.Step);
            Assert.Equal(basePath, Init.initInfo.DownForderBase);

            string exe = Path.Combine(basePath, "Game.exe");
            File.WriteAllText(exe, "");
            // Registering a start exe that exists on disk raises the step to 3.
            library.SetRegistry(GameInstallInfo.REG_GAME_START_EXE, exe);
            new Init().InitLancher();
            Assert.Equal(3, Init.initInfo.Step);
            Assert.Equal(exe, Init.initInfo.GameFullExeFile);
        }

        [Fact]
        public void ConfIniSetsTheGameAndTestModeTheTestHost()
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "conf.ini");
            // The original text is written back and reread in finally, and ApiHost and SSAppId are
            // put back too, because IntGetGameInfo changes them.
            string original = File.ReadAllText(path);
            string apiHost = DefineConfig.ApiHost, appId = DefineConfig.SSAppId;
            try
            {
                // IsTest=9999 turns test mode on, so GetInstallGameApi uses the pre-api host with
                // game_id 7 and a time parameter.
                File.WriteAllText(path, "[Game]\nGameId=7\nGameName=DemoGame\nSSAppId=app-1\nIsTest=9999\nChannelId=c3\n");
                DefineConfig.IntGetGameInfo();
                Assert.Equal(("7", "DemoGame", "app-1", "c3"), (DefineConfig.GameId, DefineConfig.GameName, DefineConfig.SSAppId, DefineConfig.ChannelId));
                Assert.True(DefineConfig.isTest);
                Assert.StartsWith("http://pre-api.launcher.example/v1.0/install/game?game_id=7&time=", DefineConfig.GetInstallGameApi());
            }
            finally
            {
                File.WriteAllText(path, original);
                DefineConfig.IntGetGameInfo();
                (DefineConfig.ApiHost, DefineConfig.SSAppId) = (apiHost, appId);
            }
        }

        [Fact]
        public async Task IsInitGivesStateLanguageAndPath()
        {
            LauncherFixture.ResetRegistry();
            var library = new Library();
            string basePath = f.NewFolder();
            string exe = Path.Combine(basePath, "Game.exe");
            File.WriteAllText(exe, "");
            library.SetRegistry(GameInstallInfo.REG_GAME_INSTALL_PATH, basePath);
            library.SetRegistry(GameInstallInfo.REG_GAME_START_EXE, exe);
            new Init().InitLancher();

            // The reply carries Code 0, step 3 from the registry as "state", the default "en-US"
            // left by the reset, and the base folder as "game_path".
            JObject response = JObject.Parse(await new JsCallForm().IsInit());
            Assert.Equal(0, (int)response["Code"]);
            Assert.Equal(3, (int)response["Data"]["state"]);
            Assert.Equal("en-US", (string)response["Data"]["lang"]);
            Assert.Equal(basePath, (string)response["Data"]["game_path"]);
        }

        [Fact]
        public void ExecuteScriptReachesThePageAsCustomEvent()
        {
            // The data goes into the CustomEvent's detail as a JSON string, so its quotes are
            // escaped: {"progress":5} becomes "{\"progress\":5}".
            f.Form.ExecuteScript("NoticeDownProgress", "{\"progress\":5}");
            Assert.True(LauncherFixture.Until(() => f.PageLog().Contains(
                "window.dispatchEvent(new CustomEvent(\"NoticeDownProgress\", {\"detail\":\"{\\\"progress\\\":5}\"}))")));
        }
    }
}
