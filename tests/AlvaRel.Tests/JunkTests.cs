/*
 * Tests the leftover finder. GetMatchTokens turns an entry's name, publisher and folders into
 * search tokens, and IsWordOrExactMatch requires those tokens to sit on word boundaries. A
 * ScanJunk then CleanJunk round runs over sandbox folders and a registry key.
 */
using AlvaRel.Core.Junk;
using AlvaRel.Core.Models;

namespace AlvaRel.Tests;

public class JunkTests
{
    [Fact]
    public void GetMatchTokens_CleansNameAndDropsGenericWords()
    {
        var entry = new ApplicationUninstallerEntry
        {
            DisplayName = "Zorbex Studio 2.4.1 (x64)",
            Publisher = "Zorbex Labs, Inc.",
            UninstallerFullFilename = "/opt/Zorbex/unins000.exe",
            InstallLocation = "/opt/ZorbexHome",
        };

        // The version and "(x64)" are stripped from the name and the publisher's punctuation is
        // removed, both in lowercase. The tokens are the two cleaned strings, the name's words and
        // the install folder's name. No token appears twice, and "labs" and "inc" do not appear on
        // their own.
        var (cleanName, cleanPub, tokens) = JunkManager.GetMatchTokens(entry);

        Assert.Equal("zorbex studio", cleanName);
        Assert.Equal("zorbex labs inc", cleanPub);
        Assert.Equal(new[] { "zorbex studio", "zorbex labs inc", "zorbex", "studio", "zorbexhome" }, tokens);
        // "Git 2.45" yields an empty token list.
        Assert.Empty(JunkManager.GetMatchTokens(new ApplicationUninstallerEntry { DisplayName = "Git 2.45" }).tokens);
    }

    /// <summary>
    /// A match needs a non-letter or the end of the string on both sides: "-", "." and "\" count as
    /// boundaries, letters do not. "+" in a token is matched literally, and an empty target never
    /// matches.
    /// </summary>
    [Theory]
    [InlineData("dying-light", "light", true)]
    [InlineData("light.cfg", "light", true)]
    [InlineData("c:\\games\\light", "light", true)]
    [InlineData("lightning", "light", false)]
    [InlineData("delight", "light", false)]
    [InlineData("a+b tool", "a+b", true)]
    [InlineData("", "light", false)]
    public void IsWordOrExactMatch_NeedsWordBoundaries(string target, string token, bool expected)
    {
        Assert.Equal(expected, JunkManager.IsWordOrExactMatch(target, token));
    }

    [Fact]
    public void ScanJunk_ThenCleanJunk_RemovesLeftoversButNeverBadItems()
    {
        var install = Sandbox.Dir("apps", "Quabble Forge");
        var roaming = Directory.CreateDirectory(Path.Combine(Sandbox.Home, ".config", "Quabble Forge")).FullName;
        var dotFolder = Directory.CreateDirectory(Path.Combine(Sandbox.Home, ".quabble")).FullName;
        // This folder shares a prefix with the app's name but not a whole word, so the scan must
        // leave it out.
        var unrelated = Directory.CreateDirectory(Path.Combine(Sandbox.Home, ".config", "Quabbix Notes")).FullName;
        RegistryTests.Seed(Microsoft.Win32.Registry.CurrentUser, @"Software\Quabble Forge\Settings", ("Theme", "dark"));
        var entry = new ApplicationUninstallerEntry { DisplayName = "Quabble Forge", Publisher = "Quabble", InstallLocation = install };

        var junk = new JunkManager().ScanJunk(entry);

        var install_ = Assert.Single(junk, j => j.Path == install);
        Assert.Equal(ConfidenceLevel.VeryGood, install_.Confidence);
        Assert.Contains(junk, j => j.Path == roaming && j.Confidence == ConfidenceLevel.VeryGood);
        Assert.Contains(junk, j => j.Path == dotFolder);
        Assert.DoesNotContain(junk, j => j.Path == unrelated);
        // The registry leftover is reported at the app's own key under Software, not at its
        // Settings subkey.
        Assert.Contains(junk, j => j.Path == @"HKCU\Software\Quabble Forge" && j.Type == JunkType.RegistryKey);

        var bad = Sandbox.Dir("apps", "Quabble Keep");
        // An item marked Bad is added by hand; CleanJunk must skip it, and the folder must still
        // exist afterwards.
        var items = junk.Append(new FileSystemJunkResult { Path = bad, IsDirectory = true, Confidence = ConfidenceLevel.Bad }).ToList();
        var backups = Path.Combine(Sandbox.Root, "backups");

        // Returns how many items it removed, and it creates the backups folder.
        int cleaned = JunkManager.CleanJunk(items, backups);

        Assert.True(cleaned >= 4);
        Assert.False(Directory.Exists(install));
        Assert.False(Directory.Exists(roaming));
        Assert.False(Directory.Exists(dotFolder));
        Assert.True(Directory.Exists(unrelated));
        Assert.Null(Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Quabble Forge"));
        Assert.True(Directory.Exists(bad));
        Assert.True(Directory.Exists(backups));
    }
}
