/*
 * Wraps each default tweak from WindowsTweaks in an ApplicationUninstallerEntry, so tweaks can be
 * handled like installed apps. These entries are marked as system components and as not
 * registered.
 */
using AlvaRel.Core.Models;
using AlvaRel.Core.Tweaks;

namespace AlvaRel.Core.Discovery;

/// <summary>
/// Provides predefined Debloating & System Tweaks script/action items as uninstaller entries.
/// </summary>
public class ScriptFactory : IUninstallerFactory
{
    /// <inheritdoc />
    public string SourceName => "Windows Debloat & Tweaks";

    /// <inheritdoc />
    public IEnumerable<ApplicationUninstallerEntry> GetUninstallerEntries()
    {
        var tweaks = WindowsTweaks.GetDefaultTweaks();
        var results = new List<ApplicationUninstallerEntry>();

        foreach (var tweak in tweaks)
        {
            // Entry fields carry tweak data here. The category goes in DisplayVersion and the
            // description in AboutUrl. Both uninstall strings hold the same alvarel tweak address,
            // keyed by the tweak Id.
            results.Add(new ApplicationUninstallerEntry
            {
                DisplayName = $"[Tweak] {tweak.Title}",
                RawDisplayName = tweak.Title,
                Publisher = "System Debloat",
                DisplayVersion = tweak.Category,
                AboutUrl = tweak.Description,
                UninstallString = $"alvarel://tweak/apply/{tweak.Id}",
                QuietUninstallString = $"alvarel://tweak/apply/{tweak.Id}",
                UninstallerKind = UninstallerType.PowerShell,
                SystemComponent = true,
                IsRegistered = false,
            });
        }

        return results;
    }
}
