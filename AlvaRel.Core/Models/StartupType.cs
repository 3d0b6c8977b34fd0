namespace AlvaRel.Core.Models;

/// <summary>
/// Location an auto-start entry was found in.
/// </summary>
public enum StartupType
{
    /// <summary>Registry Run key.</summary>
    RegistryRun,
    /// <summary>Registry RunOnce key.</summary>
    RegistryRunOnce,
    /// <summary>Start Menu startup folder.</summary>
    StartupFolder,
    /// <summary>Scheduled task.</summary>
    TaskScheduler,
    /// <summary>Windows service.</summary>
    Service,
}
