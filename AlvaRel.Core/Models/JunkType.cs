namespace AlvaRel.Core.Models;

/// <summary>
/// Kind of leftover item found after an uninstall.
/// </summary>
public enum JunkType
{
    /// <summary>
    /// Kinds of leftover items; the members after FirewallRule are not stored registry or file
    /// items.
    /// </summary>
    RegistryKey,
    RegistryValue,
    Directory,
    File,
    Service,
    ScheduledTask,
    FirewallRule,
    /// <summary>HKCU UserAssist entry.</summary>
    UserAssist,
    /// <summary>.lnk shortcut (Start Menu / Desktop) referencing the app.</summary>
    Shortcut,
}
