/*
 * Drives installer and uninstaller dialogs through UI Automation. It either watches one process
 * given as a PID argument, or runs as a daemon that takes PIDs over a named pipe. The pipe thread
 * adds PIDs to MonitoredProcesses, and the main loop scans that shared dictionary every 800 ms,
 * passing each live process and its direct children to AutomateProcessWindows. That method selects
 * restart-later radio buttons, clears checkboxes that match BadCheckboxTexts and clicks one button
 * per window, chosen by IsGoodButton and IsBadButton. When a watched process exits, its children
 * take its place with the original start time, so the five-minute limit spans the whole chain. The
 * daemon stops on a SHUTDOWN message or after two idle minutes.
 */
using FlaUI.Core.AutomationElements;
using FlaUI.Core.Conditions;
using FlaUI.Core.Definitions;
using FlaUI.UIA3;
using AlvaRel.Core;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.IO.Pipes;
using System.IO;

namespace AlvaRel.Automatizer
{
    internal class Program
    {
        // İzlenen PID'ler → eklenme zamanı
        private static readonly ConcurrentDictionary<int, DateTime> MonitoredProcesses = new();

        // Tıklanacak butonlar (tam eşleşme, yedek olarak kelime sınırı eşleşmesi)
        private static readonly string[] GoodButtonTexts =
        {
            "next", "uninstall", "continue", "finish", "close", "i agree", "ok", "yes",
            "ileri", "kaldır", "devam", "bitir", "kapat", "kabul ediyorum", "tamam", "evet",
            // Çok dilli uninstaller desteği (Almanca, Fransızca vb.)
            "suivant", "weiter", "fertigstellen", "schließen", "désinstaller"
        };

        /// <summary>
        /// IsBadButton matches these as plain substrings, so "Yes, reboot now" is rejected even
        /// though "yes" makes it a good button.
        /// </summary>
        private static readonly string[] BadButtonTexts =
        {
            "install bloatware", "change homepage", "reboot now", "ankete katıl",
            "survey", "reboot computer now", "şimdi yeniden başlat"
        };

        /// <summary>
        /// Matched only at a word start with no closing boundary, so "launch" also clears names
        /// such as "Launch app after setup" or "launcher".
        /// </summary>
        private static readonly string[] BadCheckboxTexts =
        {
            "reboot now", "şimdi yeniden başlat", "install", "toolbar", "browser",
            "search engine", "anket", "survey", "homepage", "launch", "çalıştır"
        };

        /// <summary>
        /// Reset whenever the loop sees a monitored PID or the pipe accepts an ATTACH. It starts at
        /// launch, so a daemon that receives nothing quits after about two minutes.
        /// </summary>
        private static DateTime _lastActivity = DateTime.Now;
        /// <summary>
        /// Set only by a SHUTDOWN message. The main loop checks it once per pass, so it stops after
        /// its current scan and sleep.
        /// </summary>
        private static bool _exitRequested = false;

