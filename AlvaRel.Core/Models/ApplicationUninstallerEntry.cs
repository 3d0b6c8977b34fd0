namespace AlvaRel.Core.Models;

/// <summary>
/// One installed (or orphaned) application as found by a discovery source and filled in by the
/// info adders. Strings default to empty, never null, so callers can compare them directly.
/// </summary>
public class ApplicationUninstallerEntry
{
    public string DisplayName { get; set; } = string.Empty;
    public string RawDisplayName { get; set; } = string.Empty;
    public string DisplayVersion { get; set; } = string.Empty;
    public string Publisher { get; set; } = string.Empty;
    public string InstallLocation { get; set; } = string.Empty;
    public string UninstallerLocation { get; set; } = string.Empty;
    public string UninstallerFullFilename { get; set; } = string.Empty;
    public string UninstallString { get; set; } = string.Empty;
    public string QuietUninstallString { get; set; } = string.Empty;
    public string ModifyPath { get; set; } = string.Empty;
    public string DisplayIcon { get; set; } = string.Empty;
    public string AboutUrl { get; set; } = string.Empty;
    public string RegistryKeyName { get; set; } = string.Empty;
    /// <summary>
    /// Full key path such as HKLM\SOFTWARE\...\Uninstall\X; empty for entries with no key.
    /// </summary>
    public string RegistryPath { get; set; } = string.Empty;
    public Guid BundleProviderKey { get; set; } = Guid.Empty;
    public FileSize EstimatedSize { get; set; }
    /// <summary>
    /// DateTime.MinValue means the install date is unknown.
    /// </summary>
    public DateTime InstallDate { get; set; } = DateTime.MinValue;
    public MachineType Is64Bit { get; set; } = MachineType.Unknown;
    public bool SystemComponent { get; set; }
    public bool IsUpdate { get; set; }
    public bool IsRegistered { get; set; }
    public bool IsOrphaned { get; set; }
    public UninstallerType UninstallerKind { get; set; } = UninstallerType.Unknown;
    public bool IsCertificateValid { get; set; }
    /// <summary>
    /// Check-box state of the list row.
    /// </summary>
    public bool IsSelected { get; set; }

    /// <summary>
    /// Install date as yyyy-MM-dd, or an empty string while the date is unknown.
    /// </summary>
    public string InstallDateDisplay => InstallDate == DateTime.MinValue ? string.Empty : InstallDate.ToString("yyyy-MM-dd");
}
