/*
 * Gathers everything Windows starts at logon or boot into one list of StartupEntry, and writes an
 * enabled or disabled state back for a single entry. Registry Run and RunOnce keys, the two
 * Startup folders, task XML under System32\Tasks and service keys are each read by a separate
 * method that swallows its own errors, so one unreadable source leaves the rest of the list
 * intact. ToggleStartupEntry depends on the Location, Name and ServiceName values those readers
 * fill in. ApprovedLocation therefore parses the Location strings built here, and the two formats
 * must stay in step.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using AlvaRel.Core.Models;

namespace AlvaRel.Core.Startup;

/// <summary>
/// Lists what starts with Windows (Run/RunOnce keys, Startup folders, logon and boot tasks,
/// automatic services) and switches entries on or off the way Task Manager does.
/// </summary>
public static class StartupManager
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunOnceKey = @"Software\Microsoft\Windows\CurrentVersion\RunOnce";
    /// <summary>
    /// The trailing backslash lets the names Run, Run32 and StartupFolder be appended directly.
    /// </summary>
    private const string ApprovedKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\";
    private const string ServicesKey = @"SYSTEM\CurrentControlSet\Services";
    /// <summary>
    /// A Location starting with this marks a 32-bit Run entry; ApprovedLocation relies on that
    /// prefix.
    /// </summary>
    private const string Wow64Prefix = @"HKLM\SOFTWARE\WOW6432Node";

    public static List<StartupEntry> GetAllStartupEntries()
    {
        var result = new List<StartupEntry>();
        // In the 32-bit view, Software\Microsoft\...\Run resolves to the WOW6432Node copy on
        // 64-bit Windows.
        var hklm32 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);

        // A null approval name, used for RunOnce, means no StartupApproved key is read, so those
        // entries always count as enabled.
        ReadRunKey(Registry.CurrentUser, RunKey, @"HKCU\" + RunKey, StartupType.RegistryRun, "Run", result);
        ReadRunKey(Registry.CurrentUser, RunOnceKey, @"HKCU\" + RunOnceKey, StartupType.RegistryRunOnce, null, result);
        ReadRunKey(Registry.LocalMachine, RunKey, @"HKLM\" + RunKey, StartupType.RegistryRun, "Run", result);
        ReadRunKey(Registry.LocalMachine, RunOnceKey, @"HKLM\" + RunOnceKey, StartupType.RegistryRunOnce, null, result);
        // The 32-bit view reads SOFTWARE\WOW6432Node; Explorer keeps its approvals under Run32.
        ReadRunKey(hklm32, RunKey, Wow64Prefix + RunKey.Substring("Software".Length), StartupType.RegistryRun, "Run32", result);
        // Substring drops the leading "Software", giving
        // "HKLM\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\RunOnce".
        ReadRunKey(hklm32, RunOnceKey, Wow64Prefix + RunOnceKey.Substring("Software".Length), StartupType.RegistryRunOnce, null, result);

        // Each folder's approvals live under the matching hive: the user folder under HKCU and the
        // common folder under HKLM. ApprovedLocation makes the same choice when writing.
        ReadStartupFolder(Environment.GetFolderPath(Environment.SpecialFolder.Startup), Registry.CurrentUser, result);
        ReadStartupFolder(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup), Registry.LocalMachine, result);
        ReadScheduledTasks(result);
        ReadAutomaticServices(result);
        return result;
    }

    /// <summary>
    /// Returns whether the new state was written: the StartupApproved data for Run keys and
    /// Startup folders, schtasks for tasks, the Start value for services. RunOnce entries run only
    /// once and cannot be switched.
    /// </summary>
    public static bool ToggleStartupEntry(StartupEntry entry, bool enable)
    {
        try
        {
            switch (entry.Type)
            {
                case StartupType.RegistryRun:
                case StartupType.StartupFolder:
                    var (root, subKey, valueName) = ApprovedLocation(entry);
                    // CreateSubKey also creates the StartupApproved key when nothing has been
                    // recorded there yet. A write to HKLM that is refused throws and ends in the
                    // catch, which returns false.
                    using (var key = root.CreateSubKey(subKey))
                    {
                        // 12 bytes as Explorer writes them: 2 enabled, 3 disabled, then a timestamp.
                        var data = new byte[12];
                        data[0] = (byte)(enable ? 2 : 3);
                        // Enabling leaves bytes 4 to 11 zero. Disabling fills them with the 8-byte
                        // FILETIME, which exactly fills the 12-byte array.
                        if (!enable) BitConverter.GetBytes(DateTime.UtcNow.ToFileTimeUtc()).CopyTo(data, 4);
                        key.SetValue(valueName, data, RegistryValueKind.Binary);
                    }
                    return true;
                case StartupType.TaskScheduler:
                    // ArgumentList passes each item as its own argument, so a task path containing
                    // spaces reaches /TN intact.
                    var psi = new ProcessStartInfo("schtasks.exe") { CreateNoWindow = true, UseShellExecute = false };
                    foreach (var arg in new[] { "/Change", "/TN", entry.Location, enable ? "/ENABLE" : "/DISABLE" })
                        psi.ArgumentList.Add(arg);
                    using (var p = Process.Start(psi))
                    {
                        // Returns false if schtasks could not start, ran longer than five seconds,
                        // or exited with a nonzero code.
                        return p != null && p.WaitForExit(5000) && p.ExitCode == 0;
                    }
                case StartupType.Service:
                    // ServiceName is set only by ReadAutomaticServices, which matches the Service
                    // type.
                    using (var key = Registry.LocalMachine.OpenSubKey(ServicesKey + "\\" + entry.ServiceName, writable: true))
                    {
                        if (key == null) return false;
                        // 2 is automatic start, 4 is disabled.
                        key.SetValue("Start", enable ? 2 : 4, RegistryValueKind.DWord);
                    }
                    return true;
                default:
                    return false;
            }
        }
        catch
        {
            // Any failure, such as denied registry access, reports the state as not written.
            return false;
        }
    }

    private static void ReadRunKey(RegistryKey root, string subKey, string location, StartupType type, string? approvedName, List<StartupEntry> result)
    {
        try
        {
            using var key = root.OpenSubKey(subKey);
            // A missing key simply contributes no entries.
            if (key == null) return;
            // Run32 approvals sit in the 64-bit view, beside Run, not under WOW6432Node.
            var approvedRoot = approvedName == "Run32" ? Registry.LocalMachine : root;
            using var approved = approvedName == null ? null : approvedRoot.OpenSubKey(ApprovedKey + approvedName);
            foreach (var name in key.GetValueNames())
            {
                // The data is null when no approval value exists or it is not binary; IsApproved
                // then treats the entry as enabled.
                var data = approved?.GetValue(name) as byte[];
                result.Add(new StartupEntry
                {
                    Name = name,
                    Type = type,
                    Command = key.GetValue(name)?.ToString() ?? string.Empty,
                    Location = location,
                    StartupApprovedBinary = data,
                    IsEnabled = IsApproved(data),
                });
            }
        }
        catch { }
    }

    private static void ReadStartupFolder(string folder, RegistryKey approvedRoot, List<StartupEntry> result)
    {
        // GetFolderPath returns an empty string when the folder is not defined for this user.
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return;
        try
        {
            using var approved = approvedRoot.OpenSubKey(ApprovedKey + "StartupFolder");
            foreach (var file in Directory.GetFiles(folder))
            {
                var fileName = Path.GetFileName(file);
                // desktop.ini holds Explorer's settings for the folder and is not something that
                // starts.
                if (fileName.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)) continue;
                // Approvals for Startup folder items are keyed by file name, for example
                // "Tool.lnk".
                var data = approved?.GetValue(fileName) as byte[];
                result.Add(new StartupEntry
                {
                    Name = fileName,
                    Type = StartupType.StartupFolder,
                    Command = file,
                    Location = folder,
                    StartupApprovedBinary = data,
                    IsEnabled = IsApproved(data),
                });
            }
        }
        catch { }
    }

    /// <summary>
    /// Reads the task definitions under System32\Tasks and keeps those with a logon or boot
    /// trigger; the task's path relative to that folder is its name for schtasks.
    /// </summary>
    private static void ReadScheduledTasks(List<StartupEntry> result)
    {
        try
        {
            string taskDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "Tasks");
            if (!Directory.Exists(taskDir)) return;
            foreach (var file in Directory.GetFiles(taskDir, "*", SearchOption.AllDirectories))
            {
                // Each task file has its own try, so one unreadable definition skips only itself.
                try
                {
                    string xml = File.ReadAllText(file);
                    // Matching only the opening of the element accepts both "<LogonTrigger>" and a
                    // tag carrying attributes.
                    if (!xml.Contains("<LogonTrigger", StringComparison.Ordinal) && !xml.Contains("<BootTrigger", StringComparison.Ordinal)) continue;
                    // For example, Tasks\Vendor\Updater becomes "\Vendor\Updater", the form that
                    // schtasks /TN takes.
                    string taskPath = file.Substring(taskDir.Length).Replace('/', '\\');
                    if (!taskPath.StartsWith("\\")) taskPath = "\\" + taskPath;
                    // When Arguments is absent, the trailing space is removed by the Trim below.
                    string command = XmlText(xml, "Command") + " " + XmlText(xml, "Arguments");
                    result.Add(new StartupEntry
                    {
                        Name = Path.GetFileName(file),
                        Type = StartupType.TaskScheduler,
                        Command = Environment.ExpandEnvironmentVariables(command.Trim()),
                        Publisher = XmlText(xml, "Author"),
                        Location = taskPath,
                        // Only the Settings block's Enabled counts; a disabled trigger leaves the task on.
                        IsEnabled = !Regex.IsMatch(xml, @"<Settings>[\s\S]*?<Enabled>false</Enabled>[\s\S]*?</Settings>"),
                    });
                }
                catch { }
            }
        }
        catch { }
    }

    /// <summary>
    /// Win32 services set to start automatically (Start 2), and those disabled (Start 4), so one
    /// switched off here still shows up to be switched back on.
    /// </summary>
    private static void ReadAutomaticServices(List<StartupEntry> result)
    {
        try
        {
            using var services = Registry.LocalMachine.OpenSubKey(ServicesKey);
            if (services == null) return;
            foreach (var name in services.GetSubKeyNames())
            {
                // A per-service try keeps one unreadable key from ending the whole scan.
                try
                {
                    using var svc = services.OpenSubKey(name);
                    // Type 0x10/0x20 are own-process and shared-process services; drivers are left out.
                    if (svc?.GetValue("Start") is not int start || (start != 2 && start != 4)) continue;
                    // The 0x30 mask is nonzero for 0x10 and 0x20, including when other bits are
                    // also set. Kernel and file-system drivers (0x1, 0x2) give zero.
                    if (svc.GetValue("Type") is not int type || (type & 0x30) == 0) continue;
                    result.Add(new StartupEntry
                    {
                        Name = svc.GetValue("DisplayName") as string ?? name,
                        Type = StartupType.Service,
                        Command = svc.GetValue("ImagePath")?.ToString() ?? string.Empty,
                        Location = @"HKLM\" + ServicesKey + "\\" + name,
                        ServiceName = name,
                        IsEnabled = start == 2,
                    });
                }
                catch { }
            }
        }
        catch { }
    }

    /// <summary>
    /// Missing or empty data means no state was ever recorded. Only a first byte of 3 counts as
    /// disabled.
    /// </summary>
    private static bool IsApproved(byte[]? data) => data == null || data.Length == 0 || data[0] != 3;

    private static (RegistryKey Root, string SubKey, string ValueName) ApprovedLocation(StartupEntry entry)
    {
        if (entry.Type == StartupType.StartupFolder)
        {
            // Entries from the user Startup folder fail this comparison and go to HKCU.
            bool common = entry.Location.Equals(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup), StringComparison.OrdinalIgnoreCase);
            return (common ? Registry.LocalMachine : Registry.CurrentUser, ApprovedKey + "StartupFolder", entry.Name);
        }
        // This check has to come before the HKLM test below, because the WOW6432Node prefix also
        // starts with "HKLM".
        if (entry.Location.StartsWith(Wow64Prefix, StringComparison.OrdinalIgnoreCase))
            return (Registry.LocalMachine, ApprovedKey + "Run32", entry.Name);
        // Any other Location, such as "HKCU\Software\...\Run", maps to the current user.
        var root = entry.Location.StartsWith("HKLM", StringComparison.OrdinalIgnoreCase) ? Registry.LocalMachine : Registry.CurrentUser;
        return (root, ApprovedKey + "Run", entry.Name);
    }

    private static string XmlText(string xml, string element)
    {
        // Takes the first element with no attributes and no nested tags, e.g. "<Author>A &amp;
        // B</Author>". HtmlDecode then turns that into "A & B".
        var m = Regex.Match(xml, $@"<{element}>([^<]*)</{element}>");
        return m.Success ? System.Net.WebUtility.HtmlDecode(m.Groups[1].Value) : string.Empty;
    }
}
