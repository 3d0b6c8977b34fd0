using AlvaRel.Core.Models;
using System.Diagnostics;

namespace AlvaRel.Core.Discovery;

/// <summary>
/// This factory is not used by DiscoveryPipeline.
/// </summary>
public class WindowsFeatureFactory : IUninstallerFactory
{
    public string SourceName => "Windows Features";

    /// <summary>
    /// Turns the rows of DISM's feature table into entries. A DISM process that cannot start, or
    /// gives no output within 6 seconds, yields an empty list.
    /// </summary>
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

            // Reading starts before any wait, so a full output pipe cannot stall DISM while this
            // thread waits for it.
            var outputTask = proc.StandardOutput.ReadToEndAsync();
            // DISM çok uzun sürebilir, 6 saniyelik tolerans sınırı veriyoruz
            var timedOut = !Task.WhenAny(outputTask, Task.Delay(6000)).GetAwaiter().GetResult().Equals(outputTask);
            if (timedOut)
            {
                // Kill can throw if DISM exited in the meantime. The result is empty either way.
                try { proc.Kill(entireProcessTree: true); } catch { }
                return results;
            }

            var output = outputTask.GetAwaiter().GetResult();
            // The output is already complete at this point. This wait only lets the process wind
            // down, and its result is not checked.
            proc.WaitForExit(1000);

            using var reader = new StringReader(output);
            string? line;
            while ((line = reader.ReadLine()) != null)
            {
                // This match is a substring test, so "Disabled" lines also pass it.
                if (line.Contains("Enabled", StringComparison.OrdinalIgnoreCase))
                {
                    // Table rows look like "Name | State", so part 0 is the feature name.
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
