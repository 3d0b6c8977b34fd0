/*
 * Lists installed AppX packages by running a PowerShell Get-AppxPackage query. The query leaves
 * out framework and non-removable packages and prints CSV. Each data row is split by SplitCsvLine
 * and becomes an entry whose uninstall commands run Remove-AppxPackage. If output takes longer
 * than 8 seconds, the process tree is killed and an empty list is returned. Any exception ends the
 * scan and returns only the rows already parsed.
 */
using System.Diagnostics;
using System.IO;
using AlvaRel.Core.Models;

namespace AlvaRel.Core.Discovery;

/// <summary>
/// Scans Microsoft Store Universal Windows Platform (UWP/AppX) packages installed on the system.
/// </summary>
public class StoreAppFactory : IUninstallerFactory
{
    /// <inheritdoc />
    public string SourceName => "Windows Store (UWP/AppX)";

    /// <inheritdoc />
    public IEnumerable<ApplicationUninstallerEntry> GetUninstallerEntries()
    {
        // This list is returned as-is on every exit path, including the timeout and exception
        // paths.
        var results = new List<ApplicationUninstallerEntry>();

        try
        {
            // Query non-framework AppX packages via PowerShell with a hard 8-second timeout
            var psInfo = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = "-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command \"Get-AppxPackage | Where-Object { -not $_.IsFramework -and -not $_.NonRemovable } | Select-Object Name, PackageFullName, Publisher, InstallLocation, Version | ConvertTo-Csv -NoTypeInformation\"",
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };

            // If no process could be started, the scan returns an empty list.
            using var process = Process.Start(psInfo);
            if (process == null)
            {
                return results;
            }

            // Read standard output with a timeout to prevent blocking on slow AppX stores
            var readTask = process.StandardOutput.ReadToEndAsync();
            // This waits synchronously on whichever finishes first: the full read of standard
            // output or the 8000 ms delay.
            var completedTask = Task.WhenAny(readTask, Task.Delay(8000)).GetAwaiter().GetResult();

            // When the delay wins, the read is abandoned, so rows already printed are discarded
            // too.
            if (completedTask != readTask)
            {
                // PowerShell query did not finish in time
                try { process.Kill(true); } catch { }
                return results;
            }

            var output = readTask.GetAwaiter().GetResult();
            // All output has been read by now. This waits up to one second for the process to
            // exit, and the result is ignored.
            process.WaitForExit(1000);

            using var reader = new StringReader(output);
            string? line;
            // The first non-blank line is treated as the CSV header and skipped.
            bool firstLine = true;
            while ((line = reader.ReadLine()) != null)
            {
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }

                // Skip CSV Header row
                if (firstLine)
                {
                    firstLine = false;
                    continue;
                }

                // Robust CSV split (in case field values contain commas inside double quotes)
                var columns = SplitCsvLine(line);
                // Rows with fewer than the five selected columns are skipped. Extra columns are
                // ignored.
                if (columns.Count < 5)
                {
                    continue;
                }

                var name = columns[0];
                var packageFullName = columns[1];
                var rawPublisher = columns[2];
                var installLocation = columns[3];
                var version = columns[4];

                if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(packageFullName))
                {
                    continue;
                }

                // Extract clean Publisher name from CN field
                var publisher = rawPublisher;
                if (publisher.StartsWith("CN=", StringComparison.OrdinalIgnoreCase))
                {
                    var commaIdx = publisher.IndexOf(',');
                    // For example, "CN=Foo, O=Bar" has its comma at index 6, so the publisher
                    // becomes "Foo". With no comma, the whole text after CN= is used.
                    if (commaIdx > 3)
                    {
                        publisher = publisher[3..commaIdx];
                    }
                    else
                    {
                        publisher = publisher[3..];
                    }
                }

                // Single quotes are doubled, so the package name stays inside the single-quoted
                // PowerShell literal.
                var quotedPackage = packageFullName.Replace("'", "''");

                var entry = new ApplicationUninstallerEntry
                {
                    DisplayName = name,
                    RawDisplayName = name,
                    DisplayVersion = version,
                    Publisher = publisher,
                    InstallLocation = installLocation,
                    RegistryKeyName = packageFullName,
                    UninstallString = $"powershell.exe -NoProfile -Command \"Remove-AppxPackage -Package '{quotedPackage}'\"",
                    QuietUninstallString = $"powershell.exe -NoProfile -Command \"Remove-AppxPackage -Package '{quotedPackage}'\"",
                    UninstallerKind = UninstallerType.StoreApp,
                    IsRegistered = true,
                    IsOrphaned = false,
                    SystemComponent = false,
                };

                results.Add(entry);
            }
        }
        catch
        {
            // Fail silently on scan error
        }

        return results;
    }

    /// <summary>
    /// Splits one CSV line on commas that are outside double quotes. Surrounding quotes and spaces
    /// are trimmed from each field.
    /// </summary>
    private static List<string> SplitCsvLine(string line)
    {
        var columns = new List<string>();
        var inQuotes = false;
        var sb = new System.Text.StringBuilder();

        for (int i = 0; i < line.Length; i++)
        {
            var c = line[i];
            if (c == '"')
            {
                // Quote characters are never copied into a field. A doubled quote toggles the
                // state twice and disappears, and a quoted "a,b" stays one field.
                inQuotes = !inQuotes;
            }
            else if (c == ',' && !inQuotes)
            {
                columns.Add(sb.ToString().Trim('"', ' '));
                sb.Clear();
            }
            else
            {
                sb.Append(c);
            }
        }
        // The last field is added after the loop, so a line with n splitting commas yields n+1
        // columns, and an empty line yields one empty column.
        columns.Add(sb.ToString().Trim('"', ' '));
        return columns;
    }
}