        [STAThread]
        private static void Main(string[] args)
        {
            bool isPersistentDaemon = args.Contains("/d") || args.Contains("--daemon") || args.Length == 0;

            Console.WriteLine("=== LD Uninstaller Automation Daemon ===");

            // A numeric first argument selects single-process mode, which blocks here until that
            // process and its child chain finish. Any other arguments, or none, start the daemon.
            if (args.Length > 0 && int.TryParse(args[0], out int pid))
            {
                MonitorProcess(pid, stealth: false);
                return;
            }

            var cts = new System.Threading.CancellationTokenSource();
            // The pipe server runs on a pool thread and is not awaited, while this thread owns the
            // automation object and the scan loop.
            Task.Run(() => StartPipeServer(cts.Token));

            using var automation = new UIA3Automation();
            Console.WriteLine("Daemon aktif. Named Pipe '\\\\.\\pipe\\AlvaRelDaemon' dinleniyor...");

            while (!_exitRequested)
            {
                try
                {
                    // Iterating a copy lets this loop add and remove entries, and lets the pipe
                    // thread add new ones, without disturbing the pass.
                    var snapshot = MonitoredProcesses.ToArray();
                    if (snapshot.Length > 0)
                    {
                        _lastActivity = DateTime.Now;
                    }
                    else
                    {
                        if ((DateTime.Now - _lastActivity).TotalMinutes > 2)
                        {
                            Console.WriteLine("[Daemon] Boşta kalma süresi aşıldı, otomatik sonlandırılıyor.");
                            break;
                        }
                    }

                    foreach (var kvp in snapshot)
                    {
                        int parentPid = kvp.Key;
                        DateTime added = kvp.Value;

                        // A PID older than five minutes is killed and dropped. Adopted children
                        // carry the parent's time, so a child found at minute four has about one
                        // minute left.
                        if ((DateTime.Now - added).TotalMinutes > 5)
                        {
                            Console.WriteLine($"[Watchdog] PID {parentPid} zaman aşımına uğradı, sonlandırılıyor.");
                            try { using var timedOut = Process.GetProcessById(parentPid); timedOut.Kill(); } catch { }
                            MonitoredProcesses.TryRemove(parentPid, out _);
                            continue;
                        }

                        try
                        {
                            // GetProcessById throws ArgumentException when no process has this ID,
                            // and the catch below treats that the same way as an exit.
                            using var proc = Process.GetProcessById(parentPid);
                            if (proc.HasExited)
                            {
                                // Kendini geçici klasöre kopyalayıp alt süreç olarak yeniden başlatan kaldırıcıların alt süreçleri izlenmeye devam eder
                                foreach (int childPid in GetChildProcessIds(parentPid)) MonitoredProcesses.TryAdd(childPid, added);
                                MonitoredProcesses.TryRemove(parentPid, out _);
                                continue;
                            }

                            // Kök süreç ve doğrudan alt süreçlerindeki pencereleri tara
                            var allPids = new List<int> { proc.Id };
                            // Only direct children are scanned here. Grandchildren are reached
                            // once their parent exits and is replaced by its children.
                            try { allPids.AddRange(GetChildProcessIds(proc.Id)); } catch { }

                            foreach (int childPid in allPids)
                            {
                                try
                                {
                                    using var childProc = Process.GetProcessById(childPid);
                                    if (!childProc.HasExited)
                                    {
                                        AutomateProcessWindows(automation, childProc, stealth: false);
                                    }
                                }
                                catch { /* Süreç çoktan kapanmış olabilir */ }
                            }
                        }
                        catch (ArgumentException)
                        {
                            foreach (int childPid in GetChildProcessIds(parentPid)) MonitoredProcesses.TryAdd(childPid, added);
                            MonitoredProcesses.TryRemove(parentPid, out _);
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine($"[Hata PID {parentPid}] {ex.Message}");
                        }
                    }
                }
                catch { /* Ana döngü asla çökmemeli */ }

                // Sets the scan rate. Each pass also waits 300 ms after every button click.
                Thread.Sleep(800);
            }
        }

        /// <summary>
        /// Asks WMI for processes whose parent ID matches. Any query failure yields an empty list
        /// rather than an exception. The ID is an int, so the query text holds only digits there.
        /// </summary>
        private static List<int> GetChildProcessIds(int parentId)
        {
            var children = new List<int>();
            try
            {
                using var searcher = new ManagementObjectSearcher(
                    $"SELECT ProcessId FROM Win32_Process WHERE ParentProcessId={parentId}");
                foreach (ManagementObject mo in searcher.Get())
                {
                    children.Add(Convert.ToInt32(mo["ProcessId"]));
                }
            }
            catch { }
            return children;
        }

        /// <summary>
        /// Serves one client connection per pipe instance and reads only its first line. Nothing is
        /// written back to the client.
        /// </summary>
        private static void StartPipeServer(CancellationToken token)
        {
            while (!token.IsCancellationRequested && !_exitRequested)
            {
                try
                {
                    using (var pipeServer = new NamedPipeServerStream("AlvaRelDaemon", PipeDirection.In))
                    {
                        pipeServer.WaitForConnection();
                        using (var reader = new StreamReader(pipeServer))
                        {
                            string? line = reader.ReadLine();
                            if (!string.IsNullOrWhiteSpace(line))
                            {
                                if (line.StartsWith("ATTACH:", StringComparison.OrdinalIgnoreCase))
                                {
                                    if (int.TryParse(line.Substring("ATTACH:".Length).Trim(), out int pid))
                                    {
                                        Console.WriteLine($"[IPC] Takip edilecek PID alındı: {pid}");
                                        // Accepts ATTACH:<pid>, with spaces around the number
                                        // allowed. A PID already present keeps its original time.
                                        MonitoredProcesses.TryAdd(pid, DateTime.Now);
                                        _lastActivity = DateTime.Now;
                                    }
                                }
                                else if (line.Equals("SHUTDOWN", StringComparison.OrdinalIgnoreCase))
                                {
                                    // Breaking also ends this thread, so the pipe is no longer
                                    // served after SHUTDOWN.
                                    _exitRequested = true;
                                    break;
                                }
                            }
                        }
                    }
                }
                catch { Thread.Sleep(500); /* Boru oluşturulamadıysa (ör. başka bir daemon sahipse) döngü işlemciyi meşgul etmesin */ }
            }
        }

        /// <summary>
        /// Polls one process until it exits, then follows each direct child in turn, recursively. A
        /// child is only followed after the previous child's chain has ended. No timeout applies
        /// here, and any exception, including a PID that is not running, ends the watch with a
        /// message.
        /// </summary>
        private static void MonitorProcess(int pid, bool stealth)
        {
            using var automation = new UIA3Automation();
            Console.WriteLine($"PID {pid} izleniyor...");

            try
            {
                using var proc = Process.GetProcessById(pid);
                while (!proc.HasExited)
                {
                    AutomateProcessWindows(automation, proc, stealth);
                    Thread.Sleep(800);
                }
                // Kendini kopyalayıp alt süreç olarak yeniden başlatan kaldırıcıda izleme alt süreçlerle sürer
                foreach (int childPid in GetChildProcessIds(pid)) MonitorProcess(childPid, stealth);
            }
            catch (Exception ex) { Console.WriteLine("İzleme tamamlandı: " + ex.Message); }
        }

