using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using AlvaRel.Core.Models;

namespace AlvaRel.Core.Discovery;

/// <summary>
/// Scans Steam libraries to enumerate installed Steam games.
/// Parses libraryfolders.vdf and all appmanifest_*.acf descriptors.
/// </summary>
public class SteamFactory : IUninstallerFactory
{
    /// <inheritdoc />
    public string SourceName => "Steam Games";

    /// <inheritdoc />
    public IEnumerable<ApplicationUninstallerEntry> GetUninstallerEntries()
    {
        var results = new List<ApplicationUninstallerEntry>();

        try
        {
            // 1. Try to read Steam installation path from Registry
            var steamPath = Registry.GetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamPath", null) as string;
            // HKCU SteamPath is preferred; the HKLM InstallPath is used only when the user value
            // is missing or points at a missing directory.
            if (string.IsNullOrWhiteSpace(steamPath) || !Directory.Exists(steamPath))
            {
                steamPath = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Valve\Steam", "InstallPath", null) as string;
            }

            if (string.IsNullOrWhiteSpace(steamPath) || !Directory.Exists(steamPath))
            {
                return results;
            }

            var libraryFolders = new List<string> { steamPath };

            // 2. Parse libraryfolders.vdf to find additional Steam library disks
            var vdfPath = Path.Combine(steamPath, "steamapps", "libraryfolders.vdf");
            if (File.Exists(vdfPath))
            {
                var content = File.ReadAllText(vdfPath);
                // Regex match standard Steam library path nodes: "path" "D:\\SteamLibrary"
                var pathRegex = new Regex(@"""path""\s+""([^""]+)""");
                var matches = pathRegex.Matches(content);
                foreach (Match match in matches)
                {
                    var extraPath = match.Groups[1].Value.Replace("\\\\", "\\");
                    // The registry may write the main folder with other slashes or case than the
                    // file, so here and in the drive scan below full paths are compared ignoring case.
                    if (Directory.Exists(extraPath) && !libraryFolders.Any(f => SameFolder(f, extraPath)))
                    {
                        libraryFolders.Add(extraPath);
                    }
                }
            }

            // 3. Auto-detect all ready drives for standard SteamLibrary folders
            try
            {
                // DriveInfo.GetDrives or a drive query can throw; the empty catch keeps the
                // libraries found so far.
                foreach (var drive in DriveInfo.GetDrives())
                {
                    if (drive.IsReady)
                    {
                        var autoLib = Path.Combine(drive.RootDirectory.FullName, "SteamLibrary");
                        if (Directory.Exists(autoLib) && !libraryFolders.Any(f => SameFolder(f, autoLib)))
                        {
                            libraryFolders.Add(autoLib);
                        }
                    }
                }
            }
            catch { }

            // 4. Scan each library folder for appmanifest_*.acf files
            foreach (var rawLibPath in libraryFolders)
            {
                var steamApps = Path.Combine(rawLibPath, "steamapps");
                if (!Directory.Exists(steamApps))
                {
                    continue;
                }

                var acfFiles = Directory.GetFiles(steamApps, "appmanifest_*.acf");
                foreach (var acf in acfFiles)
                {
                    try
                    {
                        var text = File.ReadAllText(acf);
                        var appId = Regex.Match(text, @"""appid""\s+""(\d+)""").Groups[1].Value;
                        var appName = Regex.Match(text, @"""name""\s+""([^""]+)""").Groups[1].Value;
                        var installDir = Regex.Match(text, @"""installdir""\s+""([^""]+)""").Groups[1].Value;
                        // A pattern that does not match yields an empty string, not null, so these
                        // need no null checks.
                        var sizeStr = Regex.Match(text, @"""SizeOnDisk""\s+""(\d+)""").Groups[1].Value;

                        if (string.IsNullOrWhiteSpace(appId) || string.IsNullOrWhiteSpace(appName))
                        {
                            continue;
                        }

                        // Skip Steamworks Shared Redistributable
                        if (appId == "228980" || appName.Contains("Steamworks Shared"))
                        {
                            continue;
                        }

                        long estimatedBytes = 0;
                        if (long.TryParse(sizeStr, out var size))
                        {
                            estimatedBytes = size;
                        }

                        // An empty installDir falls back to the app name, so the common folder itself
                        // is never taken as the game's location.
                        var installLocation = Path.Combine(steamApps, "common", string.IsNullOrEmpty(installDir) ? appName : installDir);
                        var entry = new ApplicationUninstallerEntry
                        {
                            DisplayName = appName,
                            RawDisplayName = appName,
                            Publisher = "Steam",
                            RegistryKeyName = $"Steam App {appId}",
                            InstallLocation = Directory.Exists(installLocation) ? installLocation : string.Empty,
                            UninstallString = $"steam://uninstall/{appId}",
                            QuietUninstallString = $"steam://uninstall/{appId}",
                            UninstallerKind = UninstallerType.Steam,
                            EstimatedSize = FileSize.FromBytes(estimatedBytes),
                            IsRegistered = true,
                        };

                        results.Add(entry);
                    }
                    catch { }
                }
            }
        }
        catch { }

        return results;
    }

    private static bool SameFolder(string a, string b) =>
        string.Equals(Path.GetFullPath(a).TrimEnd('\\', '/'), Path.GetFullPath(b).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
}
