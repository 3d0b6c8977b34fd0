/*
 * Runs the Automatizer against scripted setup wizards and checks the window state each wizard
 * leaves behind. Wizard writes a shell script that publishes a window file carrying its own
 * process ID, and AssertClickedThrough reads the final copy of that file. The three tests reach
 * the same wizard in different ways: by process ID on the command line, by an ATTACH message sent
 * over the named pipe to a running daemon, and through a bulk uninstall task. Tests that leave a
 * daemon running send SHUTDOWN at the end.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Text.Json;
using AlvaRel.Core.Bulk;
using AlvaRel.Core.Models;

namespace AlvaRel.Tests;

/// <summary>
/// Drives the Automatizer against stand-in wizard windows: each wizard is a script that shows a
/// window file on the stand-in desktop and exits once its Next button was pressed.
/// </summary>
public class AutomatizerTests
{
    private const string Automatizer = "AlvaRel.Automatizer/AlvaRel.Automatizer";

    /// <summary>
    /// Writes the wizard script; when it ends it leaves its window's last state in result.json.
    /// </summary>
    private static (string Script, string Result) Wizard(string name)
    {
        var dir = Sandbox.Dir("wizards", name);
        var result = Path.Combine(dir, "result.json");
        // With the $$ prefix only {{...}} are C# holes, so a bare $$ stays the shell's own PID,
        // which names the window file and fills ProcessId. The loop polls 200 times at 0.1 s,
        // about 20 seconds. It stops once any InvokeCount is nonzero and moves the window file to
        // result.json, which also takes the window off the desktop.
        var script = Sandbox.Script(Path.Combine(dir, "setup.exe"), $$"""
            W="$FLAUI_STANDIN_DESKTOP/{{name}}-$$.json"
            cat > "$W" <<JSON
            { "ProcessId": $$, "Name": "{{name}} Setup", "Controls": [
              { "ControlType": "CheckBox", "Name": "Install toolbar", "IsChecked": true },
              { "ControlType": "RadioButton", "Name": "Restart later", "IsChecked": false },
              { "ControlType": "Button", "Name": "Cancel", "AutomationId": "2" },
              { "ControlType": "Button", "Name": "Next", "AutomationId": "1" } ] }
            JSON
            for i in $(seq 1 200); do
              if grep -q '"InvokeCount": [1-9]' "$W"; then mv "$W" '{{result}}'; exit 0; fi
              sleep 0.1
            done
            exit 1
            """);
        return (script, result);
    }

    /// <summary>
    /// Indexes follow the control order in the wizard's JSON. The checkbox must end unchecked, the
    /// radio button checked, Cancel never invoked (a missing InvokeCount counts as zero) and Next
    /// invoked at least once.
    /// </summary>
    private static void AssertClickedThrough(string result)
    {
        var controls = JsonDocument.Parse(File.ReadAllText(result)).RootElement.GetProperty("Controls").EnumerateArray().ToList();
        Assert.False(controls[0].GetProperty("IsChecked").GetBoolean());
        Assert.True(controls[1].GetProperty("IsChecked").GetBoolean());
        Assert.False(controls[2].TryGetProperty("InvokeCount", out var cancel) && cancel.GetInt32() > 0);
        Assert.True(controls[3].GetProperty("InvokeCount").GetInt32() >= 1);
    }

    private static void Send(string message)
    {
        // Connect waits up to 10 seconds for a pipe server. The writer is disposed first, which
        // flushes the line.
        using var pipe = new NamedPipeClientStream(".", "AlvaRelDaemon", PipeDirection.Out);
        pipe.Connect(10000);
        using var writer = new StreamWriter(pipe);
        writer.WriteLine(message);
    }

    [Fact]
    public void PidMode_ClicksThroughUntilTheProcessExits()
    {
        var (script, result) = Wizard("Pidmode");
        using var wizard = Process.Start(script)!;

        // Passes an empty first argument and the wizard's PID. The run must end on its own with
        // exit code 0.
        var (code, output) = Sandbox.Run(Automatizer, "", wizard.Id.ToString());

        Assert.Equal(0, code);
        Assert.True(wizard.WaitForExit(5000));
        Assert.Equal(0, wizard.ExitCode);
        Assert.Contains("Buton tıklandı: 'Next'", output);
        AssertClickedThrough(result);
    }

    [Fact]
    public void Daemon_AttachesOverThePipeAndStopsOnShutdown()
    {
        var (script, result) = Wizard("Daemon");
        using var daemon = Sandbox.Start(Automatizer, "/d");
        using var wizard = Process.Start(script)!;

        Send($"ATTACH:{wizard.Id}");

        Assert.True(wizard.WaitForExit(15000));
        Assert.Equal(0, wizard.ExitCode);
        AssertClickedThrough(result);
        Send("SHUTDOWN");
        Assert.True(daemon.WaitForExit(10000));
        Assert.Contains($"[IPC] Takip edilecek PID alındı: {wizard.Id}", daemon.StandardOutput.ReadToEnd());
    }

    [Fact]
    public async Task BulkTask_StartsTheDaemonAndAttachesInteractiveUninstallers()
    {
        var (script, result) = Wizard("Bulk");
        var app = new ApplicationUninstallerEntry { DisplayName = "Wizardly", UninstallString = $"\"{script}\"" };
        var task = new BulkUninstallTask(new List<ApplicationUninstallerEntry> { app }, preferQuiet: true) { EnableAutomatizer = true };

        try
        {
            await task.ExecuteAsync(CancellationToken.None);
        }
        finally
        {
            // Sent in finally, so the daemon is asked to stop even when ExecuteAsync throws.
            Send("SHUTDOWN");
        }

        Assert.Equal(BulkStatus.Succeeded, task.Items[0].Status);
        AssertClickedThrough(result);
    }
}