        private static void AutomateProcessWindows(UIA3Automation automation, Process proc, bool stealth = false)
        {
            // Only direct children of the desktop are searched, so these are the process's
            // top-level windows.
            var processWindows = automation.GetDesktop().FindAllChildren(cf => cf.ByProcessId(proc.Id));

            foreach (var win in processWindows)
            {
                // An error in one window ends the remaining steps for that window, but the other
                // windows are still handled.
                try
                {
                    IntPtr hwnd = win.Properties.NativeWindowHandle.ValueOrDefault;
                    if (stealth && hwnd != IntPtr.Zero)
                    {
                        // Stealth: Pencereyi ekran dışında tut
                        Core.Native.Win32.SetWindowPos(hwnd, IntPtr.Zero, -32000, -32000, 0, 0, 0x0005);
                    }

                    // 1. 'Daha sonra yeniden başlat' radyo butonlarını seç
                    foreach (var e in win.FindAllDescendants(cf => cf.ByControlType(ControlType.RadioButton)))
                    {
                        string autoId = e.AutomationId ?? "";
                        string name = e.Name?.ToLowerInvariant() ?? "";

                        // Names are lower-cased, so "Restart later" matches "later".
                        if (autoId == "1204" || name.Contains("later") || name.Contains("sonra"))
                        {
                            var rb = e.AsRadioButton();
                            if (rb != null) rb.IsChecked = true;
                            Console.WriteLine($"[AutoUI] 'Daha sonra yeniden başlat' seçildi (ID {autoId})");
                        }
                    }

                    // 2. İstenmeyen onay kutularını temizle (Bloatware, search engine, vb.)
                    foreach (var e in win.FindAllDescendants(cf => cf.ByControlType(ControlType.CheckBox)))
                    {
                        string name = e.Name?.ToLowerInvariant() ?? "";
                        // Every bad word is tried, but a box is only unchecked while it is still
                        // checked, so a name that hits several words is cleared once.
                        foreach (var bad in BadCheckboxTexts)
                        {
                            // Kelime başında eşleşir; "install" "uninstall" içindeki kaldırma seçeneklerini yakalamaz
                            if (System.Text.RegularExpressions.Regex.IsMatch(name, @"\b" + System.Text.RegularExpressions.Regex.Escape(bad)))
                            {
                                var cb = e.AsCheckBox();
                                if (cb != null && cb.IsChecked == true)
                                {
                                    cb.IsChecked = false;
                                    Console.WriteLine($"[AutoUI] İstenmeyen onay kutusu temizlendi: {e.Name}");
                                }
                            }
                        }
                    }

                    // 3. Normal buton tıklamaları (AutomationId "1" (Next) veya isimleri eşleşen)
                    foreach (var e in win.FindAllDescendants(cf => cf.ByControlType(ControlType.Button)))
                    {
                        string autoId = e.AutomationId ?? "";
                        string name = e.Name?.Trim() ?? "";

                        // A button with AutomationId "1" is taken whatever its name, but the
                        // IsBadButton and IsEnabled checks still apply.
                        if (autoId == "1" || IsGoodButton(name))
                        {
                            if (!IsBadButton(name) && e.IsEnabled)
                            {
                                Console.WriteLine($"[AutoUI] Buton tıklandı: '{e.Name}' (ID: {autoId})");
                                e.AsButton()?.Invoke();
                                // The pause gives the dialog time to change before the next window
                                // is scanned.
                                Thread.Sleep(300);
                                break; // Bir pencerede bir buton tıkla, döngü devam edecek
                            }
                        }
                    }
                }
                catch { /* MSI ve diğer karmaşık UI'larda geçici hatalar olabilir */ }
            }
        }

        private static bool IsGoodButton(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return false;
            string clean = text.Trim().ToLowerInvariant();

            foreach (var good in GoodButtonTexts)
            {
                if (clean.Equals(good, StringComparison.OrdinalIgnoreCase))
                    return true;

                var pattern = @"\b" + System.Text.RegularExpressions.Regex.Escape(good) + @"\b";
                if (System.Text.RegularExpressions.Regex.IsMatch(clean, pattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Unlike IsGoodButton, any substring counts, with no word boundaries.
        /// </summary>
        private static bool IsBadButton(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return false;
            string clean = text.Trim().ToLowerInvariant();
            return BadButtonTexts.Any(b => clean.Contains(b, StringComparison.OrdinalIgnoreCase));
        }
    }
}
