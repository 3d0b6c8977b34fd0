using AlvaRel.Core.Models;
using System.Diagnostics;

namespace AlvaRel.Core.Discovery;

public class ChocolateyFactory : IUninstallerFactory
{
    public string SourceName => "Chocolatey";

    public IEnumerable<ApplicationUninstallerEntry> GetUninstallerEntries()
    {
        var results = new List<ApplicationUninstallerEntry>();
        try
        {
            var psi = new ProcessStartInfo("choco.exe", "list -l --limit-output")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            using var proc = Process.Start(psi);
            if (proc == null) return results;

            var outputTask = proc.StandardOutput.ReadToEndAsync();
            // This is a 4-second limit on reading output. On timeout the process tree is killed
            // and an empty list is returned, with no partial results.
            var timedOut = !Task.WhenAny(outputTask, Task.Delay(4000)).GetAwaiter().GetResult().Equals(outputTask);
            if (timedOut)
            {
                try { proc.Kill(entireProcessTree: true); } catch { }
                return results;
            }

            var output = outputTask.GetAwaiter().GetResult();
            // Output has already been fully read, so this short wait only lets the process exit
            // cleanly before it is disposed.
            proc.WaitForExit(1000);

            using var reader = new StringReader(output);
            string? line;
            while ((line = reader.ReadLine()) != null)
            {
                // Limit-output lines are "name|version"; lines without a pipe, such as notices,
                // are skipped.
                var parts = line.Split('|');
                if (parts.Length >= 2)
                {
                    var name = parts[0].Trim();
                    var ver = parts[1].Trim();
                    if (!string.IsNullOrWhiteSpace(name))
                    {
                        // No InstallLocation is set, so these entries are not counted per drive
                        // and merge only by name.
                        results.Add(new ApplicationUninstallerEntry
                        {
                            DisplayName = name + " (Chocolatey)",
                            RawDisplayName = name,
                            DisplayVersion = ver,
                            Publisher = "Chocolatey Package",
                            UninstallString = $"choco uninstall {name} -y",
                            QuietUninstallString = $"choco uninstall {name} -y",
                            UninstallerKind = UninstallerType.Chocolatey,
                            IsRegistered = true
                        });
                    }
                }
            }
        }
        catch { }
        return results;
    }
}
