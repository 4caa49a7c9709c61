/*
 * Drives the launcher's page actions through a JsCallForm, the way the page would call them, and
 * checks what follows on disk, in the registry, in the page log and in the requests the fixture's
 * server records. The constructor runs before every test, so each test starts with a clean
 * registry and with GameInstallMain._theForm set to the one form that all tests in the "launcher"
 * collection share. Installing goes on after InstallGame returns, so the install tests poll with
 * Installed until the start exe is both registered and on disk.
 */
using Microsoft.Win32;
using Xunit;

namespace PcLancher.Tests
{
    /// <summary>
    /// The page's actions, through JsCallForm as the page calls it, against the server stand-in.
    /// </summary>
    [Collection("launcher")]
    public class PageTests
    {
        private readonly LauncherFixture f;
        private readonly JsCallForm js = new JsCallForm();

        public PageTests(LauncherFixture fixture)
        {
            f = fixture;
            // Clears values that an earlier test stored, such as the install path, the start exe
            // and the language, so that they cannot carry over into this test.
            LauncherFixture.ResetRegistry();
            // Code that goes through the static form then works on the same window whose log and
            // title the tests read.
            GameInstallMain._theForm = f.Form;
        }

        /// <summary>
        /// Installed layout: the chosen folder, then the game-name folder, then the unzip dir
        /// "TestGame" (which DownloadInfoIsFetched checks), then Game.exe; for folder /tmp/a this
        /// gives /tmp/a/&lt;game name&gt;/TestGame/Game.exe.
        /// </summary>
        private static string GameExe(string folder) => Path.Combine(folder, DefineConfig.GetGameName(), "TestGame", "Game.exe");

        /// <summary>
        /// Install counts as done only when the registry's start path equals that exe and the file
        /// exists, polled with a limit of 60.
        /// </summary>
        private static bool Installed(string folder) => LauncherFixture.Until(() => new GameInstallInfo().GameStarPath() == GameExe(folder) && File.Exists(GameExe(folder)), 60);

        [Fact]
        public async Task DownloadInfoIsFetched()
        {
            // Saved so that the finally block can put the working host back for the later steps
            // and for other tests.
            string apiHost = DefineConfig.ApiHost;
            try
            {
                // A failing info request, with no form to tell, ends without an exception.
                DefineConfig.ApiHost = f.Url + "/missing";
                await new GameDownInfo().InitGameDownInfo();
                Assert.False(GameDownInfo.InitGameDownInfoData.IsInit);
            }
            finally
            {
                DefineConfig.ApiHost = apiHost;
            }
            // An error answer from the download server gives no package size.
            GameDownInfo.InitGameDownInfoData.TotalSize = 0;
            await GameDownInfo.GetDownFileSize(f.Url + "/missing.zip");
            Assert.Equal(0, GameDownInfo.InitGameDownInfoData.TotalSize);

            // With the working host and the form, the package URL, name, size and meta are filled
            // in, along with the exe, unzip dir and company in Init.initInfo.
            await new GameDownInfo().InitGameDownInfo(f.Form);
            GameDownInfoStruct info = GameDownInfo.InitGameDownInfoData;
            Assert.True(info.IsInit && info.IsOk);
            Assert.Equal(f.Url + "/download/TestGame.zip", info.DownGameUrl);
            Assert.Equal("DemoGame.zip", info.DownFileName);
            // TotalSize must exceed the fixture's data length, which is the number of bytes later
            // found in data.bin.
            Assert.True(info.TotalSize > f.Data.Length);
            Assert.NotEmpty(info.DownFileMeta);
            Assert.Equal(("Game.exe", "TestGame", "DemoStudio"), (Init.initInfo.GameExeFile, Init.initInfo.UnzipGameDir, Init.initInfo.GameCompanyName));
        }

        [Fact]
        public async Task InstallIntoAFolder()
        {
            string folder = f.NewFolder();
            await js.InstallGame(folder);
            Assert.True(Installed(folder));
            // The registry keeps the chosen folder itself, not the game-name folder below it.
            Assert.Equal(folder, new GameInstallInfo().GameInstallPath());
            Assert.Contains(f.PageLog(), l => l.Contains("\"ToStartGame\""));
            // The second name ends in a quote so that it matches only the bare download event and
            // not mj_pc_game_downloadpath, which shares its prefix.
            foreach (string name in new[] { "mj_pc_game_downloadpath", "mj_pc_game_download\"", "mj_pc_game_install_begin", "mj_pc_game_installfinished" })
            {
                Assert.True(f.ServerSaw("/logbus", name), name);
            }
        }

