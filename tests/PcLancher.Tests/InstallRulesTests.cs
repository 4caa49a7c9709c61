using Newtonsoft.Json.Linq;
using Xunit;

namespace PcLancher.Tests
{
    /// <summary>
    /// The rules the download and install rest on: chunks, steps, progress, a changed package, and
    /// the page's state before the download size is known.
    /// </summary>
    [Collection("launcher")]
    public class InstallRulesTests : IDisposable
    {
        private readonly LauncherFixture f;
        private readonly long totalSize = GameDownInfo.InitGameDownInfoData.TotalSize;
        private readonly GameInstallMain main = GameInstallMain.Instance;
        private readonly string folder;

        public InstallRulesTests(LauncherFixture fixture)
        {
            f = fixture;
            LauncherFixture.ResetRegistry();
            folder = f.NewFolder();
            Init.initInfo.DownForder = folder;
            GameInstallMain.gameDownProcessInfo.DownFileName = "DemoGame.zip";
        }

        public void Dispose()
        {
            GameDownInfo.InitGameDownInfoData.TotalSize = totalSize;
        }

        private async Task<List<GameInstallMain.TrunkInfo>> Chunks(long size)
        {
            GameDownInfo.InitGameDownInfoData.TotalSize = size;
            await main.GetTrunkNum();
            return main.trunkList;
        }

        [Fact]
        public async Task ChunkRules()
        {
            string trunks = Directory.CreateDirectory(Path.Combine(folder, "DemoGame.zip_trunk")).FullName;
            foreach (var (size, count) in new[] { (1L << 20, 2), (50L << 20, 10), ((50L << 20) + 1, 1), (250L << 20, 3) })
            {
                var chunks = await Chunks(size);
                Assert.Equal(count, chunks.Count);
                Assert.Equal(0, chunks[0].SizeStart);
                Assert.Equal(size - 1, chunks.Last().SizeEnd);
                Assert.Equal(size, chunks.Sum(c => c.TotalSize));
                Assert.All(chunks.Skip(1), c => Assert.Equal(chunks[c.Index - 1].SizeEnd + 1, c.SizeStart));
                foreach (string file in Directory.GetFiles(trunks)) File.Delete(file);
            }

            File.WriteAllBytes(Path.Combine(trunks, "trunk_0"), new byte[5]);
            var partial = await Chunks(1000);
            Assert.All(partial, c => Assert.Equal(0, c.HasDown));
            Assert.All(partial, c => Assert.Equal(0, new FileInfo(Path.Combine(trunks, c.TrunkName)).Length));
        }

        [Fact]
        public void StepFromTheMergedFile()
        {
            GameDownInfo.InitGameDownInfoData.TotalSize = 10;
            string merged = Path.Combine(folder, "DemoGame.zip");
            File.WriteAllBytes(merged, new byte[10]);
            Assert.Equal((10, 2), main.GameInstallInWhichStep());
            File.WriteAllBytes(merged, new byte[4]);
            Assert.Equal((4, 1), main.GameInstallInWhichStep());
            Assert.False(File.Exists(merged));
            Assert.Equal((0, 0), main.GameInstallInWhichStep());
        }

        [Fact]
        public async Task ProgressFromTheChunksOnDisk()
        {
            Init.initInfo.DownForderBase = folder;
            Init.initInfo.GameZipExtention = ".zip";
            string trunks = Directory.CreateDirectory(Path.Combine(folder, DefineConfig.GetGameName(), "DemoGame.zip_trunk")).FullName;
            GameDownInfo.InitGameDownInfoData.TotalSize = 1000;
            File.WriteAllBytes(Path.Combine(trunks, "trunk_0"), new byte[499]);
            File.WriteAllBytes(Path.Combine(trunks, "trunk_1"), new byte[1]);
            Assert.Equal(("download", 50.0, "1M", "1M"), await main.InstallGameInfoGetAsync());
        }

        [Fact]
        public async Task AChangedFileOrAFailingServerPausesTheDownload()
        {
            GameInstallMain._theForm = null;
            string trunks = Directory.CreateDirectory(Path.Combine(folder, "DemoGame.zip_trunk")).FullName;
            var chunks = await Chunks(totalSize);
            GameInstallMain.gameDownProcessInfo.IsStop = false;
            GameDownInfo.InitGameDownInfoData.IsInstallIng = true;
            string url = GameDownInfo.InitGameDownInfoData.DownGameUrl;
            await main.DownloadChunkAsync(url, 0, chunks[0].SizeStart, chunks[0].SizeEnd, Path.Combine(trunks, "trunk_0"), totalSize, CancellationToken.None, "changed");
            Assert.True(GameInstallMain.gameDownProcessInfo.IsStop);
            Assert.False(GameDownInfo.InitGameDownInfoData.IsInstallIng);
            Assert.Equal(0, new FileInfo(Path.Combine(trunks, "trunk_0")).Length);
            Thread.Sleep(2500); // PauseToDeleteTrunk tells the (absent) form after 2 s

            // Each chunk is tried three times, a second apart; then the download pauses.
            await Chunks(totalSize);
            GameInstallMain.gameDownProcessInfo.IsStop = false;
            GameDownInfo.InitGameDownInfoData.IsInstallIng = true;
            Task download = main.TrunkTaskDown(f.Url + "/missing.zip", trunks);
            try
            {
                Assert.Same(download, await Task.WhenAny(download, Task.Delay(20000)));
                Assert.True(GameInstallMain.gameDownProcessInfo.IsStop);
                Assert.False(GameDownInfo.InitGameDownInfoData.IsInstallIng);
            }
            finally
            {
                main.PauseAll();
            }
        }

        [Fact]
        public async Task IsInitIsMinusOneUntilTheDownloadSizeIsKnown()
        {
            new Init().InitLancher();
            GameDownInfo.InitGameDownInfoData.TotalSize = 0;
            Assert.Equal(-1, (int)JObject.Parse(await new JsCallForm().IsInit())["Data"]["state"]);
            GameDownInfo.InitGameDownInfoData.TotalSize = totalSize;
            Assert.Equal(0, (int)JObject.Parse(await new JsCallForm().IsInit())["Data"]["state"]);
        }
    }
}
