/*
 * Finds a connected USB device by keyword in pnputil output, then keeps it working by
 * power-cycling it through an elevated scheduled task. Start sets the order: detection must set
 * TargetDeviceId before RegisterRepairTask writes repair_script.bat and registers the task, and
 * only after that does InitWatchers subscribe to WMI device-change events. Each event re-checks
 * the device's status and fires the task when the device is not running. RestartDevice,
 * RestoreDevice and ScanHardware run pnputil directly with elevation instead. All progress goes
 * through Log to the console and to the OnLogMessage event.
 */
using System;
using System.Management;
using System.Diagnostics;
using System.IO;
using System.Text;

public static class Extension
{
    /// <summary>
    /// Runs action on the control's own thread: Invoke blocks the caller until it has finished
    /// there, and a call already on that thread runs directly.
    /// </summary>
    public static void InvokeIfRequired(this System.Windows.Forms.Control control, System.Windows.Forms.MethodInvoker action)
    {
        if (control.InvokeRequired)
        {
            control.Invoke(action);
        }
        else
        {
            action();
        }
    }
}

public class USBWatchdog : IDisposable
{
    /// <summary>
    /// Set only by a successful detection and kept after a later failed Start; the repair script
    /// and the pnputil status and restart commands are all built from it.
    /// </summary>
    public string TargetDeviceId { get; private set; }
    /// <summary>
    /// Null until InitWatchers succeeds and again after Stop; the null check means a second Start
    /// reuses the watcher that is already running.
    /// </summary>
    private ManagementEventWatcher deviceWatcher;
    /// <summary>
    /// Registration, the existence check and /run all use this name, so they must agree.
    /// </summary>
    private const string TASK_NAME = "USB_Repair_Task";

    // 事件公開，讓外部能訂閱
    public event Action<string> OnLogMessage;

    public USBWatchdog() { }

    /// <summary>
    /// Returns false with nothing registered when no usable ID is found. On success, registration
    /// and watcher errors are only logged, so true does not prove the task exists.
    /// </summary>
    public bool Start(string keyword)
    {
        Log($"[Watchdog] Searching for device: '{keyword}'...");

        // 先做偵測，成功後才註冊任務與監控
        if (AutoDetectDeviceIdByPnP(keyword))
        {
            Log($"[Watchdog] Target Locked: {TargetDeviceId}");

            // 現在有 ID 了，可以安全地註冊任務
            RegisterRepairTask();

            InitWatchers();
            return true;
        }

        Log("[Watchdog] ERROR: Device not found.");
        return false;
    }

    /// <summary>
    /// pnputil prints one block per device, separated by blank lines. The first block that mentions
    /// keyword (case-insensitively) and has a line containing "ID" or "識別碼" with an acceptable
    /// value wins. The value is the trimmed text after the first colon: "Instance ID:   ABC\1"
    /// yields "ABC\1", and a line with no colon yields the whole trimmed line.
    /// </summary>
    private bool AutoDetectDeviceIdByPnP(string keyword)
    {
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = "pnputil.exe",
                Arguments = "/enum-devices /connected",
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true,
                StandardOutputEncoding = Encoding.Default
            };

