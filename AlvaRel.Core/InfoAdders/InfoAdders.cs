/*
 * Fills in missing details on ApplicationUninstallerEntry objects: install folder, installer kind,
 * silent uninstall command, signature validity, folder size and CPU architecture. InfoAdderManager
 * runs six adders in a fixed order on each entry. Later adders read what earlier ones wrote.
 * UninstallerFullFilename and InstallLocation from InstallLocationGenerator feed the certificate,
 * size and architecture steps, and the kind from UninstallerTypeRecognizer drives the quiet-string
 * switch. InfoCache is a process-wide dictionary keyed by path and saved as JSON. Each cached
 * result is stored with the file or folder's last-write ticks, so a changed path is recomputed.
 * ProcessAll works on entries in parallel and saves the cache once at the end.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using AlvaRel.Core.Junk;
using AlvaRel.Core.Models;
using AlvaRel.Core.Native;

namespace AlvaRel.Core.InfoAdders;

/// <summary>
/// One cached result for a path. A certificate result leaves SizeBytes at 0 and a size result
/// leaves IsCertValid null, so each reader checks only the field it needs.
/// </summary>
internal class InfoCacheEntry
{
    public long LastModifiedUtcTicks { get; set; }
    public long SizeBytes { get; set; }
    public bool? IsCertValid { get; set; }
}

internal static class InfoCache
{
    private static readonly string CachePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "AlvaRel", "cache.json");

    /// <summary>
    /// Keys ignore case, so the same Windows path written with different casing shares one entry.
    /// </summary>
    private static readonly ConcurrentDictionary<string, InfoCacheEntry> _cache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Not synchronized, so parallel first calls may each load the file. Loading only adds keys
    /// that are not there yet, so a late load never replaces an entry set meanwhile.
    /// </summary>
    private static bool _loaded = false;
    /// <summary>
    /// Serializes whole Save calls only; Set may still run while Save enumerates the
    /// ConcurrentDictionary, which tolerates concurrent changes.
    /// </summary>
    private static readonly object _saveLock = new();

    /// <summary>
    /// Reads the cache file at most once per successful pass. Missing, unreadable or malformed JSON
    /// is swallowed and the cache simply starts empty; the next Save then overwrites the file.
    /// </summary>
    public static void EnsureLoaded()
    {
        if (_loaded) return;

        try
        {
            if (File.Exists(CachePath))
            {
                var json = File.ReadAllText(CachePath);
                var dict = JsonSerializer.Deserialize<Dictionary<string, InfoCacheEntry>>(json);
                if (dict != null)
                {
                    foreach (var kvp in dict)
                        _cache.TryAdd(kvp.Key, kvp.Value);
                }
            }
        }
        catch { /* Sessizce başla */ }

        // Set even after a failed read, so a bad file is not retried on every lookup.
        _loaded = true;
    }

    public static bool TryGet(string path, out InfoCacheEntry? entry)
    {
        EnsureLoaded();
        return _cache.TryGetValue(path, out entry);
    }

    /// <summary>
    /// Replaces the whole entry rather than merging fields into an existing one.
    /// </summary>
    public static void Set(string path, InfoCacheEntry entry)
    {
        EnsureLoaded();
        _cache[path] = entry;
    }

    /// <summary>
    /// Writes every cached entry as compact JSON, creating the folder first if needed. Any failure
    /// is swallowed, so this run's new entries are just not persisted.
    /// </summary>
    public static void Save()
    {
        lock (_saveLock)
        {
            try
            {
                var dir = Path.GetDirectoryName(CachePath) ?? "";
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                var json = JsonSerializer.Serialize(_cache, new JsonSerializerOptions { WriteIndented = false });
                File.WriteAllText(CachePath, json);
            }
            catch { }
        }
    }
}

