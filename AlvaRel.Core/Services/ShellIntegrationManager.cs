using Microsoft.Win32;

namespace AlvaRel.Core.Services;

/// <summary>
/// Adds or removes the Explorer context-menu verb that opens the force-delete window for a
/// folder, an .exe file or a .lnk shortcut; it is registered per user under HKCU\Software\Classes.
/// </summary>
public static class ShellIntegrationManager
{
    private const string VerbName = "AlvaRelForceDelete";
    private const string VerbTitle = "💥 LD ile Güçlü Kaldır";
    private static readonly string[] TargetClasses = { "Directory", "exefile", "lnkfile" };

    private static string VerbKey(string cls) => $@"Software\Classes\{cls}\shell\{VerbName}";

    /// <summary>
    /// The verb runs "exePath" "%1", so the app receives the clicked item as its argument.
    /// </summary>
    public static bool Register(string exePath)
    {
        if (string.IsNullOrWhiteSpace(exePath)) return false;
        try
        {
            foreach (var cls in TargetClasses)
            {
                using var verb = Registry.CurrentUser.CreateSubKey(VerbKey(cls));
                verb.SetValue("", VerbTitle);
                verb.SetValue("Icon", exePath);
                using var command = verb.CreateSubKey("command");
                command.SetValue("", $"\"{exePath}\" \"%1\"");
            }
            return true;
        }
        catch
        {
            return false;
        }
    }

    public static bool Unregister()
    {
        try
        {
            foreach (var cls in TargetClasses)
                Registry.CurrentUser.DeleteSubKeyTree(VerbKey(cls), throwOnMissingSubKey: false);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The folder verb's command decides: it is the one every registration writes first.
    /// </summary>
    public static bool IsRegistered()
    {
        try
        {
            using var command = Registry.CurrentUser.OpenSubKey(VerbKey(TargetClasses[0]) + @"\command");
            return command?.GetValue("") is string;
        }
        catch
        {
            return false;
        }
    }
}
