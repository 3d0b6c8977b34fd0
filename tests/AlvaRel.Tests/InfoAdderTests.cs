/*
 * Tests the info adders that fill in missing fields on an entry. UninstallerTypeRecognizer picks a
 * kind from markers in the uninstall string, and QuietUninstallStringGenerator builds a silent
 * command for that kind. Is64BitGetter reads the machine type from a PE header, and
 * InfoAdderManager runs the adders in turn on one entry.
 */
using AlvaRel.Core.InfoAdders;
using AlvaRel.Core.Models;

namespace AlvaRel.Tests;

public class InfoAdderTests
{
    /// <summary>
    /// The first two rows each contain two markers; msiexec wins over unins000, and unins000 wins
    /// over uninstall.exe, so the order of the markers decides. An empty string on an orphaned
    /// entry gives SimpleDelete, and an unrecognized exe gives Unknown.
    /// </summary>
    [Theory]
    [InlineData("MsiExec.exe /X{1} \"C:\\App\\unins000.exe\"", false, UninstallerType.Msiexec)]
    [InlineData("\"C:\\App\\unins000.exe\" uninstall.exe", false, UninstallerType.InnoSetup)]
    [InlineData("C:\\App\\Update.exe --uninstall -s", false, UninstallerType.Squirrel)]
    [InlineData("", true, UninstallerType.SimpleDelete)]
    [InlineData("\"C:\\App\\remove.exe\"", false, UninstallerType.Unknown)]
    public void Recognizer_FirstMatchingMarkerWins(string uninstall, bool orphaned, UninstallerType expected)
    {
        var entry = new ApplicationUninstallerEntry { UninstallString = uninstall, IsOrphaned = orphaned };
        new UninstallerTypeRecognizer().AddInfo(entry);
        Assert.Equal(expected, entry.UninstallerKind);
    }

    [Fact]
    public void Recognizer_KeepsAKnownKind()
    {
        // A kind already set is kept, even though the string names msiexec.
        var entry = new ApplicationUninstallerEntry { UninstallString = "msiexec /x{1}", UninstallerKind = UninstallerType.Steam };
        new UninstallerTypeRecognizer().AddInfo(entry);
        Assert.Equal(UninstallerType.Steam, entry.UninstallerKind);
    }

    /// <summary>
    /// Msiexec rewrites /I to /X and appends /qn /norestart, but a command that already has /qn is
    /// left unchanged. Steam strings are copied as they are, and Unknown gets an empty quiet
    /// string.
    /// </summary>
    [Theory]
    [InlineData(UninstallerType.InnoSetup, "\"C:\\A\\unins000.exe\"", "\"C:\\A\\unins000.exe\" /VERYSILENT /SUPPRESSMSGBOXES /NORESTART")]
    [InlineData(UninstallerType.Nsis, "\"C:\\A\\uninstall.exe\"", "\"C:\\A\\uninstall.exe\" /S")]
    [InlineData(UninstallerType.Msiexec, "MsiExec.exe /I{ABC}", "MsiExec.exe /X{ABC} /qn /norestart")]
    [InlineData(UninstallerType.Msiexec, "MsiExec.exe /X{ABC} /qn", "MsiExec.exe /X{ABC} /qn")]
    [InlineData(UninstallerType.InstallShield, "setup.exe", "setup.exe /s /v\"/qn /norestart\"")]
    [InlineData(UninstallerType.AdvancedInstaller, "ai.exe", "ai.exe /quiet /norestart")]
    [InlineData(UninstallerType.Steam, "steam://uninstall/10", "steam://uninstall/10")]
    [InlineData(UninstallerType.Unknown, "remove.exe", "")]
    public void QuietString_PerKind(UninstallerType kind, string uninstall, string expected)
    {
        var entry = new ApplicationUninstallerEntry { UninstallString = uninstall, UninstallerKind = kind };
        new QuietUninstallStringGenerator().AddInfo(entry);
        Assert.Equal(expected, entry.QuietUninstallString);
    }

    [Fact]
    public void InfoAdderManager_FillsLocationKindQuietStringSizeAndArchitecture()
    {
        // Only the uninstall string is given. The install folder, kind, quiet string, size and
        // architecture are all derived from it, and the size equals the length of the one file in
        // that folder.
        var dir = Sandbox.Dir("adders", "Plonkit");
        // An IL-only .NET assembly carries the x86 machine type in its PE header.
        var exe = Path.Combine(dir, "unins000.exe");
        File.Copy(typeof(ApplicationUninstallerEntry).Assembly.Location, exe);
        var entry = new ApplicationUninstallerEntry { UninstallString = $"\"{exe}\"" };

        new InfoAdderManager().Process(entry);

        Assert.Equal(dir, entry.InstallLocation);
        Assert.Equal(UninstallerType.InnoSetup, entry.UninstallerKind);
        Assert.Equal($"\"{exe}\" /VERYSILENT /SUPPRESSMSGBOXES /NORESTART", entry.QuietUninstallString);
        Assert.Equal(new FileInfo(exe).Length, entry.EstimatedSize.Bytes);
        Assert.Equal(MachineType.X86, entry.Is64Bit);
        // IsCertificateValid comes out false for this copied file.
        Assert.False(entry.IsCertificateValid);
    }

    [Fact]
    public void Is64BitGetter_LeavesNonPeFilesUnknown()
    {
        var file = Path.Combine(Sandbox.Dir("adders"), "fake.exe");
        // The file starts with "MZ" but has no valid PE header after it, so the machine type stays
        // Unknown instead of being guessed.
        File.WriteAllText(file, "MZ not really a program");
        var entry = new ApplicationUninstallerEntry { UninstallerFullFilename = file };
        new Is64BitGetter().AddInfo(entry);
        Assert.Equal(MachineType.Unknown, entry.Is64Bit);
    }
}
