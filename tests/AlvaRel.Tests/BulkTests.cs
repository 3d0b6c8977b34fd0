/*
 * Runs the bulk uninstall task against shell scripts that act as uninstallers, so each run's exit
 * code, timing and log output can be checked. ScriptApp builds an entry whose command is the
 * quoted path of a script in its own sandbox folder. Each test builds a BulkUninstallTask from a
 * list of entries and a preferQuiet flag, sets MaxConcurrentQuiet or subscribes to OnItemStarted
 * before the run, awaits ExecuteAsync, and then reads Status, ExitCode and
 * IsEffectivelyUninstalled from Items.
 */
using System.Diagnostics;
using AlvaRel.Core.Bulk;
using AlvaRel.Core.Discovery;
using AlvaRel.Core.Models;
using AlvaRel.Core.Tweaks;
using Microsoft.Win32;

namespace AlvaRel.Tests;

public class BulkTests
{
    /// <summary>
    /// Only one of the two command strings is filled. When quiet is true, UninstallString is empty
    /// and QuietUninstallString gets the command plus " /S". Otherwise only UninstallString is set,
    /// so a task with preferQuiet still has just the interactive command to run.
    /// </summary>
    private static ApplicationUninstallerEntry ScriptApp(string name, string body, bool quiet = false, UninstallerType kind = UninstallerType.Unknown)
    {
        var dir = Sandbox.Dir("bulk", name);
        var command = $"\"{Sandbox.Script(Path.Combine(dir, "uninstall.exe"), body)}\"";
        return new ApplicationUninstallerEntry
        {
            DisplayName = name,
            UninstallerKind = kind,
            UninstallString = quiet ? "" : command,
            QuietUninstallString = quiet ? command + " /S" : "",
        };
    }

    [Fact]
    public async Task FailingExitCode_IsFailedAndNotUninstalled()
    {
        // The uninstall key exists before the run, so a key left in place cannot be taken as a
        // sign of removal; the result rests on the script's exit code.
        RegistryTests.Seed(Registry.CurrentUser, RegistryTests.Uninstall + "Brunt", ("DisplayName", "Brunt"));
        var app = ScriptApp("Brunt", "exit 5");
        app.RegistryPath = @"HKCU\Software\Microsoft\Windows\CurrentVersion\Uninstall\Brunt";
        var task = new BulkUninstallTask(new List<ApplicationUninstallerEntry> { app }, preferQuiet: true);

        await task.ExecuteAsync(CancellationToken.None);

        var item = Assert.Single(task.Items);
        Assert.Equal(BulkStatus.Failed, item.Status);
        // Exit code 5 comes from the script's own "exit 5". This shows that the interactive
        // command ran, even though preferQuiet was true and there was no quiet string.
        Assert.Equal(5, item.ExitCode);
        Assert.False(item.IsEffectivelyUninstalled);
    }

    [Fact]
    public async Task Cancel_KillsTheRunningUninstallerAndCancelsTheRest()
    {
        var slow = ScriptApp("Slowpoke", "sleep 20");
        var next = ScriptApp("Nextpoke", "exit 0");
        var task = new BulkUninstallTask(new List<ApplicationUninstallerEntry> { slow, next }, preferQuiet: false);
        using var cts = new CancellationTokenSource();
        // Cancellation is armed only once the first item starts, 300 ms later. The 20-second sleep
        // is therefore already running when the token fires.
        task.OnItemStarted += _ => cts.CancelAfter(300);
        var watch = Stopwatch.StartNew();

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => task.ExecuteAsync(cts.Token));

        // Finishing well under the script's 20 seconds shows that the running process was ended
        // rather than waited out.
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10));
        // Both items end as Cancelled, including the second one, which never started.
        Assert.All(task.Items, i => Assert.Equal(BulkStatus.Cancelled, i.Status));
        Assert.All(task.Items, i => Assert.False(i.IsEffectivelyUninstalled));
    }

    [Fact]
    public async Task TweakEntries_ApplyTheirTweak()
    {
        // Picks the one scripted entry whose uninstall string ends in "/suggestions"; running it
        // applies the tweak with that id instead of starting a process.
        var entry = new ScriptFactory().GetUninstallerEntries().Single(e => e.UninstallString.EndsWith("/suggestions"));
        var task = new BulkUninstallTask(new List<ApplicationUninstallerEntry> { entry }, preferQuiet: true);

        await task.ExecuteAsync(CancellationToken.None);

        Assert.True(task.Items[0].IsEffectivelyUninstalled);
        // A new tweak list reads the applied state again, so this checks what was written, not an
        // in-memory flag.
        Assert.True(WindowsTweaks.GetDefaultTweaks().Single(t => t.Id == "suggestions").IsApplied);
    }

    [Theory]
    [InlineData(true, "quiet /S")]
    [InlineData(false, "interactive")]
    public async Task PreferQuiet_PicksTheQuietCommandWhenThereIsOne(bool preferQuiet, string expected)
    {
        var log = Path.Combine(Sandbox.Dir("bulk"), $"choice-{preferQuiet}.log");
        // Both commands append to the same log, one log per theory case. The interactive script
        // writes "interactive"; the quiet script writes "quiet" plus its arguments via $*, which
        // gives "quiet /S".
        var app = ScriptApp("Chooser" + preferQuiet, $"echo interactive >> '{log}'");
        app.QuietUninstallString = $"\"{Sandbox.Script(Path.Combine(Sandbox.Dir("bulk"), $"quiet{preferQuiet}.exe"), $"echo quiet $* >> '{log}'")}\" /S";
        var task = new BulkUninstallTask(new List<ApplicationUninstallerEntry> { app }, preferQuiet);

        await task.ExecuteAsync(CancellationToken.None);

        Assert.Equal(expected, File.ReadAllText(log).Trim());
        Assert.Equal(BulkStatus.Succeeded, task.Items[0].Status);
    }

    [Theory]
    [InlineData(UninstallerType.Nsis, "start start end end")]
    [InlineData(UninstallerType.Msiexec, "start end start end")]
    public async Task QuietRunsOverlapUpToTheLimit_ButMsiexecRunsNever(UninstallerType kind, string expected)
    {
        var log = Path.Combine(Sandbox.Dir("bulk"), $"overlap-{kind}.log");
        // Each script logs start, sleeps half a second, then logs end. With a limit of 2, two Nsis
        // runs interleave as "start start end end", while the Msiexec runs come out strictly one
        // after the other.
        var body = $"echo start >> '{log}'\nsleep 0.5\necho end >> '{log}'";
        var apps = new List<ApplicationUninstallerEntry> { ScriptApp($"A{kind}", body, true, kind), ScriptApp($"B{kind}", body, true, kind) };
        var task = new BulkUninstallTask(apps, preferQuiet: true) { MaxConcurrentQuiet = 2 };

        await task.ExecuteAsync(CancellationToken.None);

        Assert.Equal(expected, string.Join(" ", File.ReadAllLines(log)));
    }
}
