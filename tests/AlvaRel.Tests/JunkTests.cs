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

        var (cleanName, cleanPub, tokens) = JunkManager.GetMatchTokens(entry);

        Assert.Equal("zorbex studio", cleanName);
        Assert.Equal("zorbex labs inc", cleanPub);
        Assert.Equal(new[] { "zorbex studio", "zorbex labs inc", "zorbex", "studio", "zorbexhome" }, tokens);
        Assert.Empty(JunkManager.GetMatchTokens(new ApplicationUninstallerEntry { DisplayName = "Git 2.45" }).tokens);
    }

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
}
