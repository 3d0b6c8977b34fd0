/*
 * Runs the built CLI as a separate process through Sandbox.Run and checks its exit code, its
 * printed text and what it changed in the sandbox files and registry. InstallFakeApp is the shared
 * setup. It creates an install folder under LocalAppData\Programs, a matching HKCU uninstall key,
 * and an unins000.exe script that deletes both. It also creates leftovers the script does not
 * touch, so only the CLI's junk cleanup can remove them. Several tests call the CLI more than once
 * in a row, and each call reads the state the previous one left behind.
 */
using System.Text.Json;
using AlvaRel.Core.Models;
using Microsoft.Win32;

namespace AlvaRel.Tests;

/// <summary>
/// Runs the built CLI as a process against the sandbox HOME and registry stand-in.
/// </summary>
public class CliTests
{
    /// <summary>
    /// Project folder and assembly name; Sandbox.Start swaps the test folder in the base directory
    /// for this folder and appends ".dll" to find the built program.
    /// </summary>
    private const string Cli = "AlvaRel.CLI/AlvaRel.CLI";

    /// <summary>
    /// Installs a fake app: a folder with an unins000.exe script that removes the folder and its
    /// uninstall key, the key itself, and leftovers in ~/.config and HKCU\Software.
    /// </summary>
    private static (string Folder, string KeyPath) InstallFakeApp(string name, string keyName)
    {
        var folder = Directory.CreateDirectory(Path.Combine(Sandbox.LocalAppData, "Programs", name)).FullName;
        var keyPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + keyName;
        // The UninstallString names unins000.exe, which is why the list and export tests expect
        // the InnoSetup kind.
        RegistryTests.Seed(Registry.CurrentUser, keyPath, ("DisplayName", name), ("Publisher", "Trelvik"),
            ("InstallLocation", folder), ("UninstallString", $"\"{folder}/unins000.exe\""));
        // The stand-in keeps the key's folder in the letter case it was first created with.
        var keyDir = Directory.EnumerateDirectories(Path.Combine(Sandbox.Root, "registry", "HKCU"), keyName, SearchOption.AllDirectories).Single();
        // The script first echoes its arguments, so the output shows which switches the CLI
        // passed. It then deletes the install folder and the key's folder, as a real uninstaller
        // would remove its own registration.
        Sandbox.Script(Path.Combine(folder, "unins000.exe"), $"echo \"args: $*\"\nrm -rf '{folder}' '{keyDir}'");
        // These two leftovers survive the script. Their absence afterwards can only come from the
        // junk cleanup.
        Directory.CreateDirectory(Path.Combine(Sandbox.Home, ".config", name));
        RegistryTests.Seed(Registry.CurrentUser, @"Software\" + name, ("Data", 1));
        return (folder, keyPath);
    }

    [Fact]
    public void List_ShowsRegistryEntriesAndOrphanFolders()
    {
        InstallFakeApp("Trelvik Draw", "TrelvikDraw");
        var orphan = Directory.CreateDirectory(Path.Combine(Sandbox.LocalAppData, "Programs", "Trelvik Orphan")).FullName;
        File.WriteAllText(Path.Combine(orphan, "trelvik.exe"), "MZ");

        var (code, output) = Sandbox.Run(Cli, "", "list", "/F=json");
        Assert.Equal(0, code);
        // The JSON array is preceded by other output. Searching for a line that is just "[" and
        // skipping the leading newline leaves only the array to parse.
        var entries = JsonDocument.Parse(output[(output.IndexOf("\n[\n") + 1)..]).RootElement.EnumerateArray().ToList();
        var app = Assert.Single(entries, e => e.GetProperty("DisplayName").GetString() == "Trelvik Draw");
        Assert.Equal((int)UninstallerType.InnoSetup, app.GetProperty("UninstallerKind").GetInt32());
        // A Programs folder holding an exe but with no uninstall key is listed as an orphan, with
        // the suffix appended to its name.
        Assert.Contains(entries, e => e.GetProperty("DisplayName").GetString() == "Trelvik Orphan [Yetim/Orphaned]");

        var (_, xml) = Sandbox.Run(Cli, "", "list", "/F=xml");
        Assert.Contains("<DisplayName>Trelvik Draw</DisplayName>", xml);
        var (_, table) = Sandbox.Run(Cli, "", "list");
        Assert.Contains("Trelvik Orphan [Yetim/Orphaned]", table);
    }

    [Fact]
    public void Export_WritesCsvByExtensionAndXmlByFlag()
    {
        InstallFakeApp("Trelvik Sheets", "TrelvikSheets");
        var csv = Path.Combine(Sandbox.Root, "out", "apps.csv");

        Assert.Equal(0, Sandbox.Run(Cli, "", "export", csv).ExitCode);
        // The format comes from the .csv extension. The row begins with the quoted name, the
        // quoted publisher and an empty quoted third field, and writes the kind by its enum name.
        Assert.Contains(File.ReadLines(csv), l => l.StartsWith("\"Trelvik Sheets\",\"Trelvik\",\"\",") && l.Contains("\"InnoSetup\""));

        // /F=xml overrides the extension; the file is checked after stripping a possible byte
        // order mark.
        Assert.Equal(0, Sandbox.Run(Cli, "", "export", csv, "/F=xml").ExitCode);
        Assert.StartsWith("<?xml", File.ReadAllText(csv).TrimStart('\uFEFF'));

        var txt = Path.Combine(Sandbox.Root, "out", "apps.txt");
        // An extension with no known format fails with exit code 1 and writes no file.
        Assert.Equal(1, Sandbox.Run(Cli, "", "export", txt).ExitCode);
        Assert.False(File.Exists(txt));
    }

    [Fact]
    public void Uninstall_Unattended_RunsUninstallerAndCleansLeftovers()
    {
        var (folder, keyPath) = InstallFakeApp("Trelvik Mail", "TrelvikMail");

        // An unattended run with /J=Good must remove the install folder, the uninstall key and
        // both leftovers.
        var (code, output) = Sandbox.Run(Cli, "", "uninstall", "Trelvik Mail", "/U", "/J=Good");

        Assert.Equal(0, code);
        Assert.Contains("Trelvik Mail: Kaldırıldı", output);
        Assert.False(Directory.Exists(folder));
        Assert.Null(Registry.CurrentUser.OpenSubKey(keyPath));
        Assert.False(Directory.Exists(Path.Combine(Sandbox.Home, ".config", "Trelvik Mail")));
        Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\Trelvik Mail"));
    }

    [Fact]
    public void Uninstall_DryRunAndRefusalChangeNothing_ListFileAndYesGoOn()
    {
        var (folder, _) = InstallFakeApp("Trelvik Chat", "TrelvikChat");

        // The app is matched by its key name rather than its display name; /N only reports what
        // would happen.
        Assert.Contains("DRY-RUN", Sandbox.Run(Cli, "", "uninstall", "TrelvikChat", "/N").Output);
        // Answering "hayır" at the confirmation prompt cancels, and the folder is still there.
        var refused = Sandbox.Run(Cli, "hayır\n", "uninstall", "TrelvikChat");
        Assert.Contains("İşlem iptal edildi.", refused.Output);
        Assert.True(Directory.Exists(folder));

        var list = Path.Combine(Sandbox.Root, "chat.bcul");
        // The list file holds a "#" line, a blank line, a lowercase key name with spaces around
        // it, and a name that matches nothing. A count of 1 shows that only the trimmed key name
        // selected an app, and the unmatched name does not make the run fail.
        File.WriteAllLines(list, new[] { "# Trelvik Draw", "", "  trelvikchat  ", "Not Installed Anywhere" });
        var (code, output) = Sandbox.Run(Cli, "evet\n", "uninstall", list, "/Q");

        Assert.Equal(0, code);
        Assert.Contains("Kaldırılacak Uygulamalar (1)", output);
        // /Q makes the CLI run the generated Inno Setup quiet command, whose switches the script
        // echoes back.
        Assert.Contains("args: /VERYSILENT /SUPPRESSMSGBOXES /NORESTART", output);
        Assert.False(Directory.Exists(folder));
    }

    [Fact]
    public void Debloat_ApplyIsReadBackByList()
    {
        // Each call is a separate process, so the change from "Uygulanmadı" to "Uygulandı" proves
        // the applied state was stored and read back, not held in memory. The plain "debloat"
        // command prints the same list as --list.
        Assert.Contains("[Uygulanmadı]  ID: backgroundapps", Sandbox.Run(Cli, "", "debloat", "--list").Output);

        Assert.Contains("BAŞARILI", Sandbox.Run(Cli, "", "debloat", "--apply", "backgroundapps").Output);

        Assert.Contains("[Uygulandı]    ID: backgroundapps", Sandbox.Run(Cli, "", "debloat").Output);
    }

    [Fact]
    public void UnknownCommandAndNoMatch_ExitWithOne()
    {
        // An unknown command prints a message and the usage text and exits with 1. An uninstall
        // whose name matches no app also exits with 1.
        var (code, output) = Sandbox.Run(Cli, "", "purge");
        Assert.Equal(1, code);
        Assert.Contains("Bilinmeyen komut: purge", output);
        Assert.Contains("Kullanım:", output);

        Assert.Equal(1, Sandbox.Run(Cli, "", "uninstall", "Qqqzzz Never Installed").ExitCode);
    }
}
