/*
 * Builds one summary per ready drive with its size, free space and label, and counts the
 * applications installed on it along with their estimated sizes.
 */
using AlvaRel.Core.Models;

namespace AlvaRel.Core.Discovery;

public static class DriveAnalyzer
{
    /// <summary>
    /// A null apps argument gives every drive zero counts. If GetDrives itself throws, the result
    /// is an empty list.
    /// </summary>
    public static List<DrivePartitionInfo> AnalyzeDrives(IEnumerable<ApplicationUninstallerEntry>? apps)
    {
        var result = new List<DrivePartitionInfo>();
        var appList = apps?.ToList() ?? new List<ApplicationUninstallerEntry>();

        try
        {
            var drives = DriveInfo.GetDrives();
            foreach (var d in drives)
            {
                if (!d.IsReady) continue;
                long totalBytes, freeBytes;
                // A drive removed mid-scan throws here; only that drive is left out.
                try { totalBytes = d.TotalSize; freeBytes = d.AvailableFreeSpace; } catch { continue; }

                var driveName = d.Name;
                var driveLetter = driveName.TrimEnd('\\');
                var label = string.Empty;
                try
                {
                    label = d.VolumeLabel;
                }
                catch { }
                // A blank or unreadable label falls back to Yerel Sürücü for fixed drives and to
                // the DriveType name, such as Removable, for the others.
                if (string.IsNullOrWhiteSpace(label))
                {
                    label = d.DriveType == DriveType.Fixed ? "Yerel Sürücü" : d.DriveType.ToString();
                }

                // Every type other than Fixed, including network and optical drives, is shown as
                // Çıkarılabilir.
                var info = new DrivePartitionInfo
                {
                    Name = driveName,
                    DriveLetter = driveLetter,
                    VolumeLabel = label,
                    TotalBytes = totalBytes,
                    FreeBytes = freeBytes,
                    DriveType = d.DriveType == DriveType.Fixed ? "Sabit Disk" : "Çıkarılabilir"
                };

                foreach (var app in appList)
                {
                    if (string.IsNullOrWhiteSpace(app.InstallLocation)) continue;
                    try
                    {
                        // Matching is by path root: C:\Games\Foo has root C:\, which equals the
                        // drive name. A relative location has an empty root and is counted on no
                        // drive.
                        var appRoot = Path.GetPathRoot(app.InstallLocation);
                        if (!string.IsNullOrEmpty(appRoot) && appRoot.Equals(driveName, StringComparison.OrdinalIgnoreCase))
                        {
                            info.AppCount++;
                            info.AppsTotalBytes += app.EstimatedSize.Bytes;
                        }
                    }
                    catch { }
                }

                result.Add(info);
            }
        }
        catch { }

        return result;
    }
}