/// <summary>
/// Eksik kurulum dizin yollarını tespit eder.
/// </summary>
public class InstallLocationGenerator : IMissingInfoAdder
{
    /// <summary>
    /// Keeps an existing InstallLocation only if that folder still exists. Otherwise it sets both
    /// InstallLocation and UninstallerFullFilename from the uninstaller executable, or leaves the
    /// entry unchanged.
    /// </summary>
    public void AddInfo(ApplicationUninstallerEntry entry)
    {
        if (!string.IsNullOrWhiteSpace(entry.InstallLocation) && Directory.Exists(entry.InstallLocation))
            return;

        // UninstallString bir executable ise onun bulunduğu klasörü kullan
        if (!string.IsNullOrWhiteSpace(entry.UninstallString))
        {
            var exePath = ExtractExePath(entry.UninstallString);
            // ExtractExePath returns the raw string when no quote or ".exe" is found, so this
            // existence test is what filters out non-file commands.
            // A system tool under the Windows folder (rundll32, msiexec) tells nothing of the
            // install folder.
            var winDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            // The trailing separator keeps the test exact. For example, with winDir "C:\Windows",
            // "C:\Windows\System32\msiexec.exe" is skipped, while "C:\WindowsApps\x.exe" does not
            // match "C:\Windows\". An empty winDir disables the test.
            if (File.Exists(exePath) && (winDir.Length == 0 || !exePath.StartsWith(winDir.TrimEnd('\\') + @"\", StringComparison.OrdinalIgnoreCase)))
            {
                // GetDirectoryName gives null for a drive root, stored as an empty string.
                entry.InstallLocation = Path.GetDirectoryName(exePath) ?? string.Empty;
                entry.UninstallerFullFilename = exePath;
            }
        }
    }

    private static string ExtractExePath(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return string.Empty;
        var token = raw.Trim();
        if (token.StartsWith("\""))
        {
            var endQuote = token.IndexOf('"', 1);
            if (endQuote > 0) return token.Substring(1, endQuote - 1);
        }
        var exeIdx = token.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        return exeIdx > 0 ? token.Substring(0, exeIdx + 4) : token;
    }
}

/// <summary>
/// UninstallerKind alanı UNKNOWN ise uninstall string'i analiz edip doldurur.
/// </summary>
public class UninstallerTypeRecognizer : IMissingInfoAdder
{
    /// <summary>
    /// Runs only while the kind is Unknown, and the first matching test wins. A string naming both
    /// msiexec and nsis becomes Msiexec. The string is lowercased, so every test is
    /// case-insensitive. A null uninstall string leaves only the orphaned branch. With no match and
    /// no orphan flag, the kind stays Unknown.
    /// </summary>
    public void AddInfo(ApplicationUninstallerEntry entry)
    {
        if (entry.UninstallerKind != UninstallerType.Unknown)
            return;

        var str = (entry.UninstallString ?? string.Empty).ToLowerInvariant();

        if (str.Contains("msiexec"))
            entry.UninstallerKind = UninstallerType.Msiexec;
        else if (str.Contains("unins000.exe") || str.Contains("inno setup"))
            entry.UninstallerKind = UninstallerType.InnoSetup;
        else if (str.Contains("uninstall.exe") || str.Contains("nsis"))
            entry.UninstallerKind = UninstallerType.Nsis;
        else if (str.Contains("installshield") || str.Contains("_isuninst"))
            entry.UninstallerKind = UninstallerType.InstallShield;
        else if (str.Contains("advanced installer") || str.Contains("ai_"))
            entry.UninstallerKind = UninstallerType.AdvancedInstaller;
        else if (str.Contains("update.exe --uninstall") || str.Contains("squirrel"))
            entry.UninstallerKind = UninstallerType.Squirrel;
        else if (str.Contains("dfshim.dll") || str.Contains("rundll32 dfshim"))
            entry.UninstallerKind = UninstallerType.ClickOnce;
        else if (str.StartsWith("steam://"))
            entry.UninstallerKind = UninstallerType.Steam;
        else if (str.Contains("remove-appxpackage"))
            entry.UninstallerKind = UninstallerType.StoreApp;
        else if (str.Contains("choco uninstall"))
            entry.UninstallerKind = UninstallerType.Chocolatey;
        else if (entry.IsOrphaned)
            entry.UninstallerKind = UninstallerType.SimpleDelete;
    }
}

/// <summary>
/// Otomatik sessiz kaldırma komutu (Quiet) üretmek için kullanılır.
/// </summary>
public class QuietUninstallStringGenerator : IMissingInfoAdder
{
    /// <summary>
    /// Never overwrites an existing quiet string and needs a non-blank UninstallString. Kinds
    /// without a case, such as Unknown, Squirrel, ClickOnce and SimpleDelete, get no quiet string.
    /// </summary>
    public void AddInfo(ApplicationUninstallerEntry entry)
    {
        if (!string.IsNullOrWhiteSpace(entry.QuietUninstallString))
            return;

        if (string.IsNullOrWhiteSpace(entry.UninstallString))
            return;

        var u = entry.UninstallString.Trim();

        switch (entry.UninstallerKind)
        {
            case UninstallerType.InnoSetup:
                entry.QuietUninstallString = $"{u} /VERYSILENT /SUPPRESSMSGBOXES /NORESTART";
                break;
            case UninstallerType.Nsis:
                entry.QuietUninstallString = $"{u} /S";
                break;
            case UninstallerType.Msiexec:
                // Each "/i" in any case becomes "/X", then quiet switches are added. For example,
                // "MsiExec.exe /I{id}" gives "MsiExec.exe /X{id} /qn /norestart". A string with no
                // "/I" that already has "/qn" is kept as is.
                if (u.Contains("/I", StringComparison.OrdinalIgnoreCase))
                    entry.QuietUninstallString = System.Text.RegularExpressions.Regex.Replace(u, "(?i)/i", "/X") + " /qn /norestart";
                else if (!u.Contains("/qn", StringComparison.OrdinalIgnoreCase))
                    entry.QuietUninstallString = u + " /qn /norestart";
                else
                    entry.QuietUninstallString = u;
                break;
            case UninstallerType.InstallShield:
                entry.QuietUninstallString = $"{u} /s /v\"/qn /norestart\"";
                break;
            case UninstallerType.AdvancedInstaller:
                entry.QuietUninstallString = $"{u} /quiet /norestart";
                break;
            // These commands are copied unchanged, with no switches added.
            case UninstallerType.Steam:
            case UninstallerType.StoreApp:
            case UninstallerType.Chocolatey:
                entry.QuietUninstallString = u;
                break;
        }
    }
}

/// <summary>
/// Yüklü uygulamanın çalıştırılabilir ikilisinin dijital imzasını çıkartır.
/// </summary>
public class CertificateGetter : IMissingInfoAdder
{
    /// <summary>
    /// Picks UninstallerFullFilename, or else whichever top-level *.exe in InstallLocation GetFiles
    /// lists first. A cached verdict is reused only when its stored ticks equal the file's current
    /// last-write ticks.
    /// </summary>
    public void AddInfo(ApplicationUninstallerEntry entry)
    {
        var exePath = entry.UninstallerFullFilename;
        if (string.IsNullOrWhiteSpace(exePath) || !File.Exists(exePath))
        {
            if (!string.IsNullOrWhiteSpace(entry.InstallLocation) && Directory.Exists(entry.InstallLocation))
            {
                try
                {
                    var exeFiles = Directory.GetFiles(entry.InstallLocation, "*.exe", SearchOption.TopDirectoryOnly);
                    if (exeFiles.Length > 0)
                        exePath = exeFiles[0];
                }
                catch { }
            }
        }

        if (string.IsNullOrWhiteSpace(exePath) || !File.Exists(exePath))
            return;

        try
        {
            var fi = new FileInfo(exePath);
            var ticks = fi.LastWriteTimeUtc.Ticks;

            // Cache check
            if (InfoCache.TryGet(exePath, out var cached) && cached!.LastModifiedUtcTicks == ticks)
            {
                // A matching entry with no certificate value falls through to a fresh check.
                if (cached.IsCertValid.HasValue)
                {
                    entry.IsCertificateValid = cached.IsCertValid.Value;
                    return;
                }
            }

            var isValid = Win32.VerifyEmbeddedSignature(exePath);
            entry.IsCertificateValid = isValid;
            
            InfoCache.Set(exePath, new InfoCacheEntry
            {
                LastModifiedUtcTicks = ticks,
                IsCertValid = isValid
            });
        }
        catch
        {
            // Any failure while reading the file or verifying it counts as an invalid signature.
            entry.IsCertificateValid = false;
        }
    }
}

/// <summary>
/// Klasör boyutu hesaplar. Sonucu cache'e yazar.
/// </summary>
public class FastSizeGenerator : IMissingInfoAdder
{
    // Maksimum tarama derinliği (sonsuz derinliğe düşmeyi engeller)
    private const int MaxDepth = 3;

    /// <summary>
    /// Skips entries that already have a size, have a missing folder, or whose folder
    /// SafetyBlacklist rejects. A cache hit needs matching ticks and a positive size.
    /// </summary>
    public void AddInfo(ApplicationUninstallerEntry entry)
    {
        if (entry.EstimatedSize.Bytes > 0) return;

        if (string.IsNullOrWhiteSpace(entry.InstallLocation) || !Directory.Exists(entry.InstallLocation))
            return;

        if (SafetyBlacklist.IsDangerousDirectory(entry.InstallLocation))
            return;

        try
        {
            var dir = new DirectoryInfo(entry.InstallLocation);
            var ticks = dir.LastWriteTimeUtc.Ticks;

            if (InfoCache.TryGet(entry.InstallLocation, out var cached) && cached!.LastModifiedUtcTicks == ticks && cached.SizeBytes > 0)
            {
                entry.EstimatedSize = FileSize.FromBytes(cached.SizeBytes);
                return;
            }

            // Depth 0 is the install folder itself. Files are counted down to depth 3, and folders
            // at depth 3 are not entered, so deeper content is left out of the total.
            long size = CalculateDirSize(dir, 0, MaxDepth);
            
            // A zero total is neither stored nor cached, so an empty or unreadable folder is
            // scanned again on every run.
            if (size > 0)
            {
                entry.EstimatedSize = FileSize.FromBytes(size);
                InfoCache.Set(entry.InstallLocation, new InfoCacheEntry
                {
                    LastModifiedUtcTicks = ticks,
                    SizeBytes = size
                });
            }
        }
        catch { }
    }

    /// <summary>
    /// Reparse points such as junctions and symbolic links add 0, which keeps the walk from looping
    /// or counting another tree. An exception inside a folder keeps whatever was summed before it.
    /// </summary>
    private static long CalculateDirSize(DirectoryInfo dir, int currentDepth, int maxDepth)
    {
        if (currentDepth > maxDepth) return 0;
        if ((dir.Attributes & FileAttributes.ReparsePoint) != 0) return 0;

        long size = 0;
        try
        {
            // Klasördeki dosyaları hızlıca tara
            foreach (var f in dir.EnumerateFiles())
                size += f.Length;

            if (currentDepth < maxDepth)
            {
                foreach (var d in dir.EnumerateDirectories())
                    size += CalculateDirSize(d, currentDepth + 1, maxDepth);
            }
        }
        catch { }
        return size;
    }
}

/// <summary>
/// PE header inceleyerek 64 bit olup olmadığını belirler.
/// </summary>
public class Is64BitGetter : IMissingInfoAdder
{
    /// <summary>
    /// Runs only while the architecture is Unknown and uses the same executable choice as
    /// CertificateGetter. The result is not cached.
    /// </summary>
    public void AddInfo(ApplicationUninstallerEntry entry)
    {
        if (entry.Is64Bit != MachineType.Unknown) return;

        var exePath = entry.UninstallerFullFilename;
        if (string.IsNullOrWhiteSpace(exePath) || !File.Exists(exePath))
        {
            if (!string.IsNullOrWhiteSpace(entry.InstallLocation) && Directory.Exists(entry.InstallLocation))
            {
                try
                {
                    var exeFiles = Directory.GetFiles(entry.InstallLocation, "*.exe");
                    if (exeFiles.Length > 0)
                        exePath = exeFiles[0];
                }
                catch { }
            }
        }

        if (string.IsNullOrWhiteSpace(exePath) || !File.Exists(exePath))
            return;

        // The values are the PE header machine codes for x86, x64 and ARM64. Any other value
        // leaves the entry Unknown, so it is tried again next time.
        var arch = Win32.GetPeArchitecture(exePath);
        entry.Is64Bit = arch switch
        {
            0x014c => MachineType.X86,
            0x8664 => MachineType.X64,
            0xaa64 => MachineType.Arm64,
            _ => MachineType.Unknown
        };
    }
}

/// <summary>
/// Yukarıdaki tüm tespitçileri sırayla çalıştıran koordinatördür.
/// </summary>
public class InfoAdderManager
{
    // Hangi sırayla çalıştırılacaklarını belirler
    private readonly IMissingInfoAdder[] _adders = new IMissingInfoAdder[]
    {
        new InstallLocationGenerator(),
        new UninstallerTypeRecognizer(),
        new QuietUninstallStringGenerator(),
        new CertificateGetter(),
        new FastSizeGenerator(),
        new Is64BitGetter()
    };

    /// <summary>
    /// Each adder's exceptions are swallowed one by one. A failing adder only loses its own field,
    /// and the later adders still run on what is there.
    /// </summary>
    public void Process(ApplicationUninstallerEntry entry)
    {
        foreach (var adder in _adders)
        {
            try { adder.AddInfo(entry); }
            catch { }
        }
    }

    /// <summary>
    /// Each entry is handled by one worker, and the workers share only InfoCache. Parallel.ForEach
    /// returns after every entry is done, so Save sees all results.
    /// </summary>
    public void ProcessAll(IEnumerable<ApplicationUninstallerEntry> entries)
    {
        Parallel.ForEach(entries, new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount }, entry =>
        {
            Process(entry);
        });
        InfoCache.Save();
    }
}
