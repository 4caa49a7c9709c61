using System.Globalization;
using Microsoft.Web.WebView2.WinForms;

namespace PcLancher
{
    /// <summary>
    /// The main window and the program's start: settings, language, reports, install state, then the
    /// page in a WebView2 with JsCallForm as its host object. Members the install code calls from
    /// worker threads run on the UI thread.
    /// </summary>
    public class Form1 : Form
    {
        private readonly WebView2 webView;
        private NoticeToJsFunc noticeToJs;

        public Form1()
        {
            // First: WebView2Optimizer.cachePath reads the game name when that type is first used.
            DefineConfig.IntGetGameInfo();
            LanguageManager.Initialize("PcLancher.Resources.Strings");
            LanguageManager.RegisterControl(this, "Title");
            SetStartLanguage();
            ClientSize = new Size(1000, 640);
            StartPosition = FormStartPosition.CenterScreen;

            DataUpload.ToStartSSreportThread();
            HttpServiceApi.ToStartSSreportThread();
            DataUpload.AddSSReport(DataUpload.SSEvent.mj_pc_launcher_start, new Dictionary<string, object>());
            new Init().GetInitInfo();
            GameInstallMain.Initialize(this);

            webView = new WebView2 { Dock = DockStyle.Fill };
            Controls.Add(webView);
            Load += async (s, e) => await StartPageAsync();
            FormClosed += (s, e) => WindowsInfo.BeforeExit("close_window");
        }

        /// <summary>
        /// The /LANG= value (saved), else the saved launcher language, else the system's.
        /// </summary>
        private static void SetStartLanguage()
        {
            Library library = new Library();
            string culture;
            if (DefineConfig.SetUpBagLang != "")
            {
                culture = LanguageManager.WhichCultrue(DefineConfig.SetUpBagLang);
                library.SetLancherLangRegistry(culture);
            }
            else
            {
                var (found, saved) = library.GetLancherLanguageValue();
                culture = LanguageManager.WhichCultrue(found && !string.IsNullOrEmpty(saved) ? saved : CultureInfo.CurrentUICulture.Name);
            }
            LanguageManager.SetCulture(new CultureInfo(culture));
        }

        private async Task StartPageAsync()
        {
            new WebView2Optimizer().CleanupCache();
            if (!WebView2Optimizer.IsWebView2RuntimeInstalled())
            {
                await WebView2Optimizer.InstallWebView2Runtime();
            }
            WebView2Optimizer.PreinitializeAsync();
            for (int i = 0; WebView2Optimizer.webview2Env == null && i < 50; i++)
            {
                await Task.Delay(100);
            }
            await webView.EnsureCoreWebView2Async(WebView2Optimizer.webview2Env);
            webView.CoreWebView2.AddHostObjectToScript("jsCallForm", new JsCallForm());
            noticeToJs = new NoticeToJsFunc(webView.CoreWebView2);
            webView.CoreWebView2.Navigate(new Uri(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "web", "index.html")).AbsoluteUri);
            await new GameDownInfo().InitGameDownInfo(this);
        }

        private void OnUi(Action action)
        {
            if (IsDisposed)
            {
                return;
            }
            if (InvokeRequired)
            {
                BeginInvoke(action);
            }
            else
            {
                action();
            }
        }

        private DialogResult Pop(string key, MessageBoxButtons buttons, params object[] args)
        {
            return MessageBox.Show(this, string.Format(LanguageManager.GetString(key), args), LanguageManager.GetString("Title"), buttons);
        }

        /// <summary>
        /// The page gets a CustomEvent named name whose detail is args.
        /// </summary>
        public void ExecuteScript(string name, string args)
        {
            OnUi(() => _ = noticeToJs?.SendAsync(name, new { detail = args }));
        }

        public void LancherMin()
        {
            OnUi(() => WindowState = FormWindowState.Minimized);
        }

        public void RestoreForm()
        {
            OnUi(() =>
            {
                WindowState = FormWindowState.Normal;
                Activate();
            });
        }

        public void PopWlanError()
        {
            OnUi(() =>
            {
                if (Pop("WlanError", MessageBoxButtons.RetryCancel) == DialogResult.Retry)
                {
                    _ = new GameDownInfo().InitGameDownInfo(this);
                }
            });
        }

        public void NotFindGamePop()
        {
            OnUi(() => Pop("NotFindGame", MessageBoxButtons.OK));
        }

        public void AuthPermissinPop()
        {
            OnUi(() =>
            {
                if (Pop("AuthPermission", MessageBoxButtons.YesNo) == DialogResult.Yes)
                {
                    PermissionChecker.RestartAsAdmin();
                }
            });
        }

        public void NeedSpaceWinPop(long needSpace, Action cancel, Action retry)
        {
            OnUi(() =>
            {
                if (Pop("NeedSpace", MessageBoxButtons.RetryCancel, new DeviceInfo().TurnByteToWhichUnit(needSpace)) == DialogResult.Retry)
                {
                    retry?.Invoke();
                }
                else
                {
                    cancel?.Invoke();
                }
            });
        }

        public void UnzipErrorRetry()
        {
            OnUi(() =>
            {
                if (Pop("UnzipError", MessageBoxButtons.RetryCancel) == DialogResult.Retry)
                {
                    ConfirmUnzipErrorRetry();
                }
            });
        }

        /// <summary>
        /// Starts the install again; it resumes from the step the files on disk show.
        /// </summary>
        public void ConfirmUnzipErrorRetry()
        {
            OnUi(() =>
            {
                DataUpload.AddSSReport(DataUpload.SSEvent.mj_pc_game_download_retry, new Dictionary<string, object>());
                _ = GameInstallMain.Instance.ToStartInstallGame();
            });
        }

        public void GameDownLoadFileHasChange()
        {
            OnUi(() =>
            {
                Pop("FileChanged", MessageBoxButtons.OK);
                GameInstallMain.Instance.DeleteTrunkForder();
                _ = GameInstallMain.Instance.ToStartInstallGame();
            });
        }

        public bool UninstallConfirmPop()
        {
            return Pop("UninstallConfirm", MessageBoxButtons.YesNo) == DialogResult.Yes;
        }

        /// <summary>
        /// Tells the user why the game could not be removed, by the error type DeleteGamePath gives.
        /// </summary>
        public void UninstallErrorPop(string errorType, string errorMessage)
        {
            string key = errorType == "process_running" ? "UninstallRunning" : errorType == "Access" ? "UninstallAccess" : "UninstallFailed";
            OnUi(() => Pop(key, MessageBoxButtons.OK, errorMessage));
        }
    }
}
