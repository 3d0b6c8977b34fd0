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

public class ScoopFactory : IUninstallerFactory
{
    public string SourceName => "Scoop";

    public IEnumerable<ApplicationUninstallerEntry> GetUninstallerEntries()
    {
        var results = new List<ApplicationUninstallerEntry>();
        try
        {
            var scoopPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "scoop", "apps");
            if (Directory.Exists(scoopPath))
            {
                var directories = Directory.GetDirectories(scoopPath);
                foreach (var dir in directories)
                {
                    var name = Path.GetFileName(dir);
                    // The folder named "scoop" is skipped so that Scoop does not list itself.
                    if (name.Equals("scoop", StringComparison.OrdinalIgnoreCase)) continue;

                    // "latest" only marks that a current folder exists; it is not a real version
                    // number.
                    var currentVersion = Directory.Exists(Path.Combine(dir, "current")) ? "latest" : "";
                    results.Add(new ApplicationUninstallerEntry
                    {
                        DisplayName = name + " (Scoop)",
                        RawDisplayName = name,
                        DisplayVersion = currentVersion,
                        Publisher = "Scoop App",
                        InstallLocation = dir,
                        UninstallString = $"scoop uninstall {name}",
                        QuietUninstallString = $"scoop uninstall {name}",
                        UninstallerKind = UninstallerType.Scoop,
                        IsRegistered = true
                    });
                }
            }
        }
        catch { }
        return results;
    }
}

/// <summary>
/// This factory is not used by DiscoveryPipeline.
/// </summary>
public class WindowsFeatureFactory : IUninstallerFactory
{
    public string SourceName => "Windows Features";

    public IEnumerable<ApplicationUninstallerEntry> GetUninstallerEntries()
    {
        var results = new List<ApplicationUninstallerEntry>();
        try
        {
            var psi = new ProcessStartInfo("dism.exe", "/Online /Get-Features /Format:Table")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            using var proc = Process.Start(psi);
            if (proc == null) return results;

            var outputTask = proc.StandardOutput.ReadToEndAsync();
            // DISM çok uzun sürebilir, 6 saniyelik tolerans sınırı veriyoruz
            var timedOut = !Task.WhenAny(outputTask, Task.Delay(6000)).GetAwaiter().GetResult().Equals(outputTask);
            if (timedOut)
            {
                try { proc.Kill(entireProcessTree: true); } catch { }
                return results;
            }

            var output = outputTask.GetAwaiter().GetResult();
            proc.WaitForExit(1000);

            using var reader = new StringReader(output);
            string? line;
            while ((line = reader.ReadLine()) != null)
            {
                // This match is a substring test, so "Disabled" lines also pass it.
                if (line.Contains("Enabled", StringComparison.OrdinalIgnoreCase))
                {
                    var parts = line.Split('|');
                    if (parts.Length >= 2)
                    {
                        var featureName = parts[0].Trim();
                        // Skips the dash separator rows of the table.
                        if (!string.IsNullOrWhiteSpace(featureName) && !featureName.StartsWith("-"))
                        {
                            results.Add(new ApplicationUninstallerEntry
                            {
                                DisplayName = featureName,
                                RawDisplayName = featureName,
                                Publisher = "Microsoft Corporation",
                                UninstallString = $"dism.exe /Online /Disable-Feature /FeatureName:{featureName} /NoRestart",
                                QuietUninstallString = $"dism.exe /Online /Disable-Feature /FeatureName:{featureName} /NoRestart",
                                UninstallerKind = UninstallerType.WindowsFeature,
                                SystemComponent = true,
                                IsRegistered = true
                            });
                        }
                    }
                }
            }
        }
        catch { }
        return results;
    }
}
