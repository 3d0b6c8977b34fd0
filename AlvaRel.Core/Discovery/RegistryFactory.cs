/*
 * Reads installed programs from the Windows Uninstall registry key and turns each usable subkey
 * into an ApplicationUninstallerEntry. GetUninstallerEntries calls ScanHive up to three times,
 * always in the same order, and all calls add to one shared list. The order is machine-wide native
 * view, then the machine-wide 32-bit view on a 64-bit OS, then the current user. ScanHive catches
 * errors for each hive and for each subkey, so an unreadable key drops only that entry or that
 * hive. No step removes duplicates, so an app registered in several places appears once for each
 * place.
 */
using System.Globalization;
using Microsoft.Win32;
using AlvaRel.Core.Models;

namespace AlvaRel.Core.Discovery;

/// <summary>
/// Scans the Windows Registry Uninstall path to enumerate installed applications.
/// Covers 64-bit native (x64), 32-bit on 64-bit (WOW6432Node), and current user installs.
/// </summary>
public class RegistryFactory : IUninstallerFactory
{
    /// <summary>
    /// This relative path is opened under every hive and view. With the 32-bit view, Windows
    /// redirects it to the WOW6432Node branch.
    /// </summary>
    private const string UninstallPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

    /// <inheritdoc />
    public string SourceName => "Windows Registry";

    /// <inheritdoc />
    public IEnumerable<ApplicationUninstallerEntry> GetUninstallerEntries()
    {
        // ScanHive adds straight into this one list, so the order of the calls below is the order
        // of the result.
        var results = new List<ApplicationUninstallerEntry>();

        // 1. Native 64-bit native path (HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall)
        ScanHive(RegistryHive.LocalMachine, RegistryView.Registry64, UninstallPath, results, MachineType.X64);

        // 2. Native path on 64-bit OS (WOW6432Node) - typically x86 applications on x64 OS
        if (Environment.Is64BitOperatingSystem)
        {
            // Only a 64-bit OS has a separate 32-bit view, so this scan is skipped elsewhere.
            // Entries found here are tagged X86.
            ScanHive(RegistryHive.LocalMachine, RegistryView.Registry32, UninstallPath, results, MachineType.X86);
        }

        // 3. Current User specific registry installations
        ScanHive(RegistryHive.CurrentUser, RegistryView.Default, UninstallPath, results, MachineType.Unknown);

        // Entries are only grouped by source in scan order. Nothing is sorted.
        return results;
    }

