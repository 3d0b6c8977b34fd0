using AlvaRel.Core.Models;

namespace AlvaRel.Core.Discovery;

public class ScoopFactory : IUninstallerFactory
{
    public string SourceName => "Scoop";

    /// <summary>
    /// Lists each folder under ~\scoop\apps as one entry. A failure while reading returns the
    /// entries collected up to that point.
    /// </summary>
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
