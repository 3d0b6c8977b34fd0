/*
 * Finds application folders on disk that no known install location covers and turns each one into
 * an orphaned uninstaller entry. The constructor normalizes the known locations once.
 * GetUninstallerEntries then collects scan roots from the special program folders and from
 * fixed-name folders on each ready drive. It checks every first-level subfolder against the skip
 * lists, SafetyBlacklist and IsAlreadyRegistered before AnalyzeFolder inspects it, and a folder
 * that yields no entry has its own subfolders checked the same way one level deeper. File-system
 * errors are swallowed, so a failure drops only the folder or root that caused it.
 */
using AlvaRel.Core.Junk;
using AlvaRel.Core.Models;

namespace AlvaRel.Core.Discovery;

/// <summary>
/// Tarama gerçekleştiren Directory Orphan Scanner fabrika sınıfı.
/// </summary>
public class DirectoryFactory : IUninstallerFactory
{
    /// <summary>
    /// Holds full paths with no trailing backslash, compared ignoring case, so C:\Apps\Foo\ and
    /// c:\apps\foo are the same key; IsAlreadyRegistered depends on this form.
    /// </summary>
    private readonly HashSet<string> _knownInstallLocations;

    public string SourceName => "Directory Orphan Scanner";

    public DirectoryFactory(IEnumerable<string> knownInstallLocations)
    {
        _knownInstallLocations = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var path in knownInstallLocations)
        {
            if (!string.IsNullOrWhiteSpace(path))
            {
                try
                {
                    // Blank entries are skipped, and a path that GetFullPath rejects is dropped
                    // silently, so that path can never mark a folder as registered.
                    _knownInstallLocations.Add(Path.GetFullPath(path).TrimEnd('\\'));
                }
                catch
                {
                    // Ignore invalid paths
                }
            }
        }
    }

    public IEnumerable<ApplicationUninstallerEntry> GetUninstallerEntries()
    {
        var results = new List<ApplicationUninstallerEntry>();

        var scanPaths = new List<string>();

        // 1. Standart Programlar dizinleri
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        if (!string.IsNullOrEmpty(programFiles) && Directory.Exists(programFiles))
            scanPaths.Add(programFiles);

        var programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        // Skipped when it is the same path as ProgramFiles, so that root is not scanned twice.
        if (!string.IsNullOrEmpty(programFilesX86) && Directory.Exists(programFilesX86) && !programFilesX86.Equals(programFiles, StringComparison.OrdinalIgnoreCase))
            scanPaths.Add(programFilesX86);

        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        if (!string.IsNullOrEmpty(localAppData))
        {
            var localPrograms = Path.Combine(localAppData, "Programs");
            if (Directory.Exists(localPrograms))
                scanPaths.Add(localPrograms);
        }

        // 2. Sürücülerin köküne göz atalım (Oyunlar, Games klasörleri)
        try
        {
            // If GetDrives or a drive access throws, the rest of the drive-root probing stops, but
            // the roots already collected are still scanned.
            var drives = DriveInfo.GetDrives();
            var commonGamesFolders = new[] { "Games", "Oyunlar", "Program Files", "Program Files (x86)", "Programs", "Programlar", "Apps", "Yazılımlar", "Epic Games", "Riot Games", "GOG Games", "Ubisoft Games" };
            foreach (var drive in drives)
            {
                if (drive.IsReady)
                {
                    var rootDir = drive.RootDirectory.FullName;
                    foreach (var folderName in commonGamesFolders)
                    {
                        var fullPath = Path.Combine(rootDir, folderName);
                        // The Contains check keeps out a root folder such as C:\Program Files when
                        // an earlier step already added the same string, ignoring case.
                        if (Directory.Exists(fullPath) && !scanPaths.Contains(fullPath, StringComparer.OrdinalIgnoreCase))
                            scanPaths.Add(fullPath);
                    }
                }
            }
        }
        catch
        {
            // Ignored
        }

        // Compared only against the last path segment, at both scan levels.
        var skipFolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Common Files",
            "Windows Defender",
            "Windows Defender Advanced Threat Protection",
            "Windows Mail",
            "Windows Media Player",
            "Windows NT",
            "Windows Photo Viewer",
            "Windows Portable Devices",
            "WindowsPowerShell",
            "Microsoft",
            "PackageManagement",
            "Temp",
            "Packages",
            "Microsoft Help",
            "WindowsApps"
        };

        foreach (var path in scanPaths)
        {
            try
            {
                // If listing a scan root throws, that whole root is skipped and the remaining
                // roots still run.
                var subDirs = Directory.GetDirectories(path);
                foreach (var dir in subDirs)
                {
                    var folderName = Path.GetFileName(dir);
                    if (skipFolders.Contains(folderName)) continue;
                    if (SafetyBlacklist.IsDangerousDirectory(dir)) continue;

                    // Zaten kayıt defterinde kayıtlı mı?
                    if (IsAlreadyRegistered(dir)) continue;

                    // A null result, whether from no top-level .exe or from an error inside
                    // AnalyzeFolder, sends this folder into the level-2 pass. Folders skipped
                    // above never reach it.
                    var entry = AnalyzeFolder(dir, folderName);
                    if (entry != null)
                    {
                        results.Add(entry);
                    }
                    else
                    {
                        // Level 2: Eğer üst dizinde exe yoksa, kendi içindeki alt dizinlere in
                        var skipSubFolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                        {
                            "vc", "redist", "_redist", "support", "directx", "installer", "prerequisites", "engine", "crashreports", "docs", "logs"
                        };
                        try
                        {
                            // A failure while listing here drops only this folder's children.
                            var innerDirs = Directory.GetDirectories(dir);
                            foreach (var innerDir in innerDirs)
                            {
                                var innerFolderName = Path.GetFileName(innerDir);
                                if (skipSubFolders.Contains(innerFolderName)) continue;
                                if (skipFolders.Contains(innerFolderName)) continue;
                                if (SafetyBlacklist.IsDangerousDirectory(innerDir)) continue;

                                // Zaten alt dizin kayıtlı mı?
                                if (IsAlreadyRegistered(innerDir)) continue;

                                // Level-2 entries are named parent - child, so Games\Foo gives
                                // Games - Foo. Found entries are not searched any deeper.
                                var innerEntry = AnalyzeFolder(innerDir, folderName + " - " + innerFolderName);
                                if (innerEntry != null)
                                {
                                    results.Add(innerEntry);
                                }
                            }
                        }
                        catch
                        {
                            // Ignore inner scan errors
                        }
                    }
                }
            }
            catch
            {
                // Ignore directory access issues
            }
        }

        return results;
    }

    /// <summary>
    /// Returns true when the path equals a known location, lies under one, or contains one. The
    /// appended backslash stops false prefix matches: C:\Program Files\Dock does not count as part
    /// of C:\Program Files\Docker. Because the containing case also returns true, a folder that
    /// holds any registered location is skipped, together with all its other subfolders. Each call
    /// walks the whole set, and a path that GetFullPath rejects returns false.
    /// </summary>
    private bool IsAlreadyRegistered(string path)
    {
        try
        {
            var normalizedPath = Path.GetFullPath(path).TrimEnd('\\');
            
            // 1. Direct match
            if (_knownInstallLocations.Contains(normalizedPath)) return true;

            // 2. Taranan klasör, kayıtlı install_location'ın alt dizini mi? (örn: orphaned dir scanning: C:\Program Files\Docker\Docker -> registered: C:\Program Files\Docker)
            foreach (var known in _knownInstallLocations)
            {
                if (normalizedPath.StartsWith(known + "\\", StringComparison.OrdinalIgnoreCase)) return true;
                // 3. Taranan klasör, kayıtlı konumun üst dizini mi? (örn: orphaned: C:\Program Files\Docker -> registered: C:\Program Files\Docker\Docker)
                if (known.StartsWith(normalizedPath + "\\", StringComparison.OrdinalIgnoreCase)) return true;
            }
        }
        catch
        {
            // Ignore invalid paths
        }
        return false;
    }

    private static ApplicationUninstallerEntry? AnalyzeFolder(string dir, string defaultName)
    {
        try
        {
            // Only .exe files directly inside dir are considered; with none, the result is null.
            var exeFiles = Directory.GetFiles(dir, "*.exe", SearchOption.TopDirectoryOnly);
            if (exeFiles.Length == 0) return null;

            var uninstaller = exeFiles.FirstOrDefault(f =>
            {
                var fileName = Path.GetFileName(f).ToLowerInvariant();
                return fileName.StartsWith("unins") || fileName.StartsWith("uninstall") || fileName.Equals("uninstaller.exe");
            });

            // A file whose lowercase name starts with unins or uninstall is preferred. Otherwise
            // the first file returned supplies the icon, location and date.
            var exe = uninstaller ?? exeFiles[0];
            var info = new FileInfo(exe);

            var type = UninstallerType.SimpleDelete;
            if (uninstaller != null)
            {
                var uName = Path.GetFileName(uninstaller).ToLowerInvariant();
                // Traced: unins000.exe gives InnoSetup, uninstall.exe or uninstaller.exe gives
                // Nsis, another unins name such as unins001.exe gives Unknown, and no uninstaller
                // keeps SimpleDelete.
                if (uName.StartsWith("unins000")) type = UninstallerType.InnoSetup;
                else if (uName.StartsWith("uninstall")) type = UninstallerType.Nsis;
                else type = UninstallerType.Unknown;
            }

            // The quotes keep a path with spaces intact. UninstallString stays empty when only a
            // plain .exe was found, and InstallDate is the creation time of the chosen exe, not of
            // the folder.
            return new ApplicationUninstallerEntry
            {
                DisplayName = defaultName + " [Yetim/Orphaned]",
                RawDisplayName = defaultName,
                InstallLocation = dir,
                UninstallerLocation = Path.GetDirectoryName(exe) ?? dir,
                UninstallerFullFilename = exe,
                UninstallString = uninstaller != null ? $"\"{uninstaller}\"" : string.Empty,
                DisplayIcon = exe,
                IsOrphaned = true,
                IsRegistered = false,
                UninstallerKind = type,
                InstallDate = info.CreationTime
            };
        }
        catch
        {
            return null;
        }
    }
}
