using System.Runtime.CompilerServices;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AlvaRel.Tests;

/// <summary>
/// Points HOME, TMPDIR and the registry stand-in at a fresh temporary folder before any test
/// runs, so scans and cleanups only ever see the files the tests create.
/// </summary>
internal static class Sandbox
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "alvarel-tests-" + Guid.NewGuid().ToString("N"));
    public static string Home => Path.Combine(Root, "home");

    [ModuleInitializer]
    internal static void Init()
    {
        Environment.SetEnvironmentVariable("HOME", Home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
        Environment.SetEnvironmentVariable("TMPDIR", Dir("tmp"));
        Environment.SetEnvironmentVariable("REGISTRY_STANDIN_DIR", Dir("registry"));
        Environment.SetEnvironmentVariable("FLAUI_STANDIN_DESKTOP", Dir("desktop"));
        // GetFolderPath answers "" for a folder that does not exist, so the profile folders are
        // made up front.
        Directory.CreateDirectory(Path.Combine(Home, ".local", "share"));
        Directory.CreateDirectory(Path.Combine(Home, ".config"));
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(Root, true); } catch { } };
    }

    /// <summary>
    /// Creates (if needed) and returns a folder below the sandbox root.
    /// </summary>
    public static string Dir(params string[] parts) => Directory.CreateDirectory(Path.Combine(new[] { Root }.Concat(parts).ToArray())).FullName;

    /// <summary>
    /// The folder the program treats as %LocalAppData% (~/.local/share here).
    /// </summary>
    /// <summary>
    /// Writes an executable shell script; the uninstallers the tests run are such scripts.
    /// </summary>
    public static string Script(string path, string body)
    {
        File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
        File.SetUnixFileMode(path, (UnixFileMode)0b111_101_101);
        return path;
    }

    /// <summary>
    /// Runs a built program of the solution (e.g. "AlvaRel.CLI/AlvaRel.CLI") from its own
    /// output folder with the sandbox environment, and returns its exit code and output.
    /// </summary>
    public static (int ExitCode, string Output) Run(string project, string stdin, params string[] args)
    {
        using var p = Start(project, args);
        p.StandardInput.Write(stdin);
        p.StandardInput.Close();
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, output);
    }

    public static System.Diagnostics.Process Start(string project, params string[] args)
    {
        var dll = AppContext.BaseDirectory.Replace(Path.Combine("tests", "AlvaRel.Tests"), Path.GetDirectoryName(project)!) + Path.GetFileName(project) + ".dll";
        var psi = new System.Diagnostics.ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardInput = true };
        psi.ArgumentList.Add(dll);
        foreach (var a in args) psi.ArgumentList.Add(a);
        return System.Diagnostics.Process.Start(psi)!;
    }

    public static string LocalAppData => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
}
