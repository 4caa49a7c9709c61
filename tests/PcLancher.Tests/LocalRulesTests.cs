using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using Microsoft.Win32;
using Xunit;

namespace PcLancher.Tests
{
    /// <summary>
    /// Rules of the parts that work on this machine alone: arguments, units, languages, registry,
    /// deleting, cache, permissions, unzip and the combo box.
    /// </summary>
    [Collection("launcher")]
    public class LocalRulesTests
    {
        private readonly LauncherFixture f;

        public LocalRulesTests(LauncherFixture fixture)
        {
            f = fixture;
            LauncherFixture.ResetRegistry();
        }

        private static void ParseArgs(params string[] args)
        {
            (DefineConfig.SetUpBagLang, DefineConfig.IsSetUpBag, DefineConfig.IsRunAsUNAS, DefineConfig.IsSelfStart) = ("", false, false, false);
            Program.Args = args;
            typeof(Program).GetMethod("AnsyLancherParam", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
        }

        [Fact]
        public void ProgramArguments()
        {
            try
            {
                ParseArgs("x/LANG= ko ");
                Assert.Equal("ko", DefineConfig.SetUpBagLang);
                Assert.False(DefineConfig.IsSetUpBag || DefineConfig.IsRunAsUNAS || DefineConfig.IsSelfStart);

                ParseArgs("/LANG=zh", "/LANG=ja", "/LANG=  ", "/STARTBY= BySetup ", "userunas", "selfstart");
                Assert.Equal("ja", DefineConfig.SetUpBagLang);
                Assert.True(DefineConfig.IsSetUpBag && DefineConfig.IsRunAsUNAS && DefineConfig.IsSelfStart);

                ParseArgs("/STARTBY=web");
                Assert.False(DefineConfig.IsSetUpBag);
            }
            finally
            {
                ParseArgs();
            }
        }

        [Fact]
        public void DeviceInfoUnitsAndFreeSpace()
        {
            var device = new DeviceInfo();
            Assert.Equal("5M", device.TurnByteToWhichUnit(5L << 20));
            Assert.Equal("6M", device.TurnByteToWhichUnit((5L << 20) + 1));
            Assert.Equal("1024M", device.TurnByteToWhichUnit(1L << 30));
            Assert.Equal("1.5G", device.TurnByteToWhichUnit(3L << 29));
            Assert.Equal("1.51G", device.TurnByteToWhichUnit((3L << 29) + 1));

            Assert.True(device.WindowsForderFreeSpace(f.NewFolder()) > 0);
            Assert.Equal(-1, device.WindowsForderFreeSpace("relative"));
        }

        [Fact]
        public void LanguageManagerCulturesAndRelabelling()
        {
            Assert.Equal("zh-Hant", LanguageManager.WhichCultrue("ZH-tw"));
            Assert.Equal("ko-KR", LanguageManager.WhichCultrue("Ko"));
            Assert.Equal("en-US", LanguageManager.WhichCultrue("fr-FR"));

            var label = new Label();
            var item = new ToolStripMenuItem();
            LanguageManager.RegisterControl(label, "Install");
            LanguageManager.RegisterControl(item, "Pause");
            try
            {
                f.Ui(() => { LanguageManager.SetCulture(new CultureInfo("ja-JP")); return 0; });
                Assert.Equal("ja", LanguageManager.WhichBigCatCultrue());
                Assert.Equal(("インストール", "一時停止"), (label.Text, item.Text));
                Assert.Equal("ja-JP", new GameInstallInfo().GameLang());
            }
            finally
            {
                f.Ui(() => { LanguageManager.SetCulture(new CultureInfo("en-US")); return 0; });
            }
            Assert.Equal(("Install", "Pause"), (label.Text, item.Text));
        }

        [Fact]
        public void LibraryGameKeyAndLauncherLanguageKey()
        {
            var library = new Library();
            Assert.Equal((true, "success"), library.SetRegistry("k", "v"));
            Assert.Equal((true, "v"), library.GetRegistryValue("k"));
            Assert.Equal((true, (string)null), library.GetRegistryValue("missing"));
            Assert.Equal((true, ""), library.RemoveRegistryDir());
            Assert.Equal((false, ""), library.GetRegistryValue("k"));
            Assert.Equal((false, "OpenSubKey error"), library.RemoveRegistryDir());

            Assert.Equal((false, ""), library.GetLancherLanguageValue());
            Registry.CurrentUser.CreateSubKey(library.GetLancherPath()).Close();
            Assert.Equal((true, (string)null), library.GetLancherLanguageValue());
        }

        [Fact]
        public void UninstallMonitorDeletesFolders()
        {
            string missing = Path.Combine(f.NewFolder(), "missing");
            Assert.Equal((true, "not exsits"), TypeAndResult(UninstallMonitor.DeleteDirectory(missing)));

            string folder = f.NewFolder();
            Directory.CreateDirectory(Path.Combine(folder, "sub"));
            File.WriteAllText(Path.Combine(folder, "sub", "ro.txt"), "x");
            File.SetAttributes(Path.Combine(folder, "sub", "ro.txt"), FileAttributes.ReadOnly);
            Assert.Equal((true, ""), TypeAndResult(UninstallMonitor.DeleteDirectory(folder)));
            Assert.False(Directory.Exists(folder));

            folder = f.NewFolder();
            File.WriteAllText(Path.Combine(folder, "a.lock"), "");
            File.WriteAllText(Path.Combine(folder, "b.txt"), "");
            UninstallMonitor.DeleteDirectory(folder, true);
            Assert.True(File.Exists(Path.Combine(folder, "a.lock")));
            Assert.False(File.Exists(Path.Combine(folder, "b.txt")));

            var library = new Library();
            library.SetRegistry(GameInstallInfo.REG_GAME_INSTALL_PATH, missing);
            Assert.True(new UninstallMonitor().DeleteGamePath().issuccess);
            Assert.Equal((true, missing), library.GetRegistryValue(GameInstallInfo.REG_GAME_INSTALL_PATH));
        }

        private static (bool, string) TypeAndResult((bool issuccess, string errortype, string errmsg) result) => (result.issuccess, result.errortype);

        [Fact]
        public void CleanupCacheDeletesFilesOnly()
        {
            string cache = new WebView2Optimizer().GetCachePath();
            Directory.CreateDirectory(Path.Combine(cache, "sub"));
            File.WriteAllText(Path.Combine(cache, "sub", "data"), "x");
            File.WriteAllText(Path.Combine(cache, "LOCK.lock"), "");
            new WebView2Optimizer().CleanupCache();
            Assert.False(File.Exists(Path.Combine(cache, "sub", "data")));
            Assert.True(Directory.Exists(Path.Combine(cache, "sub")));
            Assert.True(File.Exists(Path.Combine(cache, "LOCK.lock")));
        }

        [Fact]
        public void CanWriteToAFolderAndAFile()
        {
            string folder = f.NewFolder();
            Assert.True(PermissionChecker.CanWriteToPath(folder));
            Assert.False(File.Exists(Path.Combine(folder, "test.tmp")));
            File.WriteAllText(Path.Combine(folder, "a.txt"), "");
            Assert.True(PermissionChecker.CanWriteToPath(Path.Combine(folder, "a.txt")));
        }

        [Fact]
        public async Task SevenZipSizesAndDamagedArchives()
        {
            string folder = f.NewFolder();
            File.WriteAllBytes(Path.Combine(folder, "a.bin"), new byte[100]);
            File.WriteAllBytes(Path.Combine(folder, "b.bin"), new byte[250]);
            string zip = Path.Combine(folder, "good.zip");
            Process.Start(new ProcessStartInfo("7z", $"a \"{zip}\" \"{folder}/a.bin\" \"{folder}/b.bin\"") { UseShellExecute = false, RedirectStandardOutput = true }).WaitForExit();
            Assert.Equal(350, await SevenZipHelper.GetZipFileUnzipSize(zip));

            string bad = Path.Combine(folder, "bad.zip");
            File.WriteAllText(bad, "not an archive");
            Assert.ThrowsAny<Exception>(() => SevenZipHelper.Extract(bad, Path.Combine(folder, "out")));
            int called = -1;
            await Assert.ThrowsAnyAsync<Exception>(() => SevenZipHelper.ExtractAsync(bad, Path.Combine(folder, "out"), null, p => called = p));
            Assert.True(LauncherFixture.Until(() => called == 0, 5));
        }

        [Fact]
        public void ComboBoxOpensClosesAndPicks()
        {
            f.Ui(() =>
            {
                using (var form = new Form())
                {
                    var combo = new CustomComboBox { Location = new Point(30, 50) };
                    form.Controls.Add(combo);
                    form.Show();
                    var button = combo.Controls.OfType<Button>().Single();
                    var list = combo.Controls.OfType<ListBox>().Single();
                    var box = combo.Controls.OfType<TextBox>().Single();

                    button.PerformClick();
                    Assert.True(list.Visible);
                    Assert.Same(form, list.Parent);
                    Assert.Equal(new Point(30, 50 + combo.Height), list.Location);
                    button.PerformClick();
                    Assert.False(form.Controls.Contains(list));

                    button.PerformClick();
                    list.SelectedIndex = 2;
                    Assert.Equal("选项 3", box.Text);
                    Assert.False(form.Controls.Contains(list));
                }
                return 0;
            });
        }
    }
}
