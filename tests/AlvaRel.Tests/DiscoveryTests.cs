/*
 * Tests how discovery removes duplicate entries and combines its sources. MergeResults folds later
 * entries into an earlier one that matches and fills only the gaps in that earlier entry.
 * DiscoverAllAsync joins registry keys, Scoop apps and orphan folders. DirectoryFactory skips
 * folders that are already registered, along with their parents.
 */
using AlvaRel.Core.Discovery;
using AlvaRel.Core.Models;

namespace AlvaRel.Tests;

public class DiscoveryTests
{
    /// <summary>
    /// Fields not given stay empty, and the bundle key stays Guid.Empty.
    /// </summary>
    private static ApplicationUninstallerEntry App(string name, string publisher = "", string location = "", Guid bundle = default) =>
        new() { DisplayName = name, Publisher = publisher, InstallLocation = location, BundleProviderKey = bundle };

    [Fact]
    public void MergeResults_FoldsDuplicatesByKeyLocationAndName()
    {
        // Each of the next four entries matches first by a different rule. sameBundle shares the
        // bundle key, sameLocation has the same folder with a trailing backslash, and sameName
        // differs only in case, spacing and punctuation. fuzzy has a near name and a publisher
        // that differs only by a final dot. otherVendor has a near name but an unrelated
        // publisher, so it stays separate.
        var bundle = Guid.NewGuid();
        var location = Sandbox.Dir("merge", "Qwyzt Editor");
        var first = App("Qwyzt Editor", "Qwyzt Labs", location, bundle);
        var sameBundle = App("Something Else", bundle: bundle);
        sameBundle.UninstallString = "\"x:\\unins000.exe\"";
        var sameLocation = App("Other Name", location: location + "\\");
        sameLocation.EstimatedSize = FileSize.FromBytes(4096);
        var sameName = App("QWYZT  Editor!");
        var fuzzy = App("Qwyzt Editors", "Qwyzt Labs.");
        var otherVendor = App("Qwyzt Editorz", "Completely Different Vendor");

        var merged = DiscoveryPipeline.MergeResults(new[] { first, sameBundle, sameLocation, sameName, fuzzy, otherVendor });

        // The folded entries vanish, and the survivors keep their input order.
        Assert.Equal(new[] { first, otherVendor }, merged);
        // Enrich fills only what the primary lacked.
        Assert.Equal("\"x:\\unins000.exe\"", first.UninstallString);
        // 4096 bytes came from sameLocation, because first had no size of its own.
        Assert.Equal(4096, first.EstimatedSize.Bytes);
    }

    [Fact]
    public void MergeResults_FuzzyMatchWithoutPublisherOnOneSide()
    {
        var a = App("Qwyzt Player Suite", "Qwyzt Labs");
        // "Suite" against "Suit" still merges, even though only one side has a publisher to
        // compare.
        var b = App("Qwyzt Player Suit");

        Assert.Single(DiscoveryPipeline.MergeResults(new[] { a, b }));
    }

    [Fact]
    public async Task DiscoverAllAsync_JoinsRegistryScoopAndOrphanFolders()
    {
        var programs = Path.Combine(Sandbox.LocalAppData, "Programs");
        var orphan = Directory.CreateDirectory(Path.Combine(programs, "Vexlor Paint")).FullName;
        // An orphan folder with unins000.exe gets the InnoSetup kind and an uninstall string built
        // as the quoted path of that file.
        File.WriteAllText(Path.Combine(orphan, "unins000.exe"), "");
        File.WriteAllText(Path.Combine(orphan, "vexlor.exe"), "");
        var loose = Directory.CreateDirectory(Path.Combine(programs, "Vexlor Loose")).FullName;
        // A folder with only an ordinary exe and no uninstaller becomes a SimpleDelete entry.
        File.WriteAllText(Path.Combine(loose, "run.exe"), "");
        // A Scoop app is found through its "current" folder. It is named "<app> (Scoop)" and gets
        // the version "latest".
        Directory.CreateDirectory(Path.Combine(Sandbox.Home, "scoop", "apps", "vexlorcli", "current"));
        var registered = Directory.CreateDirectory(Path.Combine(programs, "Vexlor Sync")).FullName;
        File.WriteAllText(Path.Combine(registered, "unins000.exe"), "");
        // This folder also holds unins000.exe, but its uninstall key claims it. The single
        // resulting entry is the registry one, not an orphan, with an HKCU-prefixed path.
        RegistryTests.Seed(Microsoft.Win32.Registry.CurrentUser, RegistryTests.Uninstall + "VexlorSync",
            ("DisplayName", "Vexlor Sync"), ("InstallLocation", registered), ("UninstallString", "\"x:\\unins000.exe\""));

        var entries = await new DiscoveryPipeline().DiscoverAllAsync(includeStoreApps: false, includeOrphaned: true, includeSteam: false);

        var inno = Assert.Single(entries, e => e.InstallLocation == orphan);
        Assert.True(inno.IsOrphaned);
        Assert.Equal(UninstallerType.InnoSetup, inno.UninstallerKind);
        Assert.Equal($"\"{Path.Combine(orphan, "unins000.exe")}\"", inno.UninstallString);
        var simple = Assert.Single(entries, e => e.InstallLocation == loose);
        Assert.Equal(UninstallerType.SimpleDelete, simple.UninstallerKind);
        var sync = Assert.Single(entries, e => e.InstallLocation == registered);
        Assert.False(sync.IsOrphaned);
        Assert.Equal(@"HKCU\Software\Microsoft\Windows\CurrentVersion\Uninstall\VexlorSync", sync.RegistryPath);
        var scoop = Assert.Single(entries, e => e.DisplayName == "vexlorcli (Scoop)");
        Assert.Equal("latest", scoop.DisplayVersion);
        Assert.Equal(UninstallerType.Scoop, scoop.UninstallerKind);
    }

    [Fact]
    public void DirectoryFactory_SkipsRegisteredLocationsAndTheirParents()
    {
        var programs = Path.Combine(Sandbox.LocalAppData, "Programs");
        var registered = Directory.CreateDirectory(Path.Combine(programs, "Drumvex", "Drumvex App")).FullName;
        File.WriteAllText(Path.Combine(registered, "uninstall.exe"), "");

        // The registered path carries a trailing backslash and still matches. Neither the app
        // folder nor its parent "Drumvex" is offered as an orphan.
        var entries = new DirectoryFactory(new[] { registered + "\\" }).GetUninstallerEntries().ToList();
        Assert.DoesNotContain(entries, e => e.InstallLocation.Contains("Drumvex"));

        var unregistered = new DirectoryFactory(Array.Empty<string>()).GetUninstallerEntries().ToList();
        var nested = Assert.Single(unregistered, e => e.InstallLocation == registered);
        // With nothing registered, the nested folder appears under the name "Parent - Child". Its
        // uninstall.exe maps to Nsis.
        Assert.Equal("Drumvex - Drumvex App", nested.RawDisplayName);
        Assert.Equal(UninstallerType.Nsis, nested.UninstallerKind);
    }
}
