/*
 * Runs the registry readers and writers on the on-disk registry. RegistryFactory reads uninstall
 * keys from the 64- and 32-bit views, SteamFactory finds game manifests through the Steam path
 * key, and a Windows tweak is applied and reverted. Seed is also used by the other test classes to
 * create keys before a scan.
 */
using AlvaRel.Core.Discovery;
using AlvaRel.Core.Models;
using AlvaRel.Core.Tweaks;
using Microsoft.Win32;

namespace AlvaRel.Tests;

/// <summary>
/// Runs the registry readers and writers against the on-disk registry stand-in.
/// </summary>
public class RegistryTests
{
    /// <summary>
    /// The trailing backslash lets a key name be appended directly.
    /// </summary>
    internal const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";

    /// <summary>
    /// CreateSubKey opens the key if it already exists, so seeding twice adds values instead of
    /// failing. The key is closed when the method returns.
    /// </summary>
    internal static void Seed(RegistryKey root, string path, params (string Name, object Value)[] values)
    {
        using var key = root.CreateSubKey(path);
        foreach (var (name, value) in values) key.SetValue(name, value);
    }

    [Fact]
    public void RegistryFactory_ReadsUninstallKeys()
    {
        // EstimatedSize is in kilobytes, so 2048 becomes 2,097,152 bytes. InstallDate is parsed as
        // year, month, day. The quotes around InstallLocation are dropped, and the string "1" for
        // SystemComponent is not taken as set, unlike the number 1 used below.
        Seed(Registry.LocalMachine, Uninstall + "Frumble", ("DisplayName", "Frumble 3"), ("Publisher", "Frumble Ltd"),
            ("UninstallString", "\"C:\\Frumble\\uninst.exe\""), ("EstimatedSize", 2048), ("InstallDate", "20230115"),
            ("SystemComponent", "1"), ("InstallLocation", "\"C:\\Frumble\""));
        // A braced GUID as the key name becomes the BundleProviderKey, and ParentKeyName marks the
        // entry as an update.
        var msiCode = "{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}";
        Seed(Registry.LocalMachine, Uninstall + msiCode, ("DisplayName", "Frumble Runtime"),
            ("UninstallString", "MsiExec.exe /X" + msiCode), ("SystemComponent", 1), ("ParentKeyName", "Frumble"));
        // A key written through the 32-bit view is reported under WOW6432Node as X86. Without a
        // DisplayName, it is named after its key.
        Seed(RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32), Uninstall + "Frumble32", ("UninstallString", "C:\\F32\\u.exe"));
        // This key has neither a DisplayName nor an UninstallString and is left out.
        Seed(Registry.LocalMachine, Uninstall + "FrumbleEmpty", ("Publisher", "Nobody"));

        var entries = new RegistryFactory().GetUninstallerEntries().ToList();

        var app = Assert.Single(entries, e => e.RegistryKeyName == "Frumble");
        Assert.Equal("Frumble 3", app.DisplayName);
        Assert.Equal(2048L * 1024, app.EstimatedSize.Bytes);
        Assert.Equal(new DateTime(2023, 1, 15), app.InstallDate);
        Assert.False(app.SystemComponent);
        Assert.Equal(@"C:\Frumble", app.InstallLocation);
        Assert.Equal(UninstallerType.Unknown, app.UninstallerKind);
        Assert.Equal(@"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Frumble", app.RegistryPath);
        Assert.Equal(MachineType.X64, app.Is64Bit);

        var msi = Assert.Single(entries, e => e.RegistryKeyName == msiCode);
        Assert.Equal(UninstallerType.Msiexec, msi.UninstallerKind);
        Assert.True(msi.SystemComponent);
        Assert.True(msi.IsUpdate);
        Assert.Equal(Guid.Parse(msiCode), msi.BundleProviderKey);

        var wow = Assert.Single(entries, e => e.RegistryKeyName == "Frumble32");
        Assert.Equal("Frumble32", wow.DisplayName);
        Assert.Equal(@"HKLM\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\Frumble32", wow.RegistryPath);
        Assert.Equal(MachineType.X86, wow.Is64Bit);

        Assert.DoesNotContain(entries, e => e.RegistryKeyName == "FrumbleEmpty");
    }

    [Fact]
    public void SteamFactory_ReadsManifestsAndSkipsSteamworks()
    {
        var steam = Sandbox.Dir("steam");
        var apps = Sandbox.Dir("steam", "steamapps");
        Directory.CreateDirectory(Path.Combine(apps, "common", "Glorp Quest"));
        // The first manifest supplies the appid, name, install folder and size. The second, for
        // Steamworks Common Redistributables, must be skipped.
        File.WriteAllText(Path.Combine(apps, "appmanifest_4242.acf"),
            "\"AppState\"\n{\n\t\"appid\"\t\t\"4242\"\n\t\"name\"\t\t\"Glorp Quest\"\n\t\"installdir\"\t\t\"Glorp Quest\"\n\t\"SizeOnDisk\"\t\t\"123456\"\n}");
        File.WriteAllText(Path.Combine(apps, "appmanifest_228980.acf"),
            "\"AppState\"\n{\n\t\"appid\"\t\t\"228980\"\n\t\"name\"\t\t\"Steamworks Common Redistributables\"\n}");
        // The library file names the main folder in another form than the registry does.
        File.WriteAllText(Path.Combine(apps, "libraryfolders.vdf"), "\"libraryfolders\"\n{\n\t\"0\"\n\t{\n\t\t\"path\"\t\t\"" + steam + "/\"\n\t}\n}");
        // HKCU\Software\Valve\Steam\SteamPath is what leads the factory to the steamapps folder.
        Seed(Registry.CurrentUser, @"Software\Valve\Steam", ("SteamPath", steam));

        // Single shows both that the Steamworks manifest was skipped and that the main library,
        // named twice in different forms, was read only once.
        var game = Assert.Single(new SteamFactory().GetUninstallerEntries());

        Assert.Equal("Glorp Quest", game.DisplayName);
        Assert.Equal("steam://uninstall/4242", game.UninstallString);
        Assert.Equal(123456, game.EstimatedSize.Bytes);
        Assert.Equal(Path.Combine(apps, "common", "Glorp Quest"), game.InstallLocation);
    }

    [Fact]
    public void WindowsTweaks_ApplyAndRevertRoundTrip()
    {
        // GetDefaultTweaks builds new instances whose IsApplied reads the registry, so each fresh
        // lookup below reflects what Apply or Revert wrote.
        var tweak = WindowsTweaks.GetDefaultTweaks().Single(t => t.Id == "cortana");
        Assert.False(tweak.IsApplied);

        Assert.True(tweak.Apply());
        Assert.True(WindowsTweaks.GetDefaultTweaks().Single(t => t.Id == "cortana").IsApplied);
        // Applying this tweak stores 0 in AllowCortana under the Windows Search policies key.
        Assert.Equal(0, Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Policies\Microsoft\Windows\Windows Search")!.GetValue("AllowCortana"));

        Assert.True(tweak.Revert());
        Assert.False(WindowsTweaks.GetDefaultTweaks().Single(t => t.Id == "cortana").IsApplied);
    }
}
