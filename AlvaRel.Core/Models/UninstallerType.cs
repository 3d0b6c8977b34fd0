namespace AlvaRel.Core.Models;

/// <summary>
/// Identifies the installer technology behind a registered uninstall entry.
/// </summary>
public enum UninstallerType
{
    /// <summary>
    /// Unknown is the zero value, so an entry whose installer was not identified stays Unknown.
    /// </summary>
    Unknown,
    Msiexec,
    InnoSetup,
    Steam,
    Nsis,
    InstallShield,
    /// <summary>Microsoft Compatibility Administrator (sdbinst.exe).</summary>
    SdbInst,
    /// <summary>Windows optional-feature removal.</summary>
    WindowsFeature,
    /// <summary>
    /// Members carry implicit numeric values, so inserting one shifts every later value and breaks
    /// any stored numbers.
    /// </summary>
    WindowsUpdate,
    /// <summary>Microsoft Store / MSIX packaged app.</summary>
    StoreApp,
    /// <summary>Raw file/dir to delete.</summary>
    SimpleDelete,
    Chocolatey,
    /// <summary>Meta Horizon / Oculus PC app.</summary>
    Oculus,
    /// <summary>UninstallString is a PowerShell script / .ps1 file.</summary>
    PowerShell,
    AdvancedInstaller,
    Wise,
    /// <summary>Squirrel.Windows.</summary>
    Squirrel,
    /// <summary>ClickOnce (.appref-ms) applications.</summary>
    ClickOnce,
    /// <summary>Scoop package manager.</summary>
    Scoop,
}
