namespace AlvaRel.Core.Models;

/// <summary>
/// One ready drive with the number and total size of the applications installed on it.
/// </summary>
public class DrivePartitionInfo
{
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// The drive root without its trailing backslash, e.g. "C:".
    /// </summary>
    public string DriveLetter { get; set; } = string.Empty;
    public string VolumeLabel { get; set; } = string.Empty;
    public long TotalBytes { get; set; }
    public long FreeBytes { get; set; }
    public string DriveType { get; set; } = string.Empty;
    public int AppCount { get; set; }
    public long AppsTotalBytes { get; set; }

    public string DisplayTitle => $"💽 {DriveLetter} ({VolumeLabel})";

    public string DisplayStats => $"{AppCount} Uygulama ({FileSize.FromBytes(AppsTotalBytes)}) • {FileSize.FromBytes(FreeBytes)} Boş";
}
