using System.Diagnostics;
using System.IO.Pipes;
using Microsoft.Win32;
using AlvaRel.Core.Models;
using AlvaRel.Core.Native;
using AlvaRel.Core.Services;
using AlvaRel.Core.Tweaks;

namespace AlvaRel.Core.Bulk;

/// <summary>
/// Runs the uninstallers of several applications in order. Quiet runs may overlap up to
/// MaxConcurrentQuiet, interactive runs go one at a time, and two Windows Installer (Msiexec) runs
/// never overlap, because Windows Installer serves one at a time.
/// </summary>
public class BulkUninstallTask
{
    private const string TweakScheme = "alvarel://tweak/apply/";

    /// <summary>
    /// Exit codes that count as success: 3010 and 1641 mean a restart is needed or was started.
    /// </summary>
    private static readonly int[] SuccessExitCodes = { 0, 3010, 1641 };

    public List<BulkUninstallEntry> Items { get; }

    /// <summary>
    /// When set, a System Restore point is made before the first item.
    /// </summary>
    public bool CreateRestorePoint { get; set; }

    public int MaxConcurrentQuiet { get; set; } = 1;

    /// <summary>
    /// When set, every interactive uninstaller is handed to the AlvaRel.Automatizer daemon, which
    /// clicks through its wizard.
    /// </summary>
    public bool EnableAutomatizer { get; set; }

    public event Action<string>? OnLog;
    public event Action<BulkUninstallEntry>? OnItemStarted;
    public event Action<BulkUninstallEntry>? OnItemCompleted;

    public BulkUninstallTask(List<ApplicationUninstallerEntry> apps, bool preferQuiet)
    {
        Items = apps.Select(a => new BulkUninstallEntry(a, preferQuiet)).ToList();
    }

    /// <summary>
    /// On cancellation the running uninstallers are killed, every item not finished becomes
    /// Cancelled and OperationCanceledException is thrown.
    /// </summary>
    public async Task ExecuteAsync(CancellationToken token)
    {
        if (CreateRestorePoint)
        {
            OnLog?.Invoke("Sistem geri yükleme noktası oluşturuluyor...");
            if (!await Task.Run(() => Win32.CreateRestorePoint("LD Uninstaller - Toplu Kaldırma"), CancellationToken.None))
                OnLog?.Invoke("Geri yükleme noktası oluşturulamadı, kaldırma işlemine devam ediliyor.");
        }

        using var quietSlots = new SemaphoreSlim(Math.Max(1, MaxConcurrentQuiet));
        using var interactiveSlot = new SemaphoreSlim(1);
        using var msiSlot = new SemaphoreSlim(1);
        var running = new List<Task>();

        try
        {
            // Items start in queue order; each waits for its slots before the next one is looked at.
            foreach (var item in Items)
            {
                var slot = IsQuiet(item) ? quietSlots : interactiveSlot;
                bool isMsi = item.Entry.UninstallerKind == UninstallerType.Msiexec;
                await slot.WaitAsync(token);
                if (isMsi)
                {
                    try { await msiSlot.WaitAsync(token); }
                    catch { slot.Release(); throw; }
                }

                running.Add(Task.Run(async () =>
                {
                    try { await RunItemAsync(item, token); }
                    finally
                    {
                        if (isMsi) msiSlot.Release();
                        slot.Release();
                    }
                }, CancellationToken.None));
            }
            await Task.WhenAll(running);
        }
        catch (OperationCanceledException)
        {
            await Task.WhenAll(running);
        }

        if (token.IsCancellationRequested)
        {
            foreach (var item in Items.Where(i => i.Status is BulkStatus.Queued or BulkStatus.Running))
            {
                item.Status = BulkStatus.Cancelled;
                item.StatusMessage = "İptal edildi";
            }
            OnLog?.Invoke("Toplu kaldırma iptal edildi.");
            throw new OperationCanceledException(token);
        }

        OnLog?.Invoke($"Toplu kaldırma bitti: {Items.Count(i => i.IsEffectivelyUninstalled)}/{Items.Count} yazılım kaldırıldı.");
    }

    private static bool IsQuiet(BulkUninstallEntry item) =>
        item.PreferQuiet && !string.IsNullOrWhiteSpace(item.Entry.QuietUninstallString);