            using (var proc = Process.Start(psi))
            {
                string output = proc.StandardOutput.ReadToEnd();
                // Reading to the end before WaitForExit drains the redirected pipe, so a long
                // listing cannot stall the child process on a full buffer.
                proc.WaitForExit();

                var blocks = output.Split(new[] { "\r\n\r\n", "\n\n" }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var block in blocks)
                {
                    if (block.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        var lines = block.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
                        foreach (var line in lines)
                        {
                            if ((line.Contains("ID") || line.Contains("識別碼")))
                            {
                                string id = line.Substring(line.IndexOf(":") + 1).Trim();
                                // An ID containing a quote, percent sign or line break is skipped,
                                // and the search moves on to the next line and then to later
                                // blocks.
                                if (!IsSafeDeviceId(id)) continue;
                                TargetDeviceId = id;
                                return true;
                            }
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Failures such as pnputil not starting are logged, and the method returns false.
            Log($"Exception during ID detection: {ex.Message}");
        }

        return false;
    }

    // 裝置 ID 會寫進批次檔與命令列，不接受可跳脫引號或展開變數的字元
    private static bool IsSafeDeviceId(string id)
    {
        return !string.IsNullOrEmpty(id) && id.IndexOfAny(new[] { '"', '%', '\r', '\n' }) < 0;
    }

    /// <summary>
    /// The script is rewritten on every call, before the existence check, so an already registered
    /// task, which points at the same path, runs with the latest device ID. Inside the script the
    /// order is: disable the target, disable its parent or every root hub, wait three seconds,
    /// re-enable the parent side, then enable and restart the target.
    /// </summary>
    private void RegisterRepairTask()
    {
        try
        {
            string repairScriptPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "repair_script.bat");
            string parentId = GetParentDeviceId(TargetDeviceId);
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("@echo off");
            sb.AppendLine("echo [Watchdog] Disabling devices...");
            sb.AppendLine($"pnputil /disable-device \"{TargetDeviceId}\"");
            // A null parent, meaning the WMI lookup failed or returned a rejected value, switches
            // both halves of the script to the all-root-hub loop.
            if (string.IsNullOrEmpty(parentId))
            {
                sb.AppendLine("echo [Watchdog] Parent unknown, restarting all Root Hubs...");
                // %% escapes the loop variable inside a batch file, and ^| keeps the pipe inside
                // the for command. Each ROOT_HUB line reads "Instance ID: <id>", so the third
                // token is the device.
                sb.AppendLine("for /f \"tokens=3\" %%i in ('pnputil /enum-devices /class USB /connected ^| findstr \"ROOT_HUB\"') do pnputil /disable-device \"%%i\"");
            }
            else
            {
                sb.AppendLine($"pnputil /disable-device \"{parentId}\"");
            }

            // Waits three seconds that a key press cannot cut short; the redirect hides the
            // countdown.
            sb.AppendLine("timeout /t 3 /nobreak > nul");
            sb.AppendLine("echo [Watchdog] Enabling devices...");
            if (string.IsNullOrEmpty(parentId))
            {
                sb.AppendLine("for /f \"tokens=3\" %%i in ('pnputil /enum-devices /class USB /connected ^| findstr \"ROOT_HUB\"') do pnputil /enable-device \"%%i\"");
            }
            else
            {
                sb.AppendLine($"pnputil /enable-device \"{parentId}\"");
            }

            sb.AppendLine($"pnputil /enable-device \"{TargetDeviceId}\"");
            sb.AppendLine($"pnputil /restart-device \"{TargetDeviceId}\"");
            File.WriteAllText(repairScriptPath, sb.ToString(), Encoding.Default);
            if (IsTaskRegistered(TASK_NAME)) return;

            // The escaped quotes survive schtasks' own parsing, so /TR keeps a script path with
            // spaces as one quoted command.
            string taskCmd = $"\\\"{repairScriptPath}\\\"";
            // /SC ONCE /ST 00:00 supplies the schedule that /Create requires, while RunRepairTask
            // starts the task on demand with /run; /RL HIGHEST runs it elevated, and /F overwrites
            // any task with the same name.
            string args = $"/Create /TN \"{TASK_NAME}\" /TR \"{taskCmd}\" /SC ONCE /ST 00:00 /RL HIGHEST /F";

            var psi = new ProcessStartInfo
            {
                FileName = "schtasks.exe",
                Arguments = args,
                Verb = "runas",
                UseShellExecute = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };
            using (var proc = Process.Start(psi))
            {
                proc.WaitForExit();
                // Only exit code 0 is logged; any other code passes silently, and Start still
                // returns true.
                if (proc.ExitCode == 0) Log($"Root Hub repair task registered.");
            }
        }
        catch (Exception ex) { Log($"Registration Error: {ex.Message}"); }
    }

    /// <summary>
    /// Reads ParentDeviceID from the Win32_PnPEntity whose DeviceID is instanceId; backslashes are
    /// doubled for the WMI object path, so "USB\A\1" becomes "USB\\A\\1". Returns null after
    /// logging a warning when the query throws, when the property is null, or when the value fails
    /// IsSafeDeviceId.
    /// </summary>
    private string GetParentDeviceId(string instanceId)
    {
        try
        {
            using (var pnpEntity = new ManagementObject($"Win32_PnPEntity.DeviceID=\"{instanceId.Replace("\\", "\\\\")}\""))
            {
                pnpEntity.Get();
                object parentId = pnpEntity["ParentDeviceID"];
                if (parentId != null && IsSafeDeviceId(parentId.ToString()))
                {
                    string pid = parentId.ToString();
                    Log($"[Watchdog] Successfully found Parent ID: {pid}");
                    return pid;
                }
            }
        }
        catch (Exception ex)
        {
            Log($"[Watchdog] GetParent Error: {ex.Message}");
        }
        Log($"[Watchdog] Warning: Could not locate Parent ID via WMI.");
        return null;
    }

    /// <summary>
    /// schtasks /Query exits with 0 when the named task exists; any failure to run it counts as not
    /// registered, which leads to an attempt to create the task.
    /// </summary>
    private bool IsTaskRegistered(string taskName)
    {
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = "schtasks.exe",
                Arguments = $"/Query /TN \"{taskName}\"",
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using (var proc = Process.Start(psi))
            {
                proc.WaitForExit();
                return proc.ExitCode == 0;
            }
        }
        catch { return false; }
    }

