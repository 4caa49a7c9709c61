using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
namespace PcLancher
{
    internal class SevenZipHelper
    {
        // 配置参数（根据你的路径修改）
        private static readonly string Default7zPath = Path.Combine(".", "Tools", "unzip", "7z.exe"); // 或绝对路径如 @"C:\Program Files\7-Zip\7z.exe"

        public static (int exitCode, Process process) Extract(string archivePath, string outputDir, string? sevenZipPath = null)
        {
            // Only this method checks that the archive exists; ExtractAsync leaves a missing file
            // for 7z to report through its exit code.
            if (!File.Exists(archivePath))
                throw new FileNotFoundException("压缩文件不存在");

            if (sevenZipPath == null)
            {
                sevenZipPath = Default7zPath; // 或绝对路径如 @"C:\Program Files\7-Zip\7z.exe"
            }
            var psi = new ProcessStartInfo
            {
                FileName = sevenZipPath,
                Arguments = $"x \"{archivePath}\" -o\"{outputDir}\" -y", // -y 自动覆盖
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true
            };

            Process process = new Process { StartInfo = psi };
            process.Start();
            process.StandardOutput.ReadToEnd(); // 读完输出，免得管道写满后7z阻塞
            process.WaitForExit();

            // A non-zero exit throws, so a returned exitCode is always 0.
            if (process.ExitCode != 0)
            {
                throw new Exception($"解压失败，错误代码: {process.ExitCode}");
            }
            return (process.ExitCode, process);
        }


        public static async Task<Process?> ExtractAsync(string archivePath, string outputDir, string? sevenZipPath = null,Action<int>? callBack=null,IProgress<double>? progress=null)
        {
            if (sevenZipPath == null)
            {
                sevenZipPath = Default7zPath;
            }
            
            // -bsp1 sends progress to standard output, so the handler below sees the percentage
            // lines; -y answers yes to any prompt, such as overwriting.
            var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = sevenZipPath,
                    Arguments = $"x -bsp1 \"{archivePath}\" -o\"{outputDir}\" -y",
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                },
                EnableRaisingEvents = true
            };

            process.OutputDataReceived += (s, e) =>
            {
                // 7z输出格式示例: "  45% - 解压文件.dll"
                if (e.Data!=null&& e.Data.Contains("%"))
                {
                    var d= e.Data.ToLower().Split('%');
                    bool ishave = false;
                    var len = d.Length;
                    if (len>= 2)
                    {
                        var t = d[len - 1].Trim();
                        // A line whose text after the last '%' is "open", once digits and spaces
                        // are stripped, is not treated as progress.
                        if (Regex.Replace(t, @"\d", "").Trim()== "open")
                        {
                            ishave = true;

                        }
                    }
                    if (!ishave)
                    {
                        // Parses the text before the first '%', e.g. "  45% - a.dll" gives 45;
                        // a line whose text there is not a number is no progress and is skipped.
                        if (double.TryParse(e.Data.Split('%')[0], out var percent))
                            progress?.Report(percent);
                    }
                }
            };

            // Standard error is drained only to log it; percentages there are printed but not
            // reported as progress.
            process.ErrorDataReceived += (s, e) =>
            {
                Console.WriteLine("error process " + e.Data);
                if (e.Data != null && e.Data.Contains("%"))
                {
                    Console.WriteLine("进度: " + e.Data);
                }
            };



            // 安全监控退出事件
            var tcs = new TaskCompletionSource<bool>();

            // Fires only because EnableRaisingEvents is set above. It completes tcs with whether
            // 7z returned 0, then on success reports 100 to both progress and callBack, or on
            // failure passes 0 to callBack.
            process.Exited += (sender, args) =>
            {
                Console.WriteLine("7z Exited 解压结束");
                tcs.SetResult(process.ExitCode == 0);
                if (process.ExitCode==0)
                {
                    progress?.Report(100);
                    callBack?.Invoke(100);
                }
                else
                {
                    callBack?.Invoke(0);
                }
               
                process?.Dispose();
            };

            process.Start();
            // Stored in shared state so other code can reach the running 7z process.
            GameInstallMain.gameDownProcessInfo.ZipProcess = process;
            // The asynchronous reads start right after Start so that neither redirected pipe fills
            // and stalls 7z.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            process.StandardInput.WriteLine("additional_commands");
            // Closing standard input means any further read by 7z sees end of input instead of
            // waiting.
            process.StandardInput.Close();


            // 等待
            await tcs.Task;

            // 返回进程（用于可能的取消）
            if (!tcs.Task.Result)
            {
                // This is thrown only after the Exited handler has already invoked callBack with
                // 0.
                throw new Exception("7z.exe解压失败");
            }

            return process;
        }

        /// <summary>
        /// 解压缩后解压缩文件大小
        /// </summary>
        /// <param name="archivePath"></param>
        /// <param name="sevenZipPath"></param>
        /// <returns></returns>
        public static async Task<long> GetZipFileUnzipSize(string archivePath, string? sevenZipPath = null)
        {
            try
            {
                if (sevenZipPath == null)
                {
                    sevenZipPath = Default7zPath;
                }
                // -slt prints one "Key = value" line per property of each entry, which the loop
                // below reads.
                var startInfo = new ProcessStartInfo
                {
                    FileName = sevenZipPath,
                    Arguments = "l -slt \"" + archivePath + "\"", // 使用详细模式列出压缩包内容
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true
                };

                long totalSize = 0;
                using (var process = Process.Start(startInfo))
                {
                    while (!process.StandardOutput.EndOfStream)
                    {
                        var line = process.StandardOutput.ReadLine();
                        if (line.StartsWith("Size = "))
                        {
                            // Seven characters skip the "Size = " prefix, so "Size = 2048" adds
                            // 2048.
                            totalSize += long.Parse(line.Substring(7));
                        }
                    }
                    // Output is read to the end before waiting, so the pipe cannot block 7z.
                    process.WaitForExit();
                }
                return totalSize;
            }
            catch (Exception ex)
            {
                Console.WriteLine("get unzipfile size:" + ex.Message);
                // Any error, including a missing tool or a size that does not parse, yields 0, the
                // same result as an empty archive.
                return 0;
            }
        }

    }
}