    private async Task RunItemAsync(BulkUninstallEntry item, CancellationToken token)
    {
        var entry = item.Entry;
        bool quiet = IsQuiet(item);
        string command = (quiet ? entry.QuietUninstallString : entry.UninstallString).Trim();

        item.Status = BulkStatus.Running;
        item.StatusMessage = quiet ? "Sessiz kaldırılıyor..." : "Kaldırılıyor...";
        OnItemStarted?.Invoke(item);
        OnLog?.Invoke($"Kaldırılıyor: {entry.DisplayName}");

        try
        {
            if (command.StartsWith(TweakScheme, StringComparison.OrdinalIgnoreCase))
            {
                string id = command.Substring(TweakScheme.Length);
                var tweak = WindowsTweaks.GetDefaultTweaks().FirstOrDefault(t => t.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
                item.ExitCode = tweak != null && tweak.Apply() ? 0 : 1;
            }
            else if (command.StartsWith("steam://", StringComparison.OrdinalIgnoreCase))
            {
                // Steam removes the game itself; the shell only hands it the request.
                Process.Start(new ProcessStartInfo(command) { UseShellExecute = true })?.Dispose();
                item.ExitCode = 0;
            }
            else if (command.Length == 0 && entry.UninstallerKind == UninstallerType.SimpleDelete)
            {
                // An orphan folder has no uninstaller: the folder itself is unlocked and removed.
                var result = await Task.Run(() => FileUnlockerService.UnlockAndDestroy(entry.InstallLocation, true, msg => OnLog?.Invoke(msg)), CancellationToken.None);
                item.ExitCode = result.Success ? 0 : 1;
            }
            else if (command.Length == 0)
            {
                item.ExitCode = -1;
                OnLog?.Invoke($"{entry.DisplayName}: kaldırma komutu bulunamadı.");
            }
            else
            {
                item.ExitCode = await RunProcessAsync(command, EnableAutomatizer && !quiet, token);
            }
        }
        catch (OperationCanceledException)
        {
            item.Status = BulkStatus.Cancelled;
            item.StatusMessage = "İptal edildi";
            OnItemCompleted?.Invoke(item);
            return;
        }
        catch (Exception ex)
        {
            item.ExitCode = -1;
            OnLog?.Invoke($"{entry.DisplayName}: kaldırıcı başlatılamadı ({ex.Message})");
        }

        bool succeeded = SuccessExitCodes.Contains(item.ExitCode);
        item.IsEffectivelyUninstalled = IsGone(entry, succeeded);
        item.Status = succeeded ? BulkStatus.Succeeded : BulkStatus.Failed;
        item.StatusMessage = succeeded
            ? (item.IsEffectivelyUninstalled ? "Kaldırıldı" : "Tamamlandı, ancak uygulama hâlâ kayıtlı")
            : $"Başarısız (çıkış kodu {item.ExitCode})";
        OnLog?.Invoke($"{entry.DisplayName}: {item.StatusMessage}");
        OnItemCompleted?.Invoke(item);
    }

    private async Task<int> RunProcessAsync(string command, bool attachAutomatizer, CancellationToken token)
    {
        var (fileName, arguments) = SplitCommand(command);
        using var process = Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = false })
            ?? throw new InvalidOperationException(fileName);
        if (attachAutomatizer) AttachAutomatizer(process.Id);
        try
        {
            await process.WaitForExitAsync(token);
        }
        catch (OperationCanceledException)
        {
            try { process.Kill(entireProcessTree: true); } catch { }
            throw;
        }
        return process.ExitCode;
    }

    /// <summary>
    /// Sends ATTACH:&lt;pid&gt; to the daemon's pipe; when no daemon answers, starts
    /// AlvaRel.Automatizer in daemon mode from the application's folder first.
    /// </summary>
    private void AttachAutomatizer(int pid)
    {
        if (SendToDaemon($"ATTACH:{pid}", 500)) return;
        try
        {
            // Without an extension Windows appends ".exe"; elsewhere the apphost has none.
            var daemon = Path.Combine(AppContext.BaseDirectory, "AlvaRel.Automatizer");
            Process.Start(new ProcessStartInfo(daemon, "/d") { UseShellExecute = false, CreateNoWindow = true })?.Dispose();
        }
        catch (Exception ex)
        {
            OnLog?.Invoke($"Otomasyon servisi başlatılamadı: {ex.Message}");
            return;
        }
        if (!SendToDaemon($"ATTACH:{pid}", 5000))
            OnLog?.Invoke("Otomasyon servisine ulaşılamadı; kaldırıcı elle yönetilmeli.");
    }

    private static bool SendToDaemon(string message, int timeoutMs)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", "AlvaRelDaemon", PipeDirection.Out);
            pipe.Connect(timeoutMs);
            using var writer = new StreamWriter(pipe);
            writer.WriteLine(message);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Splits a command line into the program and its arguments: a quoted path, else everything up
    /// to ".exe", else the first word.
    /// </summary>
    private static (string FileName, string Arguments) SplitCommand(string command)
    {
        if (command.StartsWith("\""))
        {
            int endQuote = command.IndexOf('"', 1);
            if (endQuote > 0) return (command.Substring(1, endQuote - 1), command.Substring(endQuote + 1).Trim());
        }
        int exeIdx = command.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        if (exeIdx > 0) return (command.Substring(0, exeIdx + 4), command.Substring(exeIdx + 4).Trim());
        int space = command.IndexOf(' ');
        return space > 0 ? (command.Substring(0, space), command.Substring(space + 1).Trim()) : (command, string.Empty);
    }

    /// <summary>
    /// Gone means the uninstall registry key no longer exists; without a key, the install folder is
    /// gone; with neither, the run's own success decides.
    /// </summary>
    private static bool IsGone(ApplicationUninstallerEntry entry, bool succeeded)
    {
        if (!string.IsNullOrWhiteSpace(entry.RegistryPath))
        {
            try
            {
                var (hive, subPath, view) = RegistryJunkResult.ParseRegistryPath(entry.RegistryPath);
                using var baseKey = RegistryKey.OpenBaseKey(hive, view);
                using var key = baseKey.OpenSubKey(subPath);
                return key == null;
            }
            catch
            {
                return false;
            }
        }
        if (!string.IsNullOrWhiteSpace(entry.InstallLocation))
            return !Directory.Exists(entry.InstallLocation) && !File.Exists(entry.InstallLocation);
        return succeeded;
    }
}