    /// <summary>
    /// Win32_DeviceChangeEvent fires for any device change on the machine, not only for the target,
    /// so every arrival runs a full CheckAndRepair. ManagementEventWatcher raises EventArrived on a
    /// background thread, so Log and the OnLogMessage subscribers run there.
    /// </summary>
    private void InitWatchers()
    {
        try
        {
            if (deviceWatcher != null) return;
            deviceWatcher = new ManagementEventWatcher(new WqlEventQuery("SELECT * FROM Win32_DeviceChangeEvent"));
            deviceWatcher.EventArrived += (s, e) =>
            {
                Log("Hardware change detected. Verifying target device...");
                CheckAndRepair();
            };
            deviceWatcher.Start();
            Log("WMI Monitoring started.");
        }
        catch (Exception ex) { Log($"Watcher init failed: {ex.Message}"); }
    }

    private void CheckAndRepair()
    {
        // A false result, including the case of an empty TargetDeviceId, fires the repair task.
        if (!IsDeviceOperating())
        {
            Log("Target device disconnected or disabled. Starting repair...");
            RunRepairTask();
        }
        else
        {
            Log("Target device is still connected and operational.");
        }
    }

    /// <summary>
    /// The device counts as healthy when its per-instance listing contains "Started" (in any case)
    /// or the localized "執行中". Unlike the other helpers it has no try/catch, so a failure to start
    /// pnputil reaches the caller. For a non-matching output, only the first 100 characters are
    /// logged, and Math.Min keeps Substring in range when the output is shorter.
    /// </summary>
    private bool IsDeviceOperating()
    {
        if (string.IsNullOrEmpty(TargetDeviceId)) return false;
        var psi = new ProcessStartInfo
        {
            FileName = "pnputil.exe",
            Arguments = $"/enum-devices /instanceid \"{TargetDeviceId}\"",
            UseShellExecute = false,
            RedirectStandardOutput = true,
            CreateNoWindow = true,
            StandardOutputEncoding = Encoding.Default
        };
        using (var proc = Process.Start(psi))
        {
            string output = proc.StandardOutput.ReadToEnd();
            proc.WaitForExit();
            bool isReady = output.IndexOf("Started", StringComparison.OrdinalIgnoreCase) >= 0 || output.Contains("執行中");
            if (!isReady)
            {
                // 如果沒對應到，我們 Log 出這一段輸出，讓我們看到它到底長什麼樣子
                Log($"Device status abnormal. Output snippet: {output.Substring(0, Math.Min(output.Length, 100))}");
            }
            return isReady;
        }
    }

