/*
 * Downloads the game archive in ranged chunks, joins and extracts it, records the install in the
 * registry and launches the installed game. ToStartInstallGame refreshes the remote file info and
 * install records, then DownloadGame asks GameInstallInWhichStep where to resume: chunk download
 * (Download, GetTrunkNum, TrunkTaskDown, DownloadChunkAsync, StreamCopyAsync), joining the chunk
 * files (CompareFile), or extraction (Unzip, HandleLargeFileAsync, ExtraComplete). Progress is
 * kept in the static gameDownProcessInfo and in the trunkList chunk records, and a two-second
 * timer sends it to the form as NoticeDownProgress script calls. One CancellationTokenSource per
 * download run, cancelled by PauseAll, stops every chunk task at once. Initialize must run before
 * Instance is read, or Instance throws.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using static PcLancher.Form1;
using static System.Windows.Forms.VisualStyles.VisualStyleElement;
namespace PcLancher
{
    /// <summary>
    /// Download state such as trunkList, _globalCts and the task bookkeeping lives in instance
    /// fields. The form reference and gameDownProcessInfo are static, so every instance shares
    /// them.
    /// </summary>
    class GameInstallMain
    {
        /// <summary>
        /// Set by the constructor when a form is given, and again by Initialize. Most UI calls
        /// reach it through ?., so with no form those notices and popups are skipped.
        /// </summary>
        public static Form1 _theForm;
        /// <summary>
        /// Guards singleton creation in Initialize, and the replacement and cancellation of
        /// _globalCts in TrunkTaskDown and PauseAll.
        /// </summary>
        private readonly static object _lockInstall = new object();
        /// <summary>
        /// Static and shared. GameInstallInWhichStep fills DownRealFile and TrunkForder, which
        /// CompareFile, Download and Unzip then read. Step and Progress choose what ToNoticeJs
        /// reports.
        /// </summary>
        public static readonly DownProcess gameDownProcessInfo = new DownProcess();
        /// <summary>
        /// Taken once in the constructor. Its TotalSize sizes the chunks in GetTrunkNum, decides
        /// whether the archive on disk is complete, and is the denominator of the download
        /// percentage in ToNoticeJs.
        /// </summary>
        public GameDownInfoStruct baseGameInfo;

        /// <summary>
        /// Recreated at the start of every TrunkTaskDown run. Cancelling it stops semaphore waits,
        /// HTTP requests and stream copies for all chunks, because each chunk's linked source
        /// follows it.
        /// </summary>
        private CancellationTokenSource _globalCts;

        // 存储实例
        private static GameInstallMain _instance;
        /// <summary>
        /// Each chunk task, already wrapped in its cleanup continuation, is appended here and
        /// awaited with Task.WhenAll at the end of TrunkTaskDown.
        /// </summary>
        private List<Task> tasks = new List<Task>();

        /// <summary>
        /// Maps each running chunk task to its linked token source, so the sources can be disposed
        /// once every task has finished.
        /// </summary>
        private ConcurrentDictionary<Task, CancellationTokenSource> _taskMap;

        private readonly object _syncLock = new object();
        /// <summary>
        /// A null form leaves the static _theForm as it was, so constructing without a form does
        /// not clear an existing one.
        /// </summary>
        public GameInstallMain(Form1 theFormF)
        {
            if (theFormF != null)
                _theForm = theFormF;

            baseGameInfo = GameDownInfo.InitGameDownInfoData;
        }

        // 静态初始化方法
        public static void Initialize(Form1 theFormF)
        {
            // The first call wins: once an instance exists, later calls return without replacing
            // the instance or the form.
            if (_instance != null)
                return;

            lock (_lockInstall)
            {
                _instance = new GameInstallMain(theFormF);
                _theForm = theFormF;
            }
        }

        // 提供实例访问
        public static GameInstallMain Instance
        {
            get
            {
                if (_instance == null)
                    throw new InvalidOperationException("调用Initialize before");
                return _instance;
            }
        }

        /// <summary>
        /// Written only through SetInWhichStep; StopInstall pauses the download only when this
        /// value is 2.
        /// </summary>
        private int InWhichStep;
        public int GetInWhichStep() { return InWhichStep; }
        public void SetInWhichStep(int step) { InWhichStep = step; }
        public DownProcess GetGameInfoInstall()
        {
            return gameDownProcessInfo;
        }
        public List<TrunkInfo> trunkList;

        /// <summary>
        /// Mutable progress record for the current install, shared through the static
        /// gameDownProcessInfo.
        /// </summary>
        public class DownProcess
        {
            public int Error { get; set; }
            public long CurrentSize { get; set; }
            public bool IsInit { get; set; }
            /// <summary>
            /// PauseAll sets this to true and ToStartInstallGame clears it. TrunkTaskDown stops
            /// scheduling further chunks while it is true.
            /// </summary>
            public bool IsStop { get; set; }
            /// <summary>
            /// Extraction percentage written by UpdateProgress. ToNoticeJs reports it whenever Step
            /// is not 1.
            /// </summary>
            public int Progress { get; set; }
            public int LastTime { get; set; }
            public int Time { get; set; }

            //0 没开启安装 1有开启安装，设置里看到的
            public int Step { get; set; }
            public long TimeBegin { get; set; }

            /// <summary>
            /// Game name plus archive extension. The chunk folder is named after it with "_trunk"
            /// appended, so it must be set before any path is built.
            /// </summary>
            public string DownFileName { get; set; }
            /// <summary>
            /// Full path of the joined archive: DownForder combined with DownFileName.
            /// </summary>
            public string DownRealFile { get; set; }
            public string TrunkForder { get; set; }
            public Process ZipProcess { get; set; }
        }
        /// <summary>
        /// One byte range of the remote archive, stored in its own file named "trunk_&lt;Index&gt;"
        /// inside the trunk folder.
        /// </summary>
        public class TrunkInfo
        {
            public int Index { get; set; }
            public string TrunkName { get; set; }
            public long TotalSize { get; set; }
            /// <summary>
            /// SizeStart and SizeEnd are inclusive byte offsets in the remote file and become the
            /// HTTP Range header.
            /// </summary>
            public long SizeStart { get; set; }
            public long SizeEnd { get; set; }
            public bool IsCompleted { get; set; }
            /// <summary>
            /// Bytes already in this chunk's file. StreamCopyAsync adds to it after every buffer,
            /// and ToNoticeJs sums it across all chunks.
            /// </summary>
            public long HasDown { get; set; }
        }
        /// <summary>
        /// Builds one progress notice and sends it to the page script as JSON. During download
        /// (Step 1) it derives bytes and percent from the chunk records; in any other step it
        /// reports the extraction Progress.
        /// </summary>
        public async Task ToNoticeJs(string install_type, int progress)
        {
            NoticeToJsFunc js_args = new NoticeToJsFunc();
            js_args.install_type = install_type;
            if (gameDownProcessInfo.Step == 1)
            {
                long totalSize = baseGameInfo.TotalSize;
                // An unknown total sends no notice at all, which also avoids dividing by zero
                // below.
                if (totalSize == 0)
                {
                    return;
                }
                long cur = 0;
                if (trunkList != null)
                    for (int i = 0; i < trunkList.Count; i++)
                    {
                        cur += trunkList[i].HasDown;
                    }
                js_args.all_size = new DeviceInfo().TurnByteToWhichUnit(baseGameInfo.TotalSize, 1);
                js_args.has_down = new DeviceInfo().TurnByteToWhichUnit(cur, 1);

                if (cur > 0)
                    js_args.progress = Math.Round((double)cur / baseGameInfo.TotalSize * 100, 2);
                else
                    js_args.progress = 0;
            }
            else
            {
                js_args.progress = gameDownProcessInfo.Progress;
            }
            _theForm?.ExecuteScript("NoticeDownProgress", JsonConvert.SerializeObject(js_args));
        }
        /// <summary>
        /// Json.NET writes these lower-case property names as-is, so they are the keys the page
        /// script reads. progress is nullable, so a notice that leaves it unset, as CompareFile's
        /// does, sends null.
        /// </summary>
        public class NoticeToJsFunc
        {
            public double? progress { get; set; }
            public string install_type { get; set; }
            public string has_down { get; set; }
            public string all_size { get; set; }
        }
        /// <summary>
        /// Called from the game process's Exited handler. Clearing gamestartProcess makes the next
        /// StartGame launch a new process instead of trying to focus the old one.
        /// </summary>
        public void GameCleanup(Form1 _mainForm)
        {
            gamestartProcess = null;
            Console.WriteLine("游戏退出");
            _mainForm?.RestoreForm();
        }
        /// <summary>
        /// Opens the game folder in the shell, trying three sources in order: the path recorded at
        /// install, the directory of GameFullExeFile, and DownForder/&lt;game
        /// name&gt;/UnzipGameDir. If no candidate exists on disk, the form's not-found popup is
        /// shown instead.
        /// </summary>
        public async void FindGamePath()
        {
            string selecedPath = "";
            GameInstallInfo gameInstall = new GameInstallInfo();
            string gamepath = gameInstall.GameStarPath();

            //优先取安装的
            if (gamepath != "" && gamepath != null && Directory.Exists(gamepath))
            {
                selecedPath = Path.GetDirectoryName(gamepath);
                Console.WriteLine("selecedPath has reg:" + selecedPath);
            }
            else if (Init.initInfo.GameFullExeFile != null)
            {
                selecedPath = Path.GetDirectoryName(Init.initInfo.GameFullExeFile);
                Console.WriteLine("selecedPath GameFullExeFile:" + selecedPath);
            }
            else if (Init.initInfo.DownForder != null && DefineConfig.GetGameName() != null && Init.initInfo.UnzipGameDir != null)
            {
                selecedPath = Path.Combine(Init.initInfo.DownForder, DefineConfig.GetGameName(), Init.initInfo.UnzipGameDir);
                Console.WriteLine($"selecedPath downforder:{Init.initInfo.DownForder} {DefineConfig.GetGameName()} {Init.initInfo.UnzipGameDir}");
            }
            Console.WriteLine("游戏查找目录:" + selecedPath);
            // All three sources failing leaves selecedPath empty, which also ends up here.
            if (selecedPath == null || selecedPath == "" || !Directory.Exists(selecedPath))
            {
                _theForm?.NotFindGamePop();
                return;
            }
            DirectoryOpener.OpenFolder(selecedPath);
            return;
        }
        /// <summary>
        /// Launches the installed game with its error output logged, then minimises the launcher.
        /// If a launched game is still running, that window is brought to the front instead and
        /// nothing new starts. Any exception is logged only.
        /// </summary>
        public async Task StartGame(Form1 _mainForm)
        {
            try
            {

                // gamestartProcess is only non-null between a launch and GameCleanup, so this
                // check is meant to catch a second click while the game runs.
                if (gamestartProcess != null)
                {
                    if (CheckProcessIdIsRun())
                    {
                        Console.WriteLine("已经有游戏运行中");
                        ProcessHelper.BringToFront(gamestartProcess);
                        return;
                    }
                }
                string gamePath = Init.initInfo.GameFullExeFile;
                if (!File.Exists(gamePath))
                {
                    Console.WriteLine("找不到游戏目录");
                    _theForm?.NotFindGamePop();
                    return;
                }

                gamestartProcess = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = gamePath ?? "",
                        UseShellExecute = false,        // 必须为false才能重定向输出
                        RedirectStandardError = true    // 捕获错误输出
                    },
                    EnableRaisingEvents = true      // 启用进程退出事件
                };
                gamestartProcess.Start();
                // The handler must be attached before BeginErrorReadLine, which starts the
                // asynchronous reading of stderr lines.
                gamestartProcess.ErrorDataReceived += (s, e) =>
                {
                    Console.WriteLine("游戏启动ERROR: " + e.Data);//错误信息
                };
                gamestartProcess.BeginErrorReadLine();
                // 当进程退出时触发
                gamestartProcess.Exited += (s, args) => { GameCleanup(_mainForm); };

                
                _mainForm.LancherMin();
            }
            catch (Exception ex)
            {
                // 捕获异常
                Console.WriteLine($"游戏启动失败:{ex}");
            }
        }
        /// <summary>
        /// Checks that the saved process id still belongs to a process with the same name, so an id
        /// reused by an unrelated program does not count as the game running.
        /// </summary>
        public bool CheckProcessIdIsRun()
        {
            if (gamestartProcess != null)
            {
                string processName = gamestartProcess.ProcessName.ToLower();
                //检验当前进程ID的进程存不存在，存在再判断进程名称
                Process target = Process.GetProcessById(gamestartProcess.Id);
                string runName = target?.ProcessName.ToLower() ?? "";
                if (runName == processName)
                {
                    return true;
                }

            }
            return false;
        }
        /// <summary>
        /// Reports the install stage and download progress for the UI without changing anything on
        /// disk. Only the download stage reports bytes and percent; the other stages return empty
        /// size strings and 0.
        /// </summary>
        public async Task<(string installStep, double progress, string downSize, string allSize)> InstallGameInfoGetAsync()
        {
            GameInstallInfo gameInstall = new GameInstallInfo();
            string oldGamePath = gameInstall.GameInstallPath();

            GameDownInfo downInfo = new GameDownInfo();
            GameDownInfoStruct gameBaseInfo = downInfo.GetGameDownInfoData();
            Console.WriteLine($"InstallGameInfoGetAsync gameBaseInfo:{gameBaseInfo}");
            string gamePath = Init.initInfo.DownForderBase;
            Init init = new Init();
            init.SetDownForder(Path.Combine(gamePath, DefineConfig.GetGameName()));
            // DownFileName must be set before GameInstallInWhichStep, which builds both
            // DownRealFile and TrunkForder from it.
            gameDownProcessInfo.DownFileName = DefineConfig.GetGameName() + Init.initInfo.GameZipExtention;
            // isJustCheck true keeps a partial archive on disk, so a status query never deletes
            // anything.
            int oldStep = GameInstallInWhichStep(true).step;
            string installStep = "download";
            Console.WriteLine($"InstallGameInfoGetAsync gameInstallStep.Step:{oldStep}");
            // Step 1 means a joined archive exists but has the wrong size, so the chunks still
            // need merging ("before_unzip"). Step 2 means the archive is complete and only
            // extraction remains.
            switch (oldStep)
            {
                case 1:

                    installStep = "before_unzip";
                    break;
                case 2:
                    installStep = "unzip";
                    break;
                default:
                    installStep = "download";
                    break;
            }
            double progress = 0;
            long hasDownSize = 0;
            string hasDownSizeStr = "";
            string allSize = "";
            if (oldStep == 0)
            {
                // TrunkForder was just filled by GameInstallInWhichStep. GetTrunkNum rebuilds
                // trunkList and reads each chunk file's length into HasDown.
                if (Directory.Exists(gameDownProcessInfo.TrunkForder))
                {
                    await GetTrunkNum();
                    foreach (TrunkInfo trunkInfo in trunkList)
                    {
                        hasDownSize += trunkInfo.HasDown;
                    }
                }
                hasDownSizeStr = new DeviceInfo().TurnByteToWhichUnit(hasDownSize, 1);
                allSize = new DeviceInfo().TurnByteToWhichUnit(gameBaseInfo.TotalSize, 1);

                // Example: 300 MiB of a 1200 MiB archive gives 25.00. Sizes of 0 or 1 byte leave
                // progress at 0.
                if (hasDownSize > 1)
                {
                    progress = Math.Round((double)hasDownSize / gameBaseInfo.TotalSize * 100, 2);
                }
            }
            // 返回分析结果
            return (installStep, progress, hasDownSizeStr, allSize);
        }


        /// <summary>
        /// Entry point for installing. It marks an install as running, reloads the remote file
        /// info, and stops with PauseAll if that info is not ready. It then points the download
        /// folder at &lt;gamePath&gt;/&lt;game name&gt;, syncs the registry records, and hands off
        /// to DownloadGame.
        /// </summary>
        public async Task ToStartInstallGame(string gamePath = "")
        {
            GameDownInfo.InitGameDownInfoData.IsInstallIng = true;
            Console.WriteLine("game start install...." + GameDownInfo.InitGameDownInfoData.DownGameUrl);
            GameInstallInfo gameInstall = new GameInstallInfo();
            Library regLibrary = new Library();
            //刷新游戏安装信息 安装进度是否有数据
            InitInfo initData = Init.initInfo;
            string gameName = DefineConfig.GetGameName();
            Console.WriteLine($"game start initData....initData.DownForderBase:{initData.DownForderBase} initData.UnzipGameDir:{initData.UnzipGameDir}");
            await new GameDownInfo().InitGameDownInfo(_theForm);
            GameDownInfoStruct baseInfo = new GameDownInfo().GetGameDownInfoData();

            // With no total size the chunks cannot be sized, so the install is paused rather than
            // started.
            if (!baseInfo.IsInit || baseInfo.TotalSize == 0)//不已经初始化完毕，重试吧
            {
                PauseAll();
                Console.WriteLine("pause all 因初始化数据未准备而 暂停");
                return;
            }

            //检查安装记录有没有安装该版本
            string oldGamePath = gameInstall.GameInstallPath();
            if (gamePath == "")
            {
                gamePath = initData.DownForderBase;
            }
            Init init = new Init();
            init.SetDownForder(Path.Combine(gamePath, gameName));
            gameDownProcessInfo.DownFileName = gameName + initData.GameZipExtention;
            Console.WriteLine("game start install 2...." + gameName);
            // A first install, or one moved to another location, writes the path, version, MD5 and
            // ETag. The same location only compares and refreshes the stored ETag.
            if (oldGamePath == null || oldGamePath == "" || oldGamePath != gamePath)
            {
                //为空表示没有安装过，更新路径与版本记录
                //记录安装信息
                regLibrary.SetRegistry(GameInstallInfo.REG_GAME_INSTALL_PATH, gamePath);
                regLibrary.SetRegistry(GameInstallInfo.REG_GAME_INSTALL_VERSION, baseInfo.DownVersion);
                regLibrary.SetRegistry(GameInstallInfo.REG_GAME_INSTALL_ZIP_MD5, baseInfo.DownfileMd5);
                regLibrary.SetRegistry(GameInstallInfo.REG_GAME_INSTALL_ETAG, baseInfo.DownFileMeta);
            }
            else
            {
                //检查文件是否改变
                string oldEtag = new GameInstallInfo().GameDownEtag();
                // A different ETag means the remote archive changed, so chunks already on disk
                // belong to the old file and are discarded. This relies on DownFileName being set
                // just above.
                if (baseInfo.DownFileMeta != oldEtag)
                {
                    DeleteTrunkForder();
                }
                regLibrary.SetRegistry(GameInstallInfo.REG_GAME_INSTALL_ETAG, baseInfo.DownFileMeta);
            }
            gameDownProcessInfo.IsStop = false;

            Console.WriteLine("game start DownloadGame...." + GameDownInfo.InitGameDownInfoData.DownGameUrl);
            // DownloadGame is async void, so this method returns as soon as the first awaited step
            // inside it yields.
            DownloadGame(GameDownInfo.InitGameDownInfoData.DownGameUrl);
        }

        /// <summary>
        /// Removes &lt;DownForder&gt;/&lt;DownFileName&gt;_trunk together with every chunk file in
        /// it; errors are only logged.
        /// </summary>
        public void DeleteTrunkForder()
        {
            
            string trunkForderName = gameDownProcessInfo.DownFileName + "_trunk";
            DeleteFolder(Path.Combine(Init.initInfo.DownForder, trunkForderName));
        }
        public void StopInstall()
        {
            if (GetInWhichStep() == 2)
            {
                PauseAll();
            }
        }

        /// <summary>
        /// Works out the next stage from the joined archive and stores its path and the trunk
        /// folder path in gameDownProcessInfo for the later stages. It returns 0 when no archive
        /// exists yet (download), 1 when a partial archive exists (merge the chunks again), and 2
        /// when its length equals baseGameInfo.TotalSize (extract). It never returns 3.
        /// </summary>
        public (long totalSize, int step) GameInstallInWhichStep(bool isJustCheck = false)
        {
            string downRealFile = Path.Combine(Init.initInfo.DownForder, gameDownProcessInfo.DownFileName);
            gameDownProcessInfo.DownRealFile = downRealFile;
            string trunkForderName = gameDownProcessInfo.DownFileName + "_trunk";
            string trunkForder = Path.Combine(Init.initInfo.DownForder, trunkForderName);
            gameDownProcessInfo.TrunkForder = trunkForder;
            //判断目录里有没有文件
            Console.WriteLine("downrealfile:" + downRealFile + ".");
            int step = 0;
            long realDownSize = 0;
            if (File.Exists(downRealFile))
            {
                // The file is opened only to read its length; the stream is closed before any
                // delete.
                using (var downFileStream = File.Open(downRealFile, FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
                {
                    realDownSize = downFileStream.Length;
                }
                if (realDownSize == baseGameInfo.TotalSize)
                {
                    step = 2;//拆包完了，下一步是拆分
                }
                else
                {
                    // Outside a pure check, the partial archive is deleted so that CompareFile can
                    // rebuild it from the chunks.
                    if (!isJustCheck)
                        File.Delete(downRealFile);
                    step = 1;//未下载完毕，下载也行 拆包，下一步是对比文件并下载
                }
            }
            // 返回分析结果
            return (realDownSize, step);
        }
        /// <summary>
        /// Runs the stage chosen by GameInstallInWhichStep. Step 1 rebuilds trunkList from the
        /// chunk files before CompareFile joins them, because CompareFile iterates that list.
        /// </summary>
        public async void DownloadGame(string GameDownUrl)
        {
            int nextStep = GameInstallInWhichStep(false).step;
            Console.WriteLine($"step:{nextStep}.");
            if (nextStep == 0)
            {
                Console.WriteLine("step->继续下载.");
                await Download(GameDownUrl);
            }
            else if (nextStep == 1)
            {
                await GetTrunkNum();
                await CompareFile();
            }
            else if (nextStep == 2)
            {
                await Unzip();
            }
            else if (nextStep == 3)
            {
                GameDownInfo.InitGameDownInfoData.IsInstallIng = false;
            }
        }
        /// <summary>
        /// Download stage. It sets Step 1 so ToNoticeJs reports bytes, makes sure the trunk folder
        /// exists, and rebuilds the chunk list. It then runs TrunkTaskDown while a timer pushes a
        /// progress notice every two seconds.
        /// </summary>
        public async Task Download(string GameDownUrl)
        {
            gameDownProcessInfo.Step = 1;
            try
            {
                string downTrunkFile = gameDownProcessInfo.TrunkForder;
                Console.WriteLine($"downTurnkFolder:{downTrunkFile}");
                if (!Directory.Exists(downTrunkFile)) { Directory.CreateDirectory(downTrunkFile); }
                Console.WriteLine("begin GetTrunkNum");
                await GetTrunkNum();
                Console.WriteLine("after GetTrunkNum");
                // 定义进度通知计时器  每2秒通知一次
                var progressTimer = new BackgroundTimerService(
                        TimeSpan.FromSeconds(2), // 每2秒执行一次
                        () => ToNoticeJs("download", 0)
                    );

                // 启动服务
                progressTimer.Start();
                // The timer is stopped only after this await returns normally.
                await TrunkTaskDown(GameDownUrl, downTrunkFile);

                progressTimer?.Stop();
                progressTimer?.Dispose();
            }
            catch (UnauthorizedAccessException ex)
            {
                Console.WriteLine($"create trunk :{ex.Message}");
                _theForm?.AuthPermissinPop();
            }
            catch (IOException ex) when (ex.HResult == unchecked((int)0x80070070))
            {
                // 空间不足的专属处理
                Console.WriteLine($"create trunk 磁盘空间不足1:{ex.Message}");
                // The prompt asks for twice the archive size. For example, a 10 GB archive asks
                // for 20 GB, covering the archive plus its extracted files.
                long needSpace = GameDownInfo.InitGameDownInfoData.TotalSize * 2;
                _theForm?.NeedSpaceWinPop(needSpace, null, _theForm.ConfirmUnzipErrorRetry);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"create trunk other message :{ex.Message}");
            }
        }
        /// <summary>
        /// Extraction stage. It reports the install start, sets Step 2 so notices carry the
        /// extraction percentage, and runs HandleLargeFileAsync under the two-second notice timer.
        /// Failures outside the permission and disk-full cases show the retry popup and send an
        /// error report with the full exception text.
        /// </summary>
        public async Task Unzip()
        {
            DataUpload.AddSSReport(DataUpload.SSEvent.mj_pc_game_install_begin, new Dictionary<string, object> { { "download_path", Init.initInfo.DownForder } });
            gameDownProcessInfo.Step = 2;
            try
            {
                //通知前端开始解压缩
                var progressTimer = new BackgroundTimerService(
                        TimeSpan.FromSeconds(2), // 每2秒执行一次
                        () => ToNoticeJs("unzip", 0)
                    );

                // 启动服务
                progressTimer.Start();
                string downPath = gameDownProcessInfo.DownRealFile;
                // HandleLargeFileAsync catches its own exceptions, so the catches here mostly see
                // errors from the report or timer setup.
                await HandleLargeFileAsync(downPath, Init.initInfo.DownForder);
                Console.WriteLine("to unzip");


                progressTimer.Stop();
                progressTimer.Dispose();
                progressTimer = null;
            }
            catch (UnauthorizedAccessException ex)
            {
                Console.WriteLine($"create trunk :{ex.Message}");
                _theForm?.AuthPermissinPop();
            }
            catch (IOException ex) when (ex.HResult == unchecked((int)0x80070070))
            {
                // 空间不足的专属处理
                Console.WriteLine($"create trunk 磁盘空间不足2:{ex.Message}");
                long needSpace = GameDownInfo.InitGameDownInfoData.TotalSize * 2;
                _theForm?.NeedSpaceWinPop(needSpace, null, _theForm.ConfirmUnzipErrorRetry);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Unzip error:{ex.Message}");
                _theForm?.UnzipErrorRetry();

                string content = $"Unzip Exception:\n{ex.ToString()}";
                HttpServiceApi.ErrorReport(new Dictionary<string, string> { { "content", content + "\n \n" } });
            }
        }

        /// <summary>
        /// Completion callback from the extractor. At 100 percent it checks that the game
        /// executable exists. If so, it records the launch path and install data in the registry,
        /// marks Step 3, deletes the archive and tells the page the game can start. A missing
        /// executable shows the retry popup and is reported.
        /// </summary>
        public void ExtraComplete(int percent)
        {
            Console.WriteLine($"unzip complete:{percent}");
            if (percent >= 100)
            {
                Console.WriteLine($"DownForder:{Init.initInfo.DownForder} UnzipGameDir:{Init.initInfo.UnzipGameDir} GameExeFile:{Init.initInfo.GameExeFile}");
                // The expected executable is <DownForder>/<UnzipGameDir>/<GameExeFile>. The same
                // composition is FindGamePath's last fallback folder.
                string gameFile = Path.Combine(Init.initInfo.DownForder, Init.initInfo.UnzipGameDir, Init.initInfo.GameExeFile);
                Console.WriteLine("realy game file:" + gameFile);
                if (File.Exists(gameFile))
                {

                    DataUpload.AddSSReport(DataUpload.SSEvent.mj_pc_game_installfinished, new Dictionary<string, object> { { "download_path", Init.initInfo.DownForder } });
                    //写注册表数据
                    Library regLibrary = new Library();
                    regLibrary.SetRegistry(GameInstallInfo.REG_GAME_START_EXE, gameFile);
                    regLibrary.SetRegistry(GameInstallInfo.REG_GAME_INSTALL_TIME, "100");
                    regLibrary.SetRegistry(GameInstallInfo.REG_GAME_INSTALL_GAMECOMPANY, Init.initInfo.GameCompanyName);
                    regLibrary.SetRegistry(GameInstallInfo.REG_GAME_INSTALL_GAMEPRODUCTNAME, Init.initInfo.GameProductName);
                    gameDownProcessInfo.Step = 3;
                    // StartGame reads GameFullExeFile, so setting it here lets the game launch
                    // without a restart.
                    Init.initInfo.GameFullExeFile = gameFile;
                    GameDownInfo.InitGameDownInfoData.IsInstallIng = false;
                    // DownRealFile already starts with DownForder, and Path.Combine returns its
                    // second argument unchanged when that argument is rooted. A failed delete is
                    // logged and the install still counts as done.
                    try
                    {
                        //这个文件也可以删了
                        File.Delete(Path.Combine(Init.initInfo.DownForder, gameDownProcessInfo.DownRealFile));
                        Console.WriteLine("delete trunkfile success");
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("delete trunkfile error:" + ex.Message);
                    }
                    //通知前端安装完毕，显示开始游戏按钮，可以点击游戏了
                    _theForm?.ExecuteScript("ToStartGame", "");
                }
                else
                {

                    Console.WriteLine("解压安装失败 弹出用户重试");
                    _theForm?.UnzipErrorRetry();
                    string content = $"Unzip complete but gameExe not exsits! gameExe:{gameFile}";
                    HttpServiceApi.ErrorReport(new Dictionary<string, string> { { "content", content + "\n \n" } });
                }
            }
        }
        private delegate void UpdateProgressDelegate(int percent);
        /// <summary>
        /// Receives extraction progress through the Progress&lt;double&gt; created in
        /// HandleLargeFileAsync, truncated to a whole percent.
        /// </summary>
        private void UpdateProgress(int percent)
        {
            gameDownProcessInfo.Progress = percent;
        }

        /// <summary>
        /// Extracts zipFile into gamePath after checking free space. If the archive reports an
        /// unpacked size that is at least the free space on the target drive, it shows the space
        /// popup and returns without extracting.
        /// </summary>
        private async Task HandleLargeFileAsync(string zipFile, string gamePath)
        {
            try
            {
                // Progress<T> posts each report to the SynchronizationContext captured here, so
                // progress updates run on the context that called this method.
                progress = new Progress<double>(p => UpdateProgress((int)p));
                long needSpace = await SevenZipHelper.GetZipFileUnzipSize(zipFile, null);
                // A size of 0 or less from the helper skips the space check and extracts anyway.
                if (needSpace > 0)
                {
                    DeviceInfo deviceInfo = new DeviceInfo();
                    long remainSpace = deviceInfo.WindowsForderFreeSpace(gamePath);
                    // Example: 30 GB to unpack with 25 GB free shows the popup and stops. With 40
                    // GB free, extraction goes ahead.
                    if (needSpace >= remainSpace)
                    {
                        _theForm?.NeedSpaceWinPop(needSpace, null, _theForm.ConfirmUnzipErrorRetry);
                        return;
                    }
                }
                // ExtraComplete is passed as the completion callback, so registry writes and the
                // start-game notice happen there, not after this await.
                await SevenZipHelper.ExtractAsync(zipFile, gamePath, null, ExtraComplete, progress);
            }
            catch (UnauthorizedAccessException ex)
            {
                Console.WriteLine($"create trunk :{ex.Message}");
                _theForm?.AuthPermissinPop();
            }
            catch (IOException ex) when (ex.HResult == unchecked((int)0x80070070))
            {
                Console.WriteLine($"create trunk 磁盘空间不足3:{ex.Message} ex.HResult:{ex.HResult}");
                long needSpace = GameDownInfo.InitGameDownInfoData.TotalSize * 2;
                _theForm?.NeedSpaceWinPop(needSpace, null, null);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"HandleLargeFileAsync Unzip error:{ex.Message} ex.HResult:{ex.HResult}");
                _theForm?.UnzipErrorRetry();
            }
        }
        /// <summary>
        /// Joins the chunk files, in trunkList order, into the single archive at DownRealFile. If
        /// any chunk file is missing, the partial archive is deleted and the download pauses for a
        /// restart. Otherwise the trunk folder is removed and extraction starts. It relies on
        /// trunkList and both paths having been filled beforehand.
        /// </summary>
        public async Task CompareFile()
        {
            try
            {
                NoticeToJsFunc js_args = new NoticeToJsFunc();
                js_args.install_type = "before_unzip";
                _theForm?.ExecuteScript("NoticeDownProgress", JsonConvert.SerializeObject(js_args));

                string trunkForder = gameDownProcessInfo.TrunkForder ?? "";
                string finalFilePath = gameDownProcessInfo.DownRealFile ?? ""; ;
                Console.WriteLine($"finalpath:{finalFilePath}");

                int bufferSize = 81920; // 80KB 缓冲区
                // FileMode.Create truncates any earlier archive, so a retry always rebuilds it
                // from the first byte.
                using (var finalFileStream = new FileStream(finalFilePath, FileMode.Create, FileAccess.Write, FileShare.None, bufferSize, useAsync: true))
                {
                    // 1. 遍历所有分片文件

                    bool isCanCompare = true;
                    // List order equals byte order because GetTrunkNum assigns ascending,
                    // contiguous ranges by index.
                    for (int i = 0; i < trunkList.Count; i++)
                    {
                        string trunkFilePath = Path.Combine(trunkForder, trunkList[i].TrunkName ?? "");

                        // 2. 打开分片文件
                        if (!File.Exists(trunkFilePath))
                        {
                            isCanCompare = false;
                            break;
                        }
                        using (var chunkStream = new FileStream(trunkFilePath, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize, useAsync: true))
                        {
                            // 3. 异步拷贝分片到最终文件
                            await chunkStream.CopyToAsync(finalFileStream);
                        }
                    }
                    // 4. 关闭最终文件流
                    finalFileStream.Close();
                    if (!isCanCompare)
                    {//分片文件不完整
                        File.Delete(finalFilePath);
                        PauseToDeleteTrunk();
                        return;
                    }
                    else//解压
                    {
                        Console.WriteLine("is's to compare");
                        //重点存储路径目录文件 要删掉 临时
                        DeleteFolder(trunkForder);
                        // Unzip is not awaited, so CompareFile returns while extraction runs.
                        // Unzip handles its own errors.
                        Unzip();
                    }
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                Console.WriteLine($"create trunk :{ex.Message}");
                _theForm?.AuthPermissinPop();
            }
            catch (IOException ex) when (ex.HResult == unchecked((int)0x80070070))
            {
                // 空间不足的专属处理

                Console.WriteLine($"create trunk 磁盘空间不足4:{ex.Message}");
                long needSpace = GameDownInfo.InitGameDownInfoData.TotalSize * 2;
                _theForm?.NeedSpaceWinPop(needSpace, null, _theForm.ConfirmUnzipErrorRetry);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Unzip error:{ex.Message}");
                string content = $"CompareFile Exception:\n{ex.ToString()}";
                HttpServiceApi.ErrorReport(new Dictionary<string, string> { { "content", content + "\n \n" } });
            }


        }

        /// <summary>
        /// Deletes a folder and everything in it. It returns quietly when the path is null or
        /// missing and only logs any other failure.
        /// </summary>
        public static void DeleteFolder(string folderPath = null, bool throwOnError = false)
        {
            try
            {
                if (folderPath == null || !Directory.Exists(folderPath))
                {
                    return;
                }

                // 删除前清除只读属性
                RemoveReadOnly(folderPath);

                // 递归删除目录及所有内容
                Directory.Delete(folderPath, true);

            }
            catch (Exception ex)
            {
                Console.WriteLine("DeleteForder error:" + ex.Message);
                //错误，不管
            }
        }

        /// <summary>
        /// Recursively sets every file below path to Normal attributes. Directory attributes are
        /// left as they are.
        /// </summary>
        private static void RemoveReadOnly(string path)
        {
            foreach (var file in Directory.GetFiles(path))
            {
                File.SetAttributes(file, FileAttributes.Normal);
            }

            foreach (var dir in Directory.GetDirectories(path))
            {
                RemoveReadOnly(dir);
            }
        }


        /// <summary>
        /// Returns the current download-run token source, which each TrunkTaskDown call replaces.
        /// </summary>
        public CancellationTokenSource CurrentToken
        {
            get
            {
                lock (_syncLock)
                {
                    return _globalCts;
                }
            }
        }
        /// <summary>
        /// Cancels the current run once; a source already cancelled is left alone.
        /// </summary>
        public void SafeCancel()
        {
            lock (_syncLock)
            {
                if (!_globalCts.IsCancellationRequested)
                {
                    _globalCts.Cancel();
                }
            }
        }

        /// <summary>
        /// Disposes the current source and installs a fresh, uncancelled one.
        /// </summary>
        public void ResetToken()
        {
            lock (_syncLock)
            {
                _globalCts?.Dispose();
                _globalCts = new CancellationTokenSource();
                Console.WriteLine($"令牌已重置，新令牌哈希: {_globalCts.GetHashCode()}");
            }
        }

        /// <summary>
        /// Downloads every unfinished chunk with at most five running at once, each retried up to
        /// three attempts. When all tasks end, it either tells the page the download stopped (if
        /// cancelled) or starts CompareFile. Chunk progress is written into trunkList by
        /// DownloadChunkAsync and StreamCopyAsync.
        /// </summary>
        public async Task TrunkTaskDown(string GameDownUrl, string downTrunkFile)
        {
            try
            {
                // 初始化或重置令牌源
                lock (_lockInstall)
                {
                    // A fresh source per run lets a paused download resume. A source that was
                    // already cancelled would end the new run immediately.
                    _globalCts?.Dispose();
                    _globalCts = new CancellationTokenSource();
                    _taskMap = new ConcurrentDictionary<Task, CancellationTokenSource>();
                }

                Console.WriteLine($"_globalCts set:{_globalCts.IsCancellationRequested}");
                // The expected ETag is read once per run. Every chunk response must match it, so
                // no chunk can mix bytes from two versions of the remote file.
                string CheckEtag = new GameDownInfo().GetGameDownInfoData().DownFileMeta;
                // 新增并发限制（控制最大并发数5）
                var semaphore = new SemaphoreSlim(5); // 5个并发槽位
                for (int i = 0; i < trunkList.Count; i++)
                {
                    // Cancellation while waiting throws OperationCanceledException, which the
                    // outer catch turns into the ToStopGame notice.
                    await semaphore.WaitAsync(_globalCts.Token); // 等待槽位

                    if (gameDownProcessInfo.IsStop || _globalCts.Token.IsCancellationRequested)
                        break;

                    int j = i; // 闭包变量修正
                    var chunk = trunkList[j];

                    // A finished chunk only has its byte count refreshed; no task is started for
                    // it.
                    if (chunk.IsCompleted)
                    {
                        trunkList[j].HasDown = trunkList[j].TotalSize;
                        continue;
                    }



                    // 创建分片临时文件路径

                    string tempFile = Path.Combine(downTrunkFile, chunk.TrunkName);

                    //防止下载过程中被删除文件
                    if (!File.Exists(tempFile))
                    {
                        // A chunk file deleted from outside while the download runs stops the
                        // whole run and asks the user to restart it.
                        Instance.PauseToDeleteTrunk();
                        break;
                    }

                    // 创建带独立token的linked token
                    var cts = CancellationTokenSource.CreateLinkedTokenSource(_globalCts.Token);

                    // Each chunk task loops until its chunk completes or the run is cancelled.
                    // DownloadChunkAsync swallows its own errors, so a failed attempt shows up
                    // here only as a chunk still not completed.
                    var task = Task.Run(async () =>
                    {
                        // 循环重试机制：失败后隔1秒重试，三次失败则暂停并提示网络错误
                        int tryTime = 0;
                        while (!trunkList[j].IsCompleted && !cts.IsCancellationRequested)
                        {
                            if (!File.Exists(tempFile))
                            {
                                Instance.PauseToDeleteTrunk();
                                break;
                            }
                            Console.WriteLine($"_globalCts:{_globalCts.IsCancellationRequested}");
                            try
                            {
                                // The run-wide token is passed rather than the linked one, so only
                                // a pause cancels the request itself.
                                await DownloadChunkAsync(
                                GameDownUrl,
                                j,
                                chunk.SizeStart,
                                chunk.SizeEnd,
                                tempFile,
                                baseGameInfo.TotalSize,
                                _globalCts.Token,
                                CheckEtag
                                );
                            }
                            finally
                            {
                                // 分片完成时释放槽位
                                if (trunkList[j].IsCompleted)
                                    semaphore.Release();
                            }
                            if (trunkList[j].IsCompleted || cts.IsCancellationRequested)
                                break;
                            // tryTime reaches 3 after the third failed attempt, so three attempts
                            // are made before the pause and the network-error popup.
                            if (++tryTime > 2)
                            {
                                PauseAll();
                                _theForm?.PopWlanError();
                                break;
                            }
                            await Task.Delay(1000);
                        }
                    }, cts.Token);

                    // ContinueWith runs however the task ends, including when it is cancelled
                    // before it starts. This cleanup therefore always removes the map entry and
                    // disposes the linked source.
                    task = task.ContinueWith(t =>
                    {
                        // 资源清理
                        lock (_taskMap)
                        {
                            _taskMap.TryRemove(t, out _);
                        }
                        cts?.Dispose();
                        if (!trunkList[j].IsCompleted)
                            semaphore.Release(); // 未完成的分片在此释放槽位
                    }, TaskScheduler.Default);
                    tasks.Add(task);
                    _taskMap.TryAdd(task, cts);
                }

                Console.WriteLine("download task complete");
                // The continuation separates a paused run from a finished one. CompareFile is
                // started without awaiting and catches its own errors.
                await Task.WhenAll(tasks).ContinueWith(b =>
                   {
                       foreach (var cts in _taskMap.Values)
                       {
                           cts?.Dispose();
                       }
                       _taskMap.Clear();
                       // A paused run never joins the chunks; their files stay on disk, so the
                       // next start resumes from their current lengths.
                       if (_globalCts.IsCancellationRequested)
                       {
                           Console.WriteLine("被暂停啦");
                           _theForm?.ExecuteScript("ToStopGame", "");
                           return;
                       }
                       _ = CompareFile();
                   });// 等待所有任务完成
            }
            catch (OperationCanceledException ex)
            {
                Console.WriteLine("被暂停啦" + ex.Message);
                _theForm?.ExecuteScript("ToStopGame", "");
            }
            catch (UnauthorizedAccessException ex)
            {
                Console.WriteLine($"TrunkTaskDown :{ex.Message}");
                _theForm?.AuthPermissinPop();
            }
            catch (IOException ex) when (ex.HResult == unchecked((int)0x80070070))
            {
                // 空间不足的专属处理
                Console.WriteLine($"TrunkTaskDown 磁盘空间不足1:{ex.Message}");
                long needSpace = GameDownInfo.InitGameDownInfoData.TotalSize * 2;
                _theForm?.NeedSpaceWinPop(needSpace, null, null);
            }
            catch (Exception ex)
            {
                Console.WriteLine("TrunkTaskDown error:" + ex.Message);
            }
        }
        /// <summary>
        /// Stops the running download. It flags the stop, clears the installing flag, cancels the
        /// run token if one exists, and tells the page the download stopped. Chunk tasks see the
        /// cancellation at their next read, write or retry check.
        /// </summary>
        public async void PauseAll()
        {
            gameDownProcessInfo.IsStop = true;
            GameDownInfo.InitGameDownInfoData.IsInstallIng = false;

            // 只有当尚未取消时才执行取消操作
            lock (_lockInstall)
            {
                if (null != _globalCts && !_globalCts.IsCancellationRequested)
                {
                    _globalCts.Cancel();
                }
            }
            _theForm?.ExecuteScript("ToStopGame", "");
        }
        /// <summary>
        /// 暂停下载并删除，重新下载
        /// </summary>
        public async void PauseToDeleteTrunk()
        {
            // The two-second delay gives running chunk tasks time to see the cancellation before
            // the form reacts to the changed download file.
            PauseAll();
            await Task.Delay(2000);
            _theForm?.GameDownLoadFileHasChange();

        }
        /// <summary>
        /// Downloads the missing tail of one chunk and appends it to that chunk's file. It resumes
        /// from the file's current length, rejects a response whose ETag differs from checkEtag,
        /// and marks the chunk completed only when the copy ends without cancellation. Every error
        /// is caught here, so the caller's retry loop decides what happens next.
        /// </summary>
        public async Task DownloadChunkAsync(string downloadUrl,
            int index,
            long start,
            long end,
            string tempPath,
            long fileSize,
            CancellationToken csToken,
            string checkEtag
            )
        {
            // 获取已下载文件大小（断点续传核心）
            long hasPos = new FileInfo(tempPath).Length;
            long blockSize = trunkList[index].TotalSize;
            // A chunk file already at or beyond its size counts as done without any request. This
            // is also how a resumed run recognises finished chunks.
            if (hasPos >= blockSize)
            {
                trunkList[index].HasDown = blockSize;
                trunkList[index].IsCompleted = true;
                return;
            }
            else
                trunkList[index].HasDown = hasPos;

            try
            {
                // 每次重新构造HttpClient，否则出现 http2 close 状态错误
                var handler = new HttpClientHandler
                {
                    MaxRequestContentBufferSize = 81920, // 80KB 缓冲区
                };
                using (var httpClient = new HttpClient(handler)
                {
                    Timeout = TimeSpan.FromMinutes(5)
                })
                using (var request = new HttpRequestMessage(HttpMethod.Get, downloadUrl))
                {
                    // 动态调整范围（从最后下载位置开始）
                    long fromPos = Math.Max(0, start + hasPos);
                    // Example: a chunk spanning bytes 499 to 999 with 100 bytes on disk requests
                    // the range 599 to 999. The end is capped at the last byte of the file.
                    long toPos = Math.Min(end, fileSize - 1);
                    Console.WriteLine($"downtrunkrange:{index} hasPos:{hasPos} from:{fromPos} to:{toPos}");

                    // 设置请求头
                    request.Headers.Range = new RangeHeaderValue(fromPos, toPos);


                    // 使用HttpCompletionOption.ResponseHeadersRead提高性能
                    using (var response = await httpClient.SendAsync(
                        request,
                        HttpCompletionOption.ResponseHeadersRead,
                        csToken
                    ))
                    {
                        // 确保响应成功
                        response.EnsureSuccessStatusCode();
                        // The ETag header keeps its quotes, which are trimmed so it can be
                        // compared with the stored value.
                        string realEtag = (response.Headers.ETag?.ToString() ?? "").Trim('"');

                        Console.WriteLine($"in http:realEtag:{realEtag}");

                        // A changed remote file makes the bytes already saved unusable, so the
                        // whole download pauses for a restart instead of writing this response.
                        if (realEtag != checkEtag || !File.Exists(tempPath))
                        {
                            Instance.PauseToDeleteTrunk();
                            return;
                        }

                        // 高效读写流操作
                        int bufferSize = 81920; // 80KB 缓冲区
                        // Checked before the chunk file is opened, so a pause never leaves a
                        // half-written buffer behind.
                        if (_globalCts.IsCancellationRequested)
                        {
                            throw new Exception("stop game");
                        }
                        Console.WriteLine($"DownloadChunkAsync _globalCts: {_globalCts.IsCancellationRequested}");
                        // OpenOrCreate plus the seek below keeps the bytes already downloaded and
                        // writes new ones right after them.
                        using (var targetStream = new FileStream(
                            tempPath,
                            FileMode.OpenOrCreate,
                            FileAccess.Write,
                            FileShare.None,
                            bufferSize: bufferSize,
                            useAsync: true))
                        {
                            // 定位到已下载位置
                            targetStream.Seek(hasPos, SeekOrigin.Begin);

                            // 异步读取响应流
                            using (var responseStream = await response.Content.ReadAsStreamAsync())
                            {
                                // StreamCopyAsync throws when cancelled, so the two lines that
                                // mark the chunk complete run only after a full, uncancelled copy.
                                await StreamCopyAsync(
                                index,
                                 responseStream,
                                 targetStream,
                                 bufferSize,
                                csToken
                                 );
                                Console.WriteLine($"down over :{index}");
                                trunkList[index].HasDown = trunkList[index].TotalSize;
                                trunkList[index].IsCompleted = true;
                            }
                        }
                    }
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                Console.WriteLine($"TrunkTaskDown :{ex.Message}");
                _theForm?.AuthPermissinPop();
            }
            catch (IOException ex) when (ex.HResult == unchecked((int)0x80070070))
            {
                // 空间不足的专属处理
                PauseAll();
                Console.WriteLine($"DownloadChunkAsync 磁盘空间不足2:{ex.Message}");
                long needSpace = GameDownInfo.InitGameDownInfoData.TotalSize * 2;
                _theForm.NeedSpaceWinPop(needSpace, null, _theForm.ConfirmUnzipErrorRetry);
            }
            catch (Exception ex)
            {
                // This also catches the cancellations thrown by StreamCopyAsync. After logging,
                // the chunk stays incomplete and the retry loop ends because the run token is
                // cancelled.
                var st = new StackTrace(ex, true);
                StackFrame sf = st.GetFrame(0);
                Console.WriteLine("文件名: " + sf?.GetFileName());
                Console.WriteLine("方法名: " + sf?.GetMethod()?.Name);
                Console.WriteLine("行号: " + sf?.GetFileLineNumber());
                Console.WriteLine("列号: " + sf?.GetFileColumnNumber());
                Console.WriteLine($"{tempPath} index:{index} error:{ex.Message} {ex.StackTrace}");
            }

        }
        /// <summary>
        /// Copies the response into the chunk file one buffer at a time, adding each buffer to the
        /// chunk's HasDown so progress notices stay current. Cancellation, whether of the run or of
        /// csToken, ends the copy with OperationCanceledException. The disk-full case also pauses
        /// the download and is rethrown as a cancellation.
        /// </summary>
        private async Task StreamCopyAsync(
            int index,
            Stream source,
            Stream destination,
            int BufferSize,
            CancellationToken csToken)
        {
            try
            {
                // 异步复制流
                byte[] buffer = new byte[BufferSize];
                int byteRead;

                // 改为可中断循环
                while (!_globalCts.IsCancellationRequested && !csToken.IsCancellationRequested)
                {
                    byteRead = await source.ReadAsync(buffer, 0, buffer.Length, csToken);
                    // Zero bytes read means the response has ended, which finishes the copy
                    // normally.
                    if (byteRead <= 0) break;

                    //阻止后续数据写入
                    csToken.ThrowIfCancellationRequested();

                    if (_globalCts.IsCancellationRequested)
                        throw new OperationCanceledException("Global cancellation");

                    // 写入并立即检查
                    await destination.WriteAsync(buffer, 0, byteRead, csToken);
                    // Each buffer is flushed so the file length on disk matches HasDown. A resumed
                    // download starts from that length.
                    await destination.FlushAsync(); // 确保写入物理存储
                    trunkList[index].HasDown += byteRead;
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                PauseAll();
                Console.WriteLine($"TrunkTaskDown :{ex.Message}");
                _theForm?.AuthPermissinPop();
            }
            catch (IOException ex) when (ex.HResult == unchecked((int)0x80070070))
            {
                // 空间不足的专属处理
                PauseAll();
                Console.WriteLine($"TrunkTaskDown 磁盘空间不足3:{ex.Message}");
                long needSpace = GameDownInfo.InitGameDownInfoData.TotalSize * 2;
                _theForm?.NeedSpaceWinPop(needSpace, null, _theForm.ConfirmUnzipErrorRetry);
                // Rethrowing as a cancellation keeps DownloadChunkAsync from marking the chunk
                // complete after a failed write.
                throw new OperationCanceledException("Disk full");
            }

            // 最终检查
            csToken.ThrowIfCancellationRequested();
            // A loop ended by cancellation rather than by end of stream throws here, so the caller
            // never marks a half-copied chunk complete.
            if (_globalCts.IsCancellationRequested)
                throw new OperationCanceledException("Global cancellation");
        }

        /// <summary>
        /// Splits baseGameInfo.TotalSize into contiguous, inclusive byte ranges, one per chunk
        /// file, and rebuilds trunkList. It then checks the trunk folder. If every chunk file
        /// exists, their lengths become HasDown. If only some exist, all are deleted and every
        /// chunk restarts from empty files. If none exist, empty files are created.
        /// </summary>
        public async Task GetTrunkNum()
        {
            try
            {
                long trunkSize = 0;
                // Chunk count: 2 up to 1 MiB, 10 up to 50 MiB, otherwise one per started 100 MiB.
                // For example, 250 MiB gives 3 chunks.
                if (baseGameInfo.TotalSize <= 1048576)
                    trunkSize = 2;
                else if (baseGameInfo.TotalSize <= 52428800)
                    trunkSize = 10;
                else trunkSize = (long)Math.Ceiling((decimal)baseGameInfo.TotalSize / 104857600);
                // Integer division: the remainder left by every earlier chunk falls to the last
                // one.
                long chunkSize = baseGameInfo.TotalSize / trunkSize;

                long fileSize = baseGameInfo.TotalSize;
                //计算拆分值，待优化，是否已经拆过呢？拆过了就小文件下载就行了
                string TrunkFolderName = gameDownProcessInfo.DownFileName + "_trunk";
                string downtrunkFolder = Path.Combine(Init.initInfo.DownForder ?? "", TrunkFolderName);
                long start = 0;
                trunkList = new List<TrunkInfo>();
                for (int i = 0; i < trunkSize; i++)
                {
                    // Example with 1000 bytes and 2 chunks (chunkSize 500): chunk 0 is 499 bytes
                    // covering 0 to 498, and chunk 1 takes the remaining 501 bytes covering 499 to
                    // 999. Together they cover the whole file.
                    long curByteSize = chunkSize - 1;
                    if (i == trunkSize - 1)
                    {
                        curByteSize = fileSize - start;
                    }
                    var trunkInfo = new TrunkInfo
                    {
                        Index = i,
                        SizeStart = start,
                        SizeEnd = start + curByteSize - 1,
                        TotalSize = curByteSize,
                        TrunkName = "trunk_" + i,
                        HasDown = 0,
                    };
                    trunkList.Add(trunkInfo);
                    start += curByteSize;
                }
                //检查目录文件与记录文件个数，，，如果残缺就重新下载吧
                bool isTrunkNotAllExsit = false;
                // Chunk files from an earlier run are trusted only when all of them exist. A
                // partial set cannot be matched to the current ranges, so it is discarded.
                bool isTrunkHasData = false;//看看有没有分片已经下载了
                for (int j = 0; j < trunkList.Count; j++)
                {
                    string downTrunkFile = Path.Combine(downtrunkFolder, trunkList[j].TrunkName ?? "");
                    if (File.Exists(downTrunkFile))
                    {
                        isTrunkHasData = true;
                        //检查真实文件的大小
                        long trunkSizeActual = new FileInfo(downTrunkFile).Length;

                        trunkList[j].HasDown = trunkSizeActual;
                    }
                    else
                    {
                        isTrunkNotAllExsit = true;
                    }
                }
                if (isTrunkNotAllExsit && isTrunkHasData)
                {
                    for (int j = 0; j < trunkList.Count; j++)
                    {
                        string downTrunkFile = Path.Combine(downtrunkFolder, trunkList[j].TrunkName ?? "");
                        if (File.Exists(downTrunkFile))
                        {
                            File.Delete(downTrunkFile);
                        }
                    }
                }
                // Every path that does not reuse chunk files resets HasDown to 0 and creates the
                // missing files, so TrunkTaskDown's existence checks pass.
                if (!isTrunkHasData || isTrunkNotAllExsit)
                {
                    for (int j = 0; j < trunkList.Count; j++)
                    {
                        trunkList[j].HasDown = 0;
                        string downTrunkFile = Path.Combine(downtrunkFolder, trunkList[j].TrunkName ?? "");
                        if (!File.Exists(downTrunkFile))
                        {
                            // File.Create returns an open stream, which is closed at once to leave
                            // an empty file for the download to append to.
                            File.Create(downTrunkFile).Close();
                        }
                    }
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                Console.WriteLine("TrunkTaskDown :" + ex.Message);
                _theForm?.AuthPermissinPop();
            }
            catch (IOException ex) when (ex.HResult == unchecked((int)0x80070070))
            {
                // 空间不足的专属处理
                Console.WriteLine("TrunkTaskDown 磁盘空间不足4:" + ex.Message);
                long needSpace = GameDownInfo.InitGameDownInfoData.TotalSize * 2;
                _theForm?.NeedSpaceWinPop(needSpace, null, _theForm.ConfirmUnzipErrorRetry);
            }
            catch (Exception ex)
            {
                Console.WriteLine("GetTrunkNum:" + ex.Message);
            }
        }


        /// <summary>
        /// Turns path into a Uri with any query string removed. For example, a link ending in ?x=1
        /// comes back without it. Text that is not an absolute URI is treated as a file path and
        /// resolved against the current directory.
        /// </summary>
        public Uri GetUri(string path = null)
        {
            Uri uri;
            try
            {
                // A null path is replaced by an empty string, which fails to parse and takes the
                // file-path branch.
                uri = new Uri(path == null ? "" : path);
                var query = new StringBuilder();
                UriBuilder uriBuilder = new UriBuilder(uri)
                {
                    Query = query.ToString()
                };

                // Assigning the empty query from the StringBuilder is what strips the query
                // string.
                uri = uriBuilder.Uri;
            }
            catch (UriFormatException)
            {
                uri = new Uri(Path.GetFullPath(path == null ? "" : path));
            }

            return uri;
        }
        public int gameStartProcessId;
        public string gameStartProcessName;
        /// <summary>
        /// Set by StartGame and cleared by GameCleanup when the game exits. A non-null value makes
        /// StartGame focus the running game instead of launching another.
        /// </summary>
        public Process gamestartProcess;
        /// <summary>
        /// Created in HandleLargeFileAsync for each extraction; it forwards the extractor's
        /// percentages to UpdateProgress.
        /// </summary>
        private Progress<double> progress;
        private readonly object _lock = new object();
    }
}
