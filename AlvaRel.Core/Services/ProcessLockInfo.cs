namespace AlvaRel.Core.Services;

/// <summary>
/// A process or service that holds a target folder or file open.
/// </summary>
public class ProcessLockInfo
{
    /// <summary>
    /// Zero for a stopped service, which has no process.
    /// </summary>
    public int ProcessId { get; set; }
    public string ProcessName { get; set; } = string.Empty;
    public string ExecutablePath { get; set; } = string.Empty;
    public string ServiceName { get; set; } = string.Empty;
    public bool IsService { get; set; }
    public string Description { get; set; } = string.Empty;
}

/// <summary>
/// Outcome of FileUnlockerService.UnlockAndDestroy.
/// </summary>
public class UnlockAndDestroyResult
{
    public string TargetPath { get; set; } = string.Empty;
    public bool Success { get; set; }
    public List<string> ErrorMessages { get; set; } = new();
    public int KilledProcessesCount { get; set; }
    public int StoppedServicesCount { get; set; }
    /// <summary>
    /// True when what could not be deleted was left to MoveFileEx at the next restart.
    /// </summary>
    public bool ScheduledForReboot { get; set; }
}