        [Fact]
        public async Task PauseThenContinue()
        {
            string folder = f.NewFolder();
            // Partial downloads are kept as chunk files in this folder, named after DownFileName.
            string trunks = Path.Combine(folder, DefineConfig.GetGameName(), "DemoGame.zip_trunk");
            // Counted beforehand, because the shared page log may already hold stop notices from
            // earlier tests.
            int stops = f.PageLog().Count(l => l.Contains("\"ToStopGame\""));
            await js.InstallGame(folder);
            // Waits until some bytes are written, so that the stop interrupts a download that is
            // still running.
            Assert.True(LauncherFixture.Until(() => Directory.Exists(trunks) && Directory.GetFiles(trunks).Sum(p => new FileInfo(p).Length) > 0));
            js.StopInstall();
            Assert.True(LauncherFixture.Until(() => f.PageLog().Count(l => l.Contains("\"ToStopGame\"")) > stops));
            // After a pause, the chunks must still total less than the full data and no exe may
            // exist, showing the download really stopped and did not finish.
            Thread.Sleep(1000);
            Assert.True(Directory.GetFiles(trunks).Sum(p => new FileInfo(p).Length) < f.Data.Length);
            Assert.False(File.Exists(GameExe(folder)));

            // An empty folder resumes into the folder chosen before, and data.bin matching f.Data
            // byte for byte shows the chunks were joined whole.
            await js.InstallGame("");
            Assert.True(Installed(folder));
            Assert.Equal(f.Data, File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(GameExe(folder)), "data.bin")));
        }

        [Fact]
        public async Task StartGameRunsItAndCleansUpWhenItEnds()
        {
            string folder = f.NewFolder();
            string exe = Path.Combine(folder, "Game.exe");
            // The script touches a marker file to prove it ran, and sleeps 2 seconds so that the
            // game process is still alive when it is checked.
            LauncherFixture.WriteScript(exe, $"touch \"{folder}/ran\"\nsleep 2");
            new Library().SetRegistry(GameInstallInfo.REG_GAME_START_EXE, exe);
            // Rereads the registry, so the launcher takes the script as its game exe.
            new Init().InitLancher();

            // Under Xvfb with no window manager the minimised state is not reported, so the test
            // follows the game's process: started, then cleaned up (and the launcher restored) on exit.
            await js.StartGame();
            Assert.NotNull(GameInstallMain.Instance.gamestartProcess);
            Assert.True(LauncherFixture.Until(() => File.Exists(Path.Combine(folder, "ran"))));
            Assert.True(LauncherFixture.Until(() => GameInstallMain.Instance.gamestartProcess == null, 15));
        }

        [Fact]
        public void LanguageIsSavedAndTextsFollow()
        {
            try
            {
                // Run through f.Ui, the same way the form's title is read below.
                f.Ui(() => { js.SetLanguage("ko"); return 0; });
                Assert.Equal("ko-KR", new Library().GetLancherLanguageValue().Item2);
                Assert.Equal("설치", js.GetText("Install"));
                Assert.Equal("게임 런처", f.Ui(() => f.Form.Text));
            }
            finally
            {
                // Switched back to English, so later tests get English texts and the "en-US"
                // language that IsInit is expected to report.
                f.Ui(() => { js.SetLanguage("en"); return 0; });
            }
        }

        [Fact]
        public void UninstallAfterTheConfirmation()
        {
            string folder = f.NewFolder();
            string exe = GameExe(folder);
            Directory.CreateDirectory(Path.GetDirectoryName(exe));
            File.WriteAllText(exe, "");
            var library = new Library();
            library.SetRegistry(GameInstallInfo.REG_GAME_INSTALL_PATH, folder);
            library.SetRegistry(GameInstallInfo.REG_GAME_START_EXE, exe);
            library.SetRegistry(GameInstallInfo.REG_GAME_INSTALL_GAMECOMPANY, "DemoStudio");
            library.SetRegistry(GameInstallInfo.REG_GAME_INSTALL_GAMEPRODUCTNAME, "TestGame");
            // The game's own settings key under company and product, which the uninstall must also
            // delete.
            Registry.CurrentUser.CreateSubKey(@"SOFTWARE\DemoStudio\TestGame").SetValue("save", "1");

            Assert.True(js.RemoveGame());
            Assert.False(Directory.Exists(Path.Combine(folder, DefineConfig.GetGameName())));
            // The launcher's own registry subkey is removed along with the game's key.
            Assert.Null(Registry.CurrentUser.OpenSubKey(library.GetSubPath()));
            Assert.Null(Registry.CurrentUser.OpenSubKey(@"SOFTWARE\DemoStudio\TestGame"));
        }
    }
}