    /// <summary>
    /// Starts the registered task by name without waiting for it; ?. allows for a null return from
    /// Process.Start. The "triggered" log only means schtasks was launched: a missing task or a
    /// failed script is not reported.
    /// </summary>
    public void RunRepairTask()
    {
        try
        {
            Process.Start(new ProcessStartInfo { FileName = "schtasks.exe", Arguments = $"/run /TN \"{TASK_NAME}\"", UseShellExecute = false, CreateNoWindow = true })?.Dispose();
            Log("[Watchdog] Repair task triggered.");
        }
        catch (Exception ex) { Log($"[Watchdog] Repair trigger failed: {ex.Message}"); }
    }

    private bool IsDeviceConnected()
    {
        if (string.IsNullOrEmpty(TargetDeviceId)) return false;
        var psi = new ProcessStartInfo { FileName = "pnputil.exe", Arguments = $"/enum-devices /connected /instanceid \"{TargetDeviceId}\"", UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true };
        using (var proc = Process.Start(psi))
        {
            string output = proc.StandardOutput.ReadToEnd();
            proc.WaitForExit();
            return output.Contains(TargetDeviceId);
        }
    }

    /// <summary>
    /// True here means pnputil exited within 10 seconds, not that the restart worked; an empty ID
    /// returns false without running anything.
    /// </summary>
    public bool RestartDevice()
    {
        if (string.IsNullOrEmpty(TargetDeviceId)) return false;
        return RunPnPUtil($"/restart-device \"{TargetDeviceId}\"");
    }

    /// <summary>
    /// Sends enable, waits one second only if that call finished in time, then sends restart
    /// regardless; the result is true when either command finished in time. The two waits and the
    /// Sleep block the calling thread for up to about 21 seconds.
    /// </summary>
    public bool RestoreDevice()
    {
        if (string.IsNullOrEmpty(TargetDeviceId)) return false;

        Log($"[Watchdog] Attempting to restore device: {TargetDeviceId}");

        // 1. 先嘗試 Enable
        bool enableSuccess = RunPnPUtil($"/enable-device \"{TargetDeviceId}\"");

        if (enableSuccess)
        {
            Log("[Watchdog] Enable command sent. Waiting for initialization...");
            System.Threading.Thread.Sleep(1000); // 給予設備 1 秒重置時間
        }

        // 2. 再次發送 Restart 確保狀態同步
        bool restartSuccess = RunPnPUtil($"/restart-device \"{TargetDeviceId}\"");

        return enableSuccess || restartSuccess;
    }

    public void ScanHardware()
    {
        Log("Scanning for hardware changes...");
        // The result of RunPnPUtil is discarded, so a failed scan is not reported.
        RunPnPUtil("/scan-devices");
    }

    /// <summary>
    /// Runs pnputil elevated in a hidden window and returns the result of WaitForExit(10000): true
    /// when it exits within 10 seconds, whatever its exit code. A failed launch, such as declined
    /// elevation, returns false.
    /// </summary>
    private bool RunPnPUtil(string args)
    {
        try
        {
            var psi = new ProcessStartInfo { FileName = "pnputil.exe", Arguments = args, Verb = "runas", UseShellExecute = true, WindowStyle = ProcessWindowStyle.Hidden };
            using (var proc = Process.Start(psi)) { return proc.WaitForExit(10000); }
        }
        catch { return false; }
    }

    /// <summary>
    /// Every message gets the "[Watchdog] " prefix, is written to the console, and is then passed
    /// to the OnLogMessage subscribers on the calling thread.
    /// </summary>
    private void Log(string msg)
    {
        string logLine = $"[Watchdog] {msg}";
        System.Console.WriteLine(logLine);
        OnLogMessage?.Invoke(logLine);
    }

    /// <summary>
    /// Repeated calls do nothing. Clearing the field lets a later Start create a new watcher, and
    /// the registered task and the script stay in place.
    /// </summary>
    public void Stop()
    {
        if (deviceWatcher != null)
        {
            deviceWatcher.Stop();
            deviceWatcher.Dispose();
            deviceWatcher = null;
            Log("Monitoring stopped.");
        }
    }

    public void Dispose() { Stop(); }
}