    /// <summary>
    /// The hive and view choose which registry tree is read and also which path text is stored in
    /// each entry. The machineType value is copied into every entry unchanged.
    /// </summary>
    private void ScanHive(RegistryHive hive, RegistryView view, string subKeyPath, List<ApplicationUninstallerEntry> results, MachineType machineType)
    {
        try
        {
            // The base key and the Uninstall key are disposed when this method returns, including
            // on the early return below.
            using var baseKey = RegistryKey.OpenBaseKey(hive, view);
            using var uninstallKey = baseKey.OpenSubKey(subKeyPath);

            // A hive without an Uninstall key adds nothing and is not treated as an error.
            if (uninstallKey == null)
            {
                return;
            }

            foreach (var subKeyName in uninstallKey.GetSubKeyNames())
            {
                // A failure in one subkey is caught here, so the remaining subkeys of the same
                // hive are still read.
                try
                {
                    using var subKey = uninstallKey.OpenSubKey(subKeyName);
                    if (subKey == null)
                    {
                        continue;
                    }

                    var displayName = subKey.GetValue("DisplayName") as string;
                    var uninstallString = subKey.GetValue("UninstallString") as string;
                    var quietString = subKey.GetValue("QuietUninstallString") as string;

                    // An entry is kept if it has either a name or an uninstall command. Only
                    // entries missing both are dropped.
                    if (string.IsNullOrWhiteSpace(displayName) && string.IsNullOrWhiteSpace(uninstallString))
                    {
                        continue; // Ignore entries with no display name and no uninstall string
                    }
                    // A name that is only whitespace becomes null, so the entry falls back to its
                    // key name below.
                    if (string.IsNullOrWhiteSpace(displayName)) displayName = null;

                    // This is true only for an integer value of exactly 1. Any other type, any
                    // other value, or a missing value gives false.
                    var systemComponent = (subKey.GetValue("SystemComponent") is int sc) && sc == 1;
                    // Any non-blank ParentKeyName marks the entry as an update of another entry.
                    var isUpdate = !string.IsNullOrWhiteSpace(subKey.GetValue("ParentKeyName") as string);

                    var publisher = subKey.GetValue("Publisher") as string ?? string.Empty;
                    var displayVersion = subKey.GetValue("DisplayVersion") as string ?? string.Empty;
                    var installLocation = subKey.GetValue("InstallLocation") as string ?? string.Empty;
                    var rawDisplayIcon = subKey.GetValue("DisplayIcon") as string ?? string.Empty;
                    var modifyPath = subKey.GetValue("ModifyPath") as string ?? string.Empty;
                    // URLInfoAbout is used first, then HelpLink, then an empty string.
                    var aboutUrl = subKey.GetValue("URLInfoAbout") as string ?? subKey.GetValue("HelpLink") as string ?? string.Empty;

                    // The size stays 0 when EstimatedSize is missing or is not an integer.
                    long estimatedSizeBytes = 0;
                    if (subKey.GetValue("EstimatedSize") is int es)
                    {
                        // Multiplying by 1024L keeps the arithmetic in long. For example, 2048
                        // becomes 2,097,152 bytes without int overflow.
                        estimatedSizeBytes = es * 1024L; // Registry value is in Kilobytes
                    }
                    else if (subKey.GetValue("EstimatedSize") is long esLong)
                    {
                        estimatedSizeBytes = esLong * 1024L;
                    }

                    // DateTime.MinValue means the date is missing or could not be parsed.
                    var installDate = DateTime.MinValue;
                    var installDateStr = subKey.GetValue("InstallDate") as string;
                    if (!string.IsNullOrWhiteSpace(installDateStr))
                    {
                        // The compact yyyyMMdd form is tried first with the invariant culture.
                        // Only if that fails is a general parse tried, which uses the current
                        // culture.
                        if (DateTime.TryParseExact(installDateStr, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt))
                        {
                            installDate = dt;
                        }
                        else if (DateTime.TryParse(installDateStr, out var dt2))
                        {
                            installDate = dt2;
                        }
                    }

                    // MSI detection accepts either a WindowsInstaller value of 1 or the text
                    // msiexec in either uninstall string, ignoring case. Every other entry is left
                    // as Unknown.
                    var isWindowsInstaller = (subKey.GetValue("WindowsInstaller") is int wi) && wi == 1;
                    var isMsiExec = (uninstallString?.Contains("msiexec", StringComparison.OrdinalIgnoreCase) == true) ||
                                    (quietString?.Contains("msiexec", StringComparison.OrdinalIgnoreCase) == true);

                    var uninstallerKind = (isWindowsInstaller || isMsiExec) ? UninstallerType.Msiexec : UninstallerType.Unknown;

                    Guid bundleProviderKey = Guid.Empty;
                    // When the key name parses as a GUID, that GUID is kept. Otherwise Guid.Empty
                    // is stored.
                    if (Guid.TryParse(subKeyName, out var keyAsGuid))
                    {
                        bundleProviderKey = keyAsGuid;
                    }

                    // Determine actual path format: HKLM64, HKLM32, HKCU
                    var registryPath = string.Empty;
                    // The stored path is rebuilt as text from the hive and view, not read from the
                    // registry key itself.
                    if (hive == RegistryHive.LocalMachine)
                    {
                        registryPath = view == RegistryView.Registry32
                            ? $@"HKLM\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\{subKeyName}"
                            : $@"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{subKeyName}";
                    }
                    else
                    {
                        registryPath = $@"HKCU\Software\Microsoft\Windows\CurrentVersion\Uninstall\{subKeyName}";
                    }

                    // A missing name falls back to the key name. Surrounding double quotes are
                    // trimmed from InstallLocation and DisplayIcon. Every entry is marked
                    // registered and not orphaned.
                    var entry = new ApplicationUninstallerEntry
                    {
                        DisplayName = displayName ?? subKeyName,
                        RawDisplayName = displayName ?? subKeyName,
                        DisplayVersion = displayVersion,
                        Publisher = publisher,
                        InstallLocation = installLocation.Trim('"'),
                        UninstallString = uninstallString ?? string.Empty,
                        QuietUninstallString = quietString ?? string.Empty,
                        ModifyPath = modifyPath,
                        DisplayIcon = rawDisplayIcon.Trim('"'),
                        AboutUrl = aboutUrl,
                        RegistryKeyName = subKeyName,
                        RegistryPath = registryPath,
                        BundleProviderKey = bundleProviderKey,
                        EstimatedSize = FileSize.FromBytes(estimatedSizeBytes),
                        InstallDate = installDate,
                        Is64Bit = machineType,
                        SystemComponent = systemComponent,
                        IsUpdate = isUpdate,
                        IsRegistered = true,
                        IsOrphaned = false,
                        UninstallerKind = uninstallerKind,
                    };

                    results.Add(entry);
                }
                catch
                {
                    // Skip individual entries that fail to parse/access
                }
            }
        }
        catch
        {
            // Skip hives or sub-paths that are inaccessible
        }
    }
}
