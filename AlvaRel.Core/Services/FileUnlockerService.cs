/*
 * Finds what holds a folder or file open and then removes it by force. ResolveTarget turns
 * shortcut, file or folder input into a folder to scan and a primary file. InspectLocks merges
 * three sources into one map keyed by process ID: processes whose executable lies under the
 * target, Restart Manager results for up to 64 selected files, and registry services whose image
 * path lies under the target. UnlockAndDestroy refuses blacklisted paths, kills those processes,
 * stops and deletes the services, takes ownership, makes up to five delete attempts, and schedules
 * what remains for deletion at reboot.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading;
using AlvaRel.Core.Junk;
using AlvaRel.Core.Native;

namespace AlvaRel.Core.Services;

/// <summary>
/// Holds no fields; every call works only on its arguments, the file system, the registry and
/// running processes.
/// </summary>
public static class FileUnlockerService
{
    // ======================================================================
    // NATIVE INTEROP: RESTART MANAGER API (rstrtmgr.dll)
    // ======================================================================

    private const int CCH_RM_SESSION_KEY = 32;

    /// <summary>
    /// Field order, the sequential layout and the fixed buffer sizes must match the native process
    /// record, or the array filled by RmGetList is read at the wrong offsets; the Unicode char set
    /// makes the buffers marshal as wide characters.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct RM_PROCESS_INFO
    {
        public RM_UNIQUE_PROCESS Process;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string strAppName;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string strServiceShortName;

        public int ApplicationType;
        public uint AppStatus;
        public uint TSSessionId;

        /// <summary>
        /// Marshaled as a 4-byte Win32 BOOL rather than a 1-byte bool, which keeps the record size
        /// equal to the native one.
        /// </summary>
        [MarshalAs(UnmanagedType.Bool)]
        public bool bRestartable;
    }

    /// <summary>
    /// A process ID paired with its start time, which tells a process apart from a later one that
    /// reuses the same ID; only the ID is read here.
    /// </summary>
    private struct RM_UNIQUE_PROCESS
    {
        public int dwProcessId;
        public System.Runtime.InteropServices.ComTypes.FILETIME ProcessStartTime;
    }

    /// <summary>
    /// Each of these Restart Manager calls returns a Win32 error code, with 0 meaning success.
    /// </summary>
    [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
    private static extern int RmStartSession(out uint pSessionHandle, int dwSessionFlags, string strSessionKey);

    [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
    private static extern int RmRegisterResources(uint pSessionHandle, uint nFiles, string[] rgsFileNames, uint nApplications, RM_UNIQUE_PROCESS[] rgApplications, uint nServices, string[] rgsServiceNames);

    /// <summary>
    /// Called twice: first with a null array and zero capacity to learn the needed count, then with
    /// an array of that size; [In, Out] copies the filled records back into the managed array.
    /// </summary>
    [DllImport("rstrtmgr.dll")]
    private static extern int RmGetList(uint pSessionHandle, out uint pnProcInfoNeeded, ref uint pnProcInfo, [In, Out] RM_PROCESS_INFO[] rgAffectedApps, out uint lpdwRebootReasons);

    [DllImport("rstrtmgr.dll")]
    private static extern int RmEndSession(uint pSessionHandle);

    // ======================================================================
    // HEDEF KÖKLENDİRME VE ÇÖZÜMLEME
    // ======================================================================

    /// <summary>
    /// Girdiyi çözümler; .lnk uzantılı kısayol verilmişse içindeki TargetPath nesnesini ayrıştırır.
    /// Ayrıca sadece tek bir dosya (.exe, .bat) verilmiş olsa bile ana klasöre yükselerek klasör tarar.
    /// </summary>
    public static (string TargetFolder, string PrimaryFile, string OriginalLnk) ResolveTarget(string inputPath)
    {
        // Blank input yields an empty folder, which InspectLocks and UnlockAndDestroy both treat
        // as nothing to do.
        if (string.IsNullOrWhiteSpace(inputPath))
        {
            return (string.Empty, null, null);
        }

        // Making the path absolute and dropping trailing backslashes lets the extension check and
        // GetDirectoryName act on the last component, e.g. C:\Games\App\ becomes C:\Games\App.
        string path = Path.GetFullPath(inputPath).TrimEnd('\\');

        // 1. Kısayol Çözümleme (.lnk)
        if (path.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase) && File.Exists(path))
        {
            // If the target cannot be read, or names nothing that exists, resolution falls through
            // to the file case below with the .lnk path itself, so the shortcut's own folder is
            // returned.
            string targetPath = ResolveShortcutTarget(path);
            if (!string.IsNullOrWhiteSpace(targetPath))
            {
                // A shortcut to a folder yields that folder with no primary file; one to
                // C:\Apps\Tool\run.exe yields (C:\Apps\Tool, C:\Apps\Tool\run.exe, the .lnk path).
                if (Directory.Exists(targetPath))
                {
                    return (targetPath, null, path);
                }
                else if (File.Exists(targetPath))
                {
                    string parent = Path.GetDirectoryName(targetPath);
                    if (!string.IsNullOrWhiteSpace(parent) && Directory.Exists(parent))
                    {
                        return (parent, targetPath, path);
                    }
                }
            }
        }

        // 2. Dosya Verilmiş Ancak Üst Klasör Aranıyorsa (Örn: programs.exe verilmiş)
        if (File.Exists(path))
        {
            // A plain file input widens the target to its containing folder and keeps the file as
            // primary, so every process running from that folder is considered.
            string parent = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(parent) && Directory.Exists(parent))
            {
                // Sadece klasör taramak yerine dosyayı da çözümleme
                return (parent, path, null);
            }
        }

        // 3. Standart Klasör
        return (path, null, null);
    }

    /// <summary>
    /// Windows Script Host yöntemiyle çalıştırılabilir .lnk (.lnk) dosyalarından hedef dosya yolu ayıklanır.
    /// </summary>
    public static string ResolveShortcutTarget(string lnkPath)
    {
        try
        {
            // Late-bound COM through dynamic means there is no compile-time reference to the
            // scripting host; CreateShortcut on an existing .lnk loads it without writing anything
            // until Save is called.
            Type? shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType != null)
            {
                dynamic? shell = Activator.CreateInstance(shellType);
                if (shell != null)
                {
                    dynamic? shortcut = shell.CreateShortcut(lnkPath);
                    string? target = shortcut?.TargetPath;
                    // An empty TargetPath is treated the same as a failure.
                    if (!string.IsNullOrWhiteSpace(target))
                    {
                        return target;
                    }
                }
            }
        }
        catch
        {
            // COM erişimi başarısız olursa null dönülür
        }
        // Null covers a missing ProgID, failed activation, a read error and a shortcut with no
        // target; callers check for it before use.
        return null;
    }

    // ======================================================================
    // KİLİT TESPİTİ (TARAYICI)
    // ======================================================================

    /// <summary>
    /// Hedef klasör altında çalışan süreçleri ve servisleri tespit eder.
    /// </summary>
    public static List<ProcessLockInfo> InspectLocks(string targetPath)
    {
        // Keyed by process ID, so a process found by more than one scan appears once; the first
        // scan that finds a PID keeps its entry, and later scans only add service details to it.
        Dictionary<int, ProcessLockInfo> lockedProcesses = new Dictionary<int, ProcessLockInfo>();
        // A path that is neither a folder nor a file returns an empty list rather than throwing.
        if (string.IsNullOrWhiteSpace(targetPath) || (!Directory.Exists(targetPath) && !File.Exists(targetPath)))
        {
            return lockedProcesses.Values.ToList();
        }

        string normalizedTarget = Path.GetFullPath(targetPath).TrimEnd('\\');

        // 1. Tüm çalışan süreçleri listele, yürütülebilir yolunda hedef klasör geçenleri bul
        try
        {
            // Each process whose path lookup fails or throws is skipped by the inner catch, so one
            // inaccessible process does not end the scan.
            foreach (Process p in Process.GetProcesses())
            {
                try
                {
                    string? exePath = Win32.GetProcessPath(p.Id);
                    if (!string.IsNullOrEmpty(exePath))
                    {
                        string normExe = exePath.TrimEnd('\\');
                        // Appending a backslash makes the prefix match whole folder names: target
                        // C:\App matches C:\App\x.exe but not C:\Apple\x.exe; the Equals branch
                        // covers a target that is itself the executable.
                        if (normExe.StartsWith(normalizedTarget + "\\", StringComparison.OrdinalIgnoreCase) ||
                            normExe.Equals(normalizedTarget, StringComparison.OrdinalIgnoreCase))
                        {
                            if (!lockedProcesses.ContainsKey(p.Id))
                            {
                                lockedProcesses[p.Id] = new ProcessLockInfo
                                {
                                    ProcessId = p.Id,
                                    ProcessName = p.ProcessName,
                                    ExecutablePath = exePath,
                                    Description = "Klasör içinde çalışan aktif süreç"
                                };
                            }
                        }
                    }
                }
                catch { }
                finally
                {
                    // Every Process object from GetProcesses holds a handle, so each is disposed
                    // even when its path lookup throws.
                    p.Dispose();
                }
            }
        }
        catch { }

        // 2. Restart Manager API taraması ile dosya kilitli süreçleri yakala
        // Optimize edilmiş taramadır: Tüm alt dosyaları yinelenmeli olarak eklemek yerine, 
        // sadece kök ve hızlı taranabilir dosyaları Restart Manager'a ileriz.
        try
        {
            // Restart Manager is given individual file paths, so a folder target is turned into a
            // list of its files first.
            List<string> filesToCheck = new List<string>();
            if (File.Exists(targetPath))
            {
                filesToCheck.Add(targetPath);
            }
            else if (Directory.Exists(targetPath))
            {
                // Klasör altındaki tüm dosyaları değil, kritik yürütülebilir dosyaları listele
                var importantFiles = Directory.EnumerateFiles(targetPath, "*.*", SearchOption.AllDirectories)
                    .Where(f => 
                    {
                        // Only the first 64 matching files in enumeration order are checked; a
                        // process locking another file type, or a file beyond that limit, is found
                        // only if the path scan above caught it.
                        string ext = Path.GetExtension(f).ToLowerInvariant();
                        return ext == ".exe" || ext == ".dll" || ext == ".sys" || ext == ".dat" || ext == ".db" || ext == ".log";
                    })
                    .Take(64) // Büyük derleme veya oyun klasörlerinde çökmeyi önlemek için maksimum limit 64
                    .ToList();
                filesToCheck.AddRange(importantFiles);
            }

            // An empty list skips opening a Restart Manager session at all.
            if (filesToCheck.Count > 0)
            {
                var procInfo = GetProcessesLockingFilesWithRm(filesToCheck);
                foreach (var info in procInfo)
                {
                    // Processes already found by path keep their entry, so their description stays
                    // the path-scan one.
                    if (!lockedProcesses.ContainsKey(info.ProcessId))
                    {
                        lockedProcesses[info.ProcessId] = info;
                    }
                }
            }
        }
        catch { }

        // 3. Windows Servis Registry taraması
        try
        {
            // When the target is a file rather than a folder, only a service whose image path
            // equals that file matches.
            var services = FindServicesInDirectory(normalizedTarget);
            foreach (var svc in services)
            {
                // A running service whose PID the earlier scans already found is merged into that
                // entry by flagging it as a service.
                if (svc.ProcessId > 0 && lockedProcesses.ContainsKey(svc.ProcessId))
                {
                    lockedProcesses[svc.ProcessId].IsService = true;
                    lockedProcesses[svc.ProcessId].ServiceName = svc.ServiceName;
                }
                else
                {
                    // A stopped service has PID 0, so it gets a negative key from its name's hash,
                    // which keeps it apart from real PIDs; e.g. a hash of 12345 gives key -12345.
                    int key = svc.ProcessId > 0 ? svc.ProcessId : -Math.Abs(svc.ServiceName.GetHashCode());
                    lockedProcesses[key] = svc;
                }
            }
        }
        catch { }

        return lockedProcesses.Values.ToList();
    }

    /// <summary>
    /// Asks the Restart Manager which processes have any of the given files open: start a session,
    /// register the files, read the list in two calls, and end the session in finally.
    /// </summary>
    private static List<ProcessLockInfo> GetProcessesLockingFilesWithRm(List<string> filePaths)
    {
        List<ProcessLockInfo> results = new List<ProcessLockInfo>();
        string sessionKey = Guid.NewGuid().ToString();
        int result = RmStartSession(out uint sessionHandle, 0, sessionKey);
        // A session that failed to start has nothing to end, so this early return sits outside the
        // try.
        if (result != 0) return results;

        try
        {
            string[] resources = filePaths.ToArray();
            // Only files are registered; the null arrays with zero counts add no applications or
            // services.
            result = RmRegisterResources(sessionHandle, (uint)resources.Length, resources, 0, null, 0, null);
            if (result != 0) return results;

            uint procInfoNeeded = 0;
            uint procInfo = 0;
            RM_PROCESS_INFO[] processInfo = null;

            // With zero capacity, any locking process makes this return 234 and set
            // procInfoNeeded; with none it returns 0 and processInfo stays null, so the result is
            // empty.
            result = RmGetList(sessionHandle, out procInfoNeeded, ref procInfo, processInfo, out uint rebootReasons);
            if (result == 234) // MORE_DATA
            {
                // The second call gets an array sized to the reported need, e.g. three records
                // when three processes hold the files.
                processInfo = new RM_PROCESS_INFO[procInfoNeeded];
                procInfo = procInfoNeeded;
                result = RmGetList(sessionHandle, out procInfoNeeded, ref procInfo, processInfo, out rebootReasons);
            }

            if (result == 0 && processInfo != null)
            {
                foreach (var proc in processInfo)
                {
                    int pid = proc.Process.dwProcessId;
                    // PIDs up to 4 are skipped; on Windows they belong to the idle and System
                    // processes, which cannot be closed.
                    if (pid <= 4) continue;

                    string appName = proc.strAppName;
                    // An unreadable path becomes an empty string, so ExecutablePath is never null
                    // in these entries.
                    string exePath = Win32.GetProcessPath(pid) ?? "";
                    results.Add(new ProcessLockInfo
                    {
                        ProcessId = pid,
                        // The exe name comes first, as in the process scan, so the explorer skip
                        // checks see "explorer" rather than the friendly application name.
                        ProcessName = string.IsNullOrEmpty(exePath) ? appName : Path.GetFileNameWithoutExtension(exePath),
                        ExecutablePath = exePath,
                        ServiceName = proc.strServiceShortName,
                        IsService = !string.IsNullOrEmpty(proc.strServiceShortName),
                        Description = "Restart Manager tarafından yakalanan kilitli süreç"
                    });
                }
            }
        }
        finally
        {
            // Runs on every path once the session exists, including early returns and exceptions.
            RmEndSession(sessionHandle);
        }

        return results;
    }

    /// <summary>
    /// Matches services by reading the ImagePath of every subkey under the services registry key,
    /// not by asking the service manager; each match gets its PID from GetServicePid, 0 when it
    /// cannot be read.
    /// </summary>
    private static List<ProcessLockInfo> FindServicesInDirectory(string dirPath)
    {
        List<ProcessLockInfo> results = new List<ProcessLockInfo>();
        string normalizedDir = dirPath.TrimEnd('\\');

        try
        {
            // OpenSubKey without a writable flag opens the key read-only.
            using var servicesKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services");
            if (servicesKey == null) return results;

            foreach (string subKeyName in servicesKey.GetSubKeyNames())
            {
                try
                {
                    using var subKey = servicesKey.OpenSubKey(subKeyName);
                    string imagePath = subKey?.GetValue("ImagePath")?.ToString();
                    if (string.IsNullOrWhiteSpace(imagePath)) continue;

                    // Quotes and the \??\ native prefix are removed, e.g. \??\C:\Drv\x.sys becomes
                    // C:\Drv\x.sys.
                    string cleanPath = imagePath.Replace("\"", "").Trim();
                    if (cleanPath.StartsWith("\\??\\"))
                    {
                        cleanPath = cleanPath.Substring(4);
                    }

                    // Everything after the first .exe is cut off: "C:\Svc\svc.exe" -k grp becomes
                    // C:\Svc\svc.exe once quotes are gone. Paths with unexpanded variables or
                    // relative forms stay as written and match no absolute folder.
                    int exeIdx = cleanPath.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
                    if (exeIdx > 0)
                    {
                        cleanPath = cleanPath.Substring(0, exeIdx + 4).Trim();
                    }

                    // The same whole-folder prefix rule as the process scan.
                    if (cleanPath.StartsWith(normalizedDir + "\\", StringComparison.OrdinalIgnoreCase) ||
                        cleanPath.Equals(normalizedDir, StringComparison.OrdinalIgnoreCase))
                    {
                        int pid = GetServicePid(subKeyName);
                        results.Add(new ProcessLockInfo
                        {
                            ProcessId = pid,
                            ProcessName = subKeyName,
                            ExecutablePath = cleanPath,
                            ServiceName = subKeyName,
                            IsService = true,
                            Description = $"Windows Servisi ({subKeyName})"
                        });
                    }
                }
                catch { }
            }
        }
        catch { }

        return results;
    }

    /// <summary>
    /// Gets a service's PID by running sc.exe queryex and parsing the first output line containing
    /// PID, e.g. "PID : 1234" gives 1234; any failure, or no such line, gives 0.
    /// </summary>
    private static int GetServicePid(string serviceName)
    {
        try
        {
            using var sc = new ServiceController(serviceName);
            // C# System.ServiceProcess üzerinden PID direkt dönmediğinden P/Invoke veya sc queryex kullanmak gerekir
            string res = RunCommandSilent("sc.exe", "queryex", serviceName);
            // Splitting on \n leaves a trailing \r on each line, which Trim removes before the
            // number is parsed.
            foreach (var line in res.Split('\n'))
            {
                if (line.Contains("PID", StringComparison.OrdinalIgnoreCase))
                {
                    int idx = line.IndexOf(':');
                    // idx > 0 requires a colon after some text; a line without one is passed over.
                    if (idx > 0 && int.TryParse(line.Substring(idx + 1).Trim(), out int pid))
                    {
                        return pid;
                    }
                }
            }
        }
        catch { }
        return 0;
    }

    // ======================================================================
    // YIKIM, İZİN MÜLKİYETİ ALMA VE REBOOT SCHEDULER
    // ======================================================================

    /// <summary>
    /// Hedef dizini ve içindeki tüm kilitleri kırıp geri dönüşüm kutusuna gönderir veya siler.
    /// </summary>
    public static UnlockAndDestroyResult UnlockAndDestroy(string targetPath, bool sendToRecycleBin = true, Action<string> onLog = null)
    {
        var result = new UnlockAndDestroyResult { TargetPath = targetPath };
        if (string.IsNullOrWhiteSpace(targetPath) || (!Directory.Exists(targetPath) && !File.Exists(targetPath)))
        {
            // A target that does not exist counts as success, since there is nothing left to
            // remove.
            result.Success = true;
            return result;
        }

        // The blacklist check runs before any process is killed or permission changed, so a
        // refused target is left untouched.
        if (SafetyBlacklist.IsDangerousDirectory(targetPath))
        {
            string msg = $"GÜVENLİK ENGELİ: '{targetPath}' kritik bir Windows sistem veya profil kök dizinidir ve silinemez!";
            onLog?.Invoke(msg);
            result.ErrorMessages.Add(msg);
            result.Success = false;
            return result;
        }

        string normalizedTarget = Path.GetFullPath(targetPath).TrimEnd('\\');
        onLog?.Invoke($"[1/4] Kilit kırma başlatılıyor: {normalizedTarget}");

        // 1. Tüm aktif kilitli süreçleri ve servisleri tespit et
        var locks = InspectLocks(normalizedTarget);
        // This process's own ID, so it is never killed even when it runs from inside the target.
        int currentPid = Process.GetCurrentProcess().Id;

        // Süreçleri/Servisleri durdur ve kapat
        foreach (var lockInfo in locks)
        {
            // Entries for stopped services carry PID 0 or a negative key and are skipped here; the
            // service loop below handles them.
            if (lockInfo.ProcessId <= 4 || lockInfo.ProcessId == currentPid) continue;

            // Explorer is only logged, never killed.
            if (lockInfo.ProcessName.Equals("explorer", StringComparison.OrdinalIgnoreCase))
            {
                onLog?.Invoke($"Dosya Gezgini (explorer.exe) kilit tutuyor; tutamaç serbest bırakılacak.");
                continue;
            }

            try
            {
                using Process pToClose = Process.GetProcessById(lockInfo.ProcessId);
                onLog?.Invoke($"Süreç sonlandırılıyor: {pToClose.ProcessName} (PID: {pToClose.Id})");
                // Kill(true) ends the whole process tree and the wait is capped at 1.5 seconds; a
                // process that already exited or denies access throws and is skipped without
                // counting.
                pToClose.Kill(true); // Alt süreçlerle birlikte zorla kapat
                pToClose.WaitForExit(1500);
                result.KilledProcessesCount++;
            }
            catch { }
        }

        // Servisleri durdur
        var services = FindServicesInDirectory(normalizedTarget);
        // Services are looked up again by path, apart from the lock list, so stopped services and
        // those whose process just died are still stopped and deleted.
        foreach (var svc in services)
        {
            try
            {
                onLog?.Invoke($"Servis durduruluyor ve kaldırılıyor: {svc.ServiceName}");
                using var sc = new ServiceController(svc.ServiceName);
                // Stop is sent only to a service not already stopped or stopping; WaitForStatus
                // throws after 3 seconds, which skips the delete and the count for that service.
                if (sc.Status != ServiceControllerStatus.Stopped && sc.Status != ServiceControllerStatus.StopPending)
                {
                    sc.Stop();
                    sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(3));
                }
                // Servisi tamamen kayıt defterinden sil ki dosya kilidi bırakılsın
                RunCommandSilent("sc.exe", "delete", svc.ServiceName);
                // Counts each service whose stop did not throw; the output of sc.exe delete is not
                // checked.
                result.StoppedServicesCount++;
            }
            catch { }
        }

        // 2. İzinleri (Ownership/ACL) ele geçir ve nitelikleri temizle
        onLog?.Invoke($"[4/4] Dosya öznitelikleri sıfırlanıyor ve sahiplik alınıyor...");
        // Ownership and attribute resets happen before any delete, so read-only flags and
        // restrictive ACLs do not block the attempts below.
        ResetAttributesAndTakeOwnership(normalizedTarget);

        // 3. Yıkım ve Silme Aşaması
        for (int attempt = 1; attempt <= 5; attempt++)
        {
            // Each attempt first checks whether the target is already gone, which also catches
            // removal by a process killed in the previous round.
            if (!Directory.Exists(normalizedTarget) && !File.Exists(normalizedTarget))
            {
                result.Success = true;
                onLog?.Invoke($"Hedef başarıyla silindi ve yok edildi!");
                return result;
            }

            onLog?.Invoke($"Silme denemesi {attempt}/5...");

            // Geri dönüşüm kutusuna gönderme
            bool deleted = false;
            // When the recycle-bin move reports failure, the permanent delete below runs instead.
            if (sendToRecycleBin)
            {
                deleted = Win32.SendToRecycleBin(normalizedTarget);
            }

            // Sistem API silmesi
            if (!deleted)
            {
                try
                {
                    if (File.Exists(normalizedTarget))
                    {
                        File.Delete(normalizedTarget);
                        deleted = !File.Exists(normalizedTarget);
                    }
                    else if (Directory.Exists(normalizedTarget))
                    {
                        // Recursive delete; the first locked or denied entry throws and the
                        // attempt ends with its message recorded.
                        Directory.Delete(normalizedTarget, true);
                        deleted = !Directory.Exists(normalizedTarget);
                    }
                }
                catch (Exception ex)
                {
                    // The error is recorded per attempt and the loop goes on to the next one.
                    result.ErrorMessages.Add($"Deneme {attempt} hatası: {ex.Message}");
                }
            }

            // Success is judged both by the delete result and by the target's absence.
            if (deleted || (!Directory.Exists(normalizedTarget) && !File.Exists(normalizedTarget)))
            {
                result.Success = true;
                onLog?.Invoke($"Hedef klasör tamamen temizlendi.");
                return result;
            }

            // Hala kilitli dosya varsa son yakalanan süreçleri de kapat
            var reloadedLocks = InspectLocks(normalizedTarget);
            // Between attempts the target is inspected again and any new lockers killed without
            // waiting for their exit, under the same filters as the first pass.
            foreach (var lockInfo in reloadedLocks)
            {
                if (lockInfo.ProcessId > 4 && lockInfo.ProcessId != currentPid && !lockInfo.ProcessName.Equals("explorer", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        using Process pToClose = Process.GetProcessById(lockInfo.ProcessId);
                        pToClose.Kill(true);
                        result.KilledProcessesCount++;
                    }
                    catch { }
                }
            }

            // Sleeps after every failed attempt, including the fifth, so five failures add 1.5
            // seconds of pauses.
            Thread.Sleep(300);
        }

        // 4. Reboot Delete (Son çare: Bilgisayar yeniden başlatıldığında Smss.exe üzerinden silme)
        if (Directory.Exists(normalizedTarget) || File.Exists(normalizedTarget))
        {
            onLog?.Invoke($"Bazı dosyalar çekirdek düzeyinde kilitli; ilk sistem yeniden başlatmasında (MoveFileEx) silinmek üzere zamanlanıyor...");
            // Runs only when all five attempts left something behind.
            ScheduleAllForRebootDelete(normalizedTarget);
            result.ScheduledForReboot = true;
            result.Success = true; // Kısmen bile zamanlandıysa başarılı sayalım
        }

        return result;
    }

    /// <summary>
    /// For a file, only clears its attributes; for a folder, takes ownership recursively (/r with
    /// /d y answering any prompt with yes) and grants full control recursively (/t, continuing past
    /// errors with /c), then clears attributes on the folder and everything under it.
    /// </summary>
    private static void ResetAttributesAndTakeOwnership(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.SetAttributes(path, FileAttributes.Normal);
            }
            else if (Directory.Exists(path))
            {
                // İzin mülkiyetini al (Takeown / ICACLS komutları)
                // Ownership and access come first, so the attribute reset below also reaches files
                // whose owner denied attribute writes.
                RunCommandSilent("takeown.exe", "/f", path, "/r", "/d", "y");
                // *S-1-5-32-544 is the Administrators group by SID, whatever its localized name.
                RunCommandSilent("icacls.exe", path, "/grant", "*S-1-5-32-544:F", "/t", "/c", "/q");

                // The root is cleared first, then each file and subfolder found recursively.
                var dirInfo = new DirectoryInfo(path);
                dirInfo.Attributes = FileAttributes.Normal;
                foreach (var file in dirInfo.GetFileSystemInfos("*", SearchOption.AllDirectories))
                {
                    // One item that cannot be reset is skipped so the rest are still reset.
                    try { file.Attributes = FileAttributes.Normal; } catch { }
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Registers the target for deletion at next boot through MoveFileEx with a null destination
    /// and the delay-until-reboot flag; pending operations run in the order registered, and a
    /// folder must be empty when its turn comes, so files are registered first.
    /// </summary>
    private static void ScheduleAllForRebootDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                Win32.MoveFileEx(path, null, Win32.MOVEFILE_DELAY_UNTIL_REBOOT);
            }
            else if (Directory.Exists(path))
            {
                foreach (var file in Directory.GetFiles(path, "*.*", SearchOption.AllDirectories))
                {
                    Win32.MoveFileEx(file, null, Win32.MOVEFILE_DELAY_UNTIL_REBOOT);
                }
                // Alt klasörleri derinden köke (uzun yoldan kısaya) doğru sıralı siliyoruz
                var dirs = Directory.GetDirectories(path, "*", SearchOption.AllDirectories)
                    .OrderByDescending(d => d.Length);
                foreach (var d in dirs)
                {
                    Win32.MoveFileEx(d, null, Win32.MOVEFILE_DELAY_UNTIL_REBOOT);
                }
                // The root goes last, after everything beneath it.
                Win32.MoveFileEx(path, null, Win32.MOVEFILE_DELAY_UNTIL_REBOOT);
            }
        }
        catch { }
    }

    /// <summary>
    /// Runs an executable with no window and returns its standard output, or an empty string when
    /// it cannot start or anything throws. ArgumentList quotes each argument, so paths with spaces
    /// need no manual escaping.
    /// </summary>
    private static string RunCommandSilent(string fileName, params string[] arguments)
    {
        try
        {
            ProcessStartInfo psi = new ProcessStartInfo(fileName)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            foreach (string argument in arguments)
            {
                psi.ArgumentList.Add(argument);
            }
            using Process p = Process.Start(psi);
            if (p == null) return string.Empty;
            // stderr is drained in the background and stdout read fully before waiting, so a full
            // pipe on either stream cannot block the child.
            _ = p.StandardError.ReadToEndAsync();
            // ReadToEnd returns only when the child closes its output, so the 3-second cap below
            // limits the wait for exit after that, not the whole run.
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit(3000);
            return output;
        }
        catch { return string.Empty; }
    }
}
