/*
 * Tests the guards that keep cleanup away from important places: the folder and registry
 * blacklists, user exclusions stored in a JSON file, and the HTML report's encoding and location.
 */
using AlvaRel.Core.Junk;
using AlvaRel.Core.Models;
using AlvaRel.Core.Services;
using System.Reflection;

namespace AlvaRel.Tests;

public class SafetyTests
{
    [Fact]
    public void IsDangerousDirectory_ProtectsProfileRootsAndProtectedNames()
    {
        // An empty path, the home folder, LocalAppData and "/" all count as dangerous. So does any
        // folder named Temp, even one inside an app's folder.
        Assert.True(SafetyBlacklist.IsDangerousDirectory(""));
        Assert.True(SafetyBlacklist.IsDangerousDirectory(Sandbox.Home));
        Assert.True(SafetyBlacklist.IsDangerousDirectory(Sandbox.LocalAppData));
        Assert.True(SafetyBlacklist.IsDangerousDirectory(Sandbox.Dir("apps", "Wubbel", "Temp")));
        Assert.True(SafetyBlacklist.IsDangerousDirectory("/"));
        Assert.False(SafetyBlacklist.IsDangerousDirectory(Sandbox.Dir("apps", "Wubbel")));
    }

    /// <summary>
    /// Top-level and listed keys are blocked regardless of case or a trailing backslash, and the
    /// HKLM_32 prefix is recognized. Keys that belong to a single app deeper in the tree are
    /// allowed.
    /// </summary>
    [Theory]
    [InlineData(@"HKCU\Software", true)]
    [InlineData(@"HKLM\SOFTWARE\Microsoft", true)]
    [InlineData(@"hklm\software\policies\microsoft\windows\", true)]
    [InlineData(@"HKLM_32\Software\Microsoft", true)]
    [InlineData(@"HKCU\Software\Microsoft\Windows\CurrentVersion\Run\Wubbel", false)]
    [InlineData(@"HKLM_32\Software\Wubbel", false)]
    [InlineData(@"HKLM\SYSTEM\ControlSet001", true)]
    [InlineData(@"HKLM\SOFTWARE\WOW6432Node\", true)]
    public void IsDangerousRegistryPath_BlocksListedKeysAndTopLevels(string path, bool expected)
    {
        Assert.Equal(expected, SafetyBlacklist.IsDangerousRegistryPath(path));
    }

    [Fact]
    public void Exclusions_ProtectAFolderAndRegexMatches()
    {
        var kept = Sandbox.Dir("apps", "Snorvel");

        // The trailing slash is normalized away, so adding the same folder again returns false.
        Assert.True(ExclusionManager.AddExclusion(kept + "/"));
        Assert.False(ExclusionManager.AddExclusion(kept));
        // A regex exclusion takes a name; its "$" anchor makes "Snorvex42" match but not plain
        // "Snorvex".
        Assert.True(ExclusionManager.AddExclusion(@"Snorvex\d+$", "Regex", isRegex: true));

        // An excluded folder is treated as dangerous, so cleanup refuses it.
        Assert.True(SafetyBlacklist.IsDangerousDirectory(kept));
        Assert.True(ExclusionManager.IsExcluded(@"HKCU\Software\Snorvex42"));
        Assert.False(ExclusionManager.IsExcluded(@"HKCU\Software\Snorvex"));
        Assert.Contains("Snorvel", File.ReadAllText(ExclusionManager.ExclusionFilePath));

        // Removal returns true once; after that the folder is no longer protected and a second
        // removal returns false.
        Assert.True(ExclusionManager.RemoveExclusion(kept));
        Assert.False(SafetyBlacklist.IsDangerousDirectory(kept));
        Assert.False(ExclusionManager.RemoveExclusion(kept));

        // A file that cannot be read when first loaded is not overwritten by the next addition.
        File.WriteAllText(ExclusionManager.ExclusionFilePath, "[ { \"Path\": ");
        // Clearing the private static _loaded flag forces the next call to load the file again.
        typeof(ExclusionManager).GetField("_loaded", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, false);
        Assert.True(ExclusionManager.AddExclusion(kept));
        // The addition still reports true, but the unreadable file keeps its exact content.
        Assert.Equal("[ { \"Path\": ", File.ReadAllText(ExclusionManager.ExclusionFilePath));
    }

    [Fact]
    public void ReportService_WritesEncodedHtmlUnderLocalAppData()
    {
        // Both the name and the junk path contain HTML special characters, which must appear
        // encoded in the report.
        var app = new ApplicationUninstallerEntry { DisplayName = "Grok <&> Tool", Publisher = "Grok", UninstallerKind = UninstallerType.Nsis };
        var junk = new FileSystemJunkResult { Path = "/tmp/grok<1>", IsDirectory = true, Reason = "Kalıntı" };

        var path = ReportService.GenerateHtmlReport(new[] { app }, new IJunkResult[] { junk }, "/backups");

        // The report is written under LocalAppData\AlvaRel\Reports, whatever backup folder is
        // passed in.
        Assert.StartsWith(Path.Combine(Sandbox.LocalAppData, "AlvaRel", "Reports"), path);
        var html = File.ReadAllText(path);
        Assert.Contains("Grok &lt;&amp;&gt; Tool", html);
        Assert.Contains("Nsis", html);
        Assert.Contains("/tmp/grok&lt;1&gt;", html);
        Assert.Contains("(1 Öğe)", html);
        Assert.Contains("LD Uninstaller 2.8.0", html);
    }
}
