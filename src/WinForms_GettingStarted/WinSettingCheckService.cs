/*
 * Runs fixed Windows command-line queries and event-log exports as child processes, then sends the
 * outcome to the server through MachineApiService. RunCheckAllAsync collects one CheckStep per
 * Checks entry and uploads them as a JSON document. CollectAndUploadLogsAsync prunes old archives,
 * exports event logs into a per-call temp folder, zips them together with the program's own logs
 * and uploads the file. Both go through RunCommand, which reports failures in its result instead
 * of throwing. Both also fill their result object step by step, so a failure midway still returns
 * the fields set so far, with State left as Failed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using WinForms_GettingStarted.Services;

// Types live in WinForms_GettingStarted (not .Services): JsHandler refers to them unqualified.
namespace WinForms_GettingStarted
{
    /// <summary>
    /// 一個外部指令的結果。ExitCode -1 表示逾時被終止或無法啟動（此時 Output 為例外訊息）。
    /// </summary>
    public class CheckStep
    {
        public string Name { get; set; }
        public int ExitCode { get; set; }
        public bool TimedOut { get; set; }
        public string Output { get; set; }
    }

    public class CheckAllResult
    {
        public string State { get; set; }
        public string Message { get; set; }
        public long ElapsedMs { get; set; }
        public List<CheckStep> Steps { get; set; }
        public UploadResult Upload { get; set; }
    }

    public class CollectLogsResult
    {
        public string State { get; set; }
        public string Message { get; set; }
        public long ElapsedMs { get; set; }
        public string ZipFileName { get; set; }
        public long ZipSizeBytes { get; set; }
        /// <summary>只在上傳失敗、ZIP 保留在本機時有值。</summary>
        public string ZipPath { get; set; }
        /// <summary>任一事件記錄匯出逾時。</summary>
        public bool TimedOut { get; set; }
        public int PurgedOldFiles { get; set; }
        public UploadResult Upload { get; set; }
    }

    /// <summary>
    /// 一鍵檢查 Windows 設定、收集 Windows / 程式 log，結果上傳到伺服器。
    /// 兩個方法都在背景執行緒跑外部指令，任何例外都轉成 State=Failed 的結果。
    /// </summary>
    internal static class WinSettingCheckService
    {
        /// <summary>
        /// Per check. The five checks run one after another, so the worst case is about 5 × (15 s +
        /// 2 s output wait) = 85 s.
        /// </summary>
        private const int CheckTimeoutMs = 15000;
        /// <summary>
        /// Per event log, so the two exports can take up to about 2 × 62 s.
        /// </summary>
        private const int ExportTimeoutMs = 60000;
        /// <summary>
        /// Age is judged by LastWriteTime at the start of each collection run.
        /// </summary>
        private const int KeepZipDays = 7;

        // 名稱、執行檔、參數
        private static readonly string[][] Checks =
        {
            new[] { "SleepTimeout", "powercfg.exe", "/query SCHEME_CURRENT SUB_SLEEP STANDBYIDLE" },
            new[] { "ScreenSaver", "reg.exe", "query \"HKCU\\Control Panel\\Desktop\" /v ScreenSaveActive" },
            new[] { "UAC", "reg.exe", "query HKLM\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Policies\\System /v EnableLUA" },
            new[] { "WindowsUpdate", "sc.exe", "query wuauserv" },
            new[] { "ToastNotifications", "reg.exe", "query HKCU\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\PushNotifications /v ToastEnabled" },
        };

        /// <summary>
        /// Each name is passed to wevtutil epl and also names its export file, e.g. System.evtx.
        /// </summary>
        private static readonly string[] EventLogs = { "System", "Application" };

        /// <summary>
        /// 依序執行各項檢查，再把結果 JSON 經 SendDeviceLogAsync 上傳。
        /// 全部步驟 ExitCode 0 且上傳成功才是 Success。
        /// </summary>
        public static async Task<CheckAllResult> RunCheckAllAsync()
        {
            var sw = Stopwatch.StartNew();
            // Starting as Failed means any exception below leaves State at Failed without further
            // work.
            var result = new CheckAllResult { State = "Failed" };
            try
            {
                // Task.Run keeps the blocking WaitForExit calls off the caller's thread. ToList
                // forces every command to run inside that task; without it, the lazy Select would
                // run the commands later on the caller's thread when first enumerated.
                result.Steps = await Task.Run(() => Checks.Select(c => RunCommand(c[0], c[1], c[2], CheckTimeoutMs)).ToList());
                // Each step is serialized with its Name, ExitCode, TimedOut and Output; Time is
                // local time as text.
                string json = JsonConvert.SerializeObject(new
                {
                    Type = "WinSettingCheck",
                    Version = AppGlobals.Version,
                    Time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                    Steps = result.Steps
                });
                result.Upload = await MachineApiService.SendDeviceLogAsync(json);

                // Example: if UAC exits with 1 and WindowsUpdate times out (ExitCode -1), failed
                // is [UAC, WindowsUpdate].
                var failed = result.Steps.Where(s => s.ExitCode != 0 || s.TimedOut).Select(s => s.Name).ToList();
                bool ok = failed.Count == 0 && result.Upload.Success;
                result.State = ok ? "Success" : "Failed";
                // With those two failures and a good upload, the Message reads 檢查異常：UAC,
                // WindowsUpdate；已上傳. With no failures it starts with 檢查全部正常.
                result.Message = (failed.Count == 0 ? "檢查全部正常" : "檢查異常：" + string.Join(", ", failed))
                    + "；" + (result.Upload.Success ? "已上傳" : "上傳失敗：" + result.Upload.Message);
            }
            catch (Exception ex)
            {
                // Steps already gathered before the exception stay in the result.
                result.Message = "例外：" + ex.Message;
            }
            // Set after the try so that both the normal and the exception path report elapsed
            // time.
            result.ElapsedMs = sw.ElapsedMilliseconds;
            return result;
        }

        /// <summary>
        /// 把 logs\machine-*.log、輸入紀錄檔與匯出的 Windows 事件記錄打包成 devicelogs\ 下的 ZIP 後上傳。
        /// 先刪除 7 天前的舊 ZIP；上傳成功刪掉 ZIP，失敗則保留（ZipPath）。
        /// 事件記錄匯出失敗只寫進 ZIP 的 notes.txt 與 Message，不中斷。
        /// </summary>
        public static async Task<CollectLogsResult> CollectAndUploadLogsAsync()
        {
            var sw = Stopwatch.StartNew();
            var result = new CollectLogsResult { State = "Failed" };
            // The devicelogs and logs folders are resolved against the exe's folder, not the
            // current directory.
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            // A GUID in N format (32 hex digits) gives each call its own folder, so exports from
            // another run never mix in; the finally block removes it.
            string tempDir = Path.Combine(Path.GetTempPath(), "devicelog_" + Guid.NewGuid().ToString("N"));
            try
            {
                string zipPath = null;
                var failedExports = new List<string>();
                // All file and process work runs on a pool thread. PurgedOldFiles, TimedOut,
                // zipPath and failedExports are written there and read only after the await.
                await Task.Run(() =>
                {
                    string zipDir = Path.Combine(baseDir, "devicelogs");
                    Directory.CreateDirectory(zipDir);
                    foreach (var old in new DirectoryInfo(zipDir).GetFiles("*.zip"))
                    {
                        // Example: a ZIP last written 7 days and 1 hour ago is deleted, one
                        // written 6 days ago is kept. A file that cannot be deleted throws and
                        // ends the whole call in the catch below.
                        if (old.LastWriteTime >= DateTime.Now.AddDays(-KeepZipDays)) continue;
                        old.Delete();
                        result.PurgedOldFiles++;
                    }

                    // Created only after the purge; the export target folder must exist before
                    // wevtutil writes into it.
                    Directory.CreateDirectory(tempDir);
                    var notes = new StringBuilder();
                    foreach (string log in EventLogs)
                    {
                        string target = Path.Combine(tempDir, log + ".evtx");
                        // The target is quoted because the temp path may contain spaces.
                        CheckStep step = RunCommand(log, "wevtutil.exe", "epl " + log + " \"" + target + "\"", ExportTimeoutMs);
                        if (step.TimedOut) result.TimedOut = true;
                        // Any non-zero code counts as failed, including the -1 of a timeout. Any
                        // .evtx file that was written still gets zipped, because every .evtx in
                        // tempDir is added below.
                        if (step.ExitCode == 0) continue;
                        failedExports.Add(log);
                        // Example line for a timed-out export: wevtutil epl System: ExitCode=-1
                        // TimedOut=True followed by any captured output.
                        notes.AppendLine(string.Format("wevtutil epl {0}: ExitCode={1} TimedOut={2} {3}", log, step.ExitCode, step.TimedOut, step.Output));
                    }

                    // The name has one-second precision, so two runs within the same second
                    // overwrite each other through FileMode.Create.
                    zipPath = Path.Combine(zipDir, "devicelog_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".zip");
                    // The archive owns the FileStream and closes it on dispose. The ZIP is only
                    // complete after that, which is why its size is read after the task ends.
                    using (var zip = new ZipArchive(new FileStream(zipPath, FileMode.Create), ZipArchiveMode.Create))
                    {
                        string logsDir = Path.Combine(baseDir, "logs");
                        if (Directory.Exists(logsDir))
                        {
                            // Only top-level files matching machine-*.log are taken; each is
                            // stored under logs/.
                            foreach (string f in Directory.GetFiles(logsDir, "machine-*.log")) AddFile(zip, f, "logs/" + Path.GetFileName(f));
                        }
                        string inputLog = WindowMessageRecorderService.LogPath;
                        // File.Exists is also false for a null path, so a missing input log just
                        // omits the entry.
                        if (File.Exists(inputLog)) AddFile(zip, inputLog, "input/" + Path.GetFileName(inputLog));
                        foreach (string f in Directory.GetFiles(tempDir, "*.evtx")) AddFile(zip, f, "eventlogs/" + Path.GetFileName(f));
                        // notes.txt appears only when at least one export failed.
                        if (notes.Length > 0)
                        {
                            using (var w = new StreamWriter(zip.CreateEntry("notes.txt").Open(), Encoding.UTF8)) w.Write(notes.ToString());
                        }
                    }
                });

                result.ZipFileName = Path.GetFileName(zipPath);
                // The size is read before the upload, since a successful upload deletes the file.
                result.ZipSizeBytes = new FileInfo(zipPath).Length;
                result.Upload = await MachineApiService.UploadDeviceLogZipAsync(zipPath);
                if (result.Upload.Success) File.Delete(zipPath);
                else result.ZipPath = zipPath;

                // State depends on the upload alone; failed exports only change the Message. For
                // example, a failed System export plus a good upload gives Success with
                // 事件記錄匯出失敗：System；已上傳.
                result.State = result.Upload.Success ? "Success" : "Failed";
                result.Message = (failedExports.Count == 0 ? "" : "事件記錄匯出失敗：" + string.Join(", ", failedExports) + "；")
                    + (result.Upload.Success ? "已上傳" : "上傳失敗：" + result.Upload.Message);
            }
            catch (Exception ex)
            {
                result.Message = "例外：" + ex.Message;
            }
            finally
            {
                // Runs on every path; cleanup errors are swallowed so they cannot replace the
                // result being returned.
                try { if (Directory.Exists(tempDir)) Directory.Delete(tempDir, true); } catch { }
            }
            result.ElapsedMs = sw.ElapsedMilliseconds;
            return result;
        }

        /// <summary>
        /// 執行外部指令並等候最多 timeoutMs；逾時即終止（TimedOut、ExitCode -1）。
        /// 無法啟動不拋例外：ExitCode -1，Output 為例外訊息。Output 為 stdout 加 stderr。
        /// </summary>
        internal static CheckStep RunCommand(string name, string fileName, string arguments, int timeoutMs)
        {
            // ExitCode stays at -1 unless the process actually exits within the limit.
            var step = new CheckStep { Name = name, ExitCode = -1, Output = "" };
            try
            {
                // UseShellExecute must be false for the redirections to work; CreateNoWindow stops
                // console windows from appearing.
                var psi = new ProcessStartInfo
                {
                    FileName = fileName,
                    Arguments = arguments,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                    StandardOutputEncoding = Encoding.Default,
                    StandardErrorEncoding = Encoding.Default
                };
                using (var proc = Process.Start(psi))
                {
                    // 兩條管線同時讀，避免輸出塞滿緩衝區而卡住子行程。
                    Task<string> stdout = proc.StandardOutput.ReadToEndAsync();
                    Task<string> stderr = proc.StandardError.ReadToEndAsync();
                    if (proc.WaitForExit(timeoutMs))
                    {
                        // ExitCode can only be read after the process has exited, which
                        // WaitForExit returning true confirms.
                        step.ExitCode = proc.ExitCode;
                    }
                    else
                    {
                        step.TimedOut = true;
                        // Kill can throw if the process ends between the wait and this call; that
                        // is ignored, and ExitCode stays -1.
                        try { proc.Kill(); } catch { }
                    }
                    // 行程結束後管線才會關閉；被它留下的子行程佔住時最多再等 2 秒。
                    Task.WaitAll(new Task[] { stdout, stderr }, 2000);
                    // Only streams that finished within the grace period contribute. Stdout and
                    // stderr are joined without a separator and trimmed, e.g. A\r\n and an empty
                    // stderr give A.
                    step.Output = ((stdout.Status == TaskStatus.RanToCompletion ? stdout.Result : "")
                        + (stderr.Status == TaskStatus.RanToCompletion ? stderr.Result : "")).Trim();
                }
            }
            catch (Exception ex)
            {
                // E.g. the message from Process.Start when the executable cannot be found; Name
                // and the -1 code are kept.
                step.Output = ex.Message;
            }
            return step;
        }

        // 檔案可能正被寫入，以 FileShare.ReadWrite 開啟複製。
        private static void AddFile(ZipArchive zip, string path, string entryName)
        {
            using (var src = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var dst = zip.CreateEntry(entryName).Open())
            {
                // The copy is a snapshot of whatever the file holds at that moment; later writes
                // are not included.
                src.CopyTo(dst);
            }
        }
    }
}
