using System.Text;
using AlvaRel.Core.Models;

namespace AlvaRel.Core.Services;

/// <summary>
/// Builds a batch script that reinstalls the user's desktop applications with winget on another
/// machine.
/// </summary>
public static class WingetService
{
    /// <summary>
    /// One winget install line per registered desktop app, matched by its exact name. System
    /// components, updates, orphans, Store and Steam apps and tweak entries are left out.
    /// </summary>
    public static string GenerateWingetExportScript(List<ApplicationUninstallerEntry> entries)
    {
        var names = entries
            .Where(e => e.IsRegistered && !e.SystemComponent && !e.IsUpdate && !e.IsOrphaned)
            .Where(e => e.UninstallerKind != UninstallerType.StoreApp && e.UninstallerKind != UninstallerType.Steam)
            .Where(e => !e.UninstallString.StartsWith("alvarel://", StringComparison.OrdinalIgnoreCase))
            // Quotes cannot be escaped inside a batch argument, and % must be doubled.
            .Select(e => e.DisplayName.Replace("\"", "").Replace("%", "%%").Trim())
            .Where(n => n.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase);

        var sb = new StringBuilder();
        sb.AppendLine("@echo off");
        sb.AppendLine($"REM LD Uninstaller - Winget toplu kurulum betiği ({DateTime.Now:yyyy-MM-dd})");
        sb.AppendLine("REM Bu betik, listelenen yazılımları winget ile yeniden kurar.");
        sb.AppendLine("chcp 65001 > nul");
        foreach (var name in names)
        {
            sb.AppendLine($"winget install --name \"{name}\" --exact --silent --accept-package-agreements --accept-source-agreements");
        }
        sb.AppendLine("echo Kurulum tamamlandı.");
        sb.AppendLine("pause");
        return sb.ToString();
    }
}
