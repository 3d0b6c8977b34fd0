using System;
using System.Collections.Generic;
using System.IO;

namespace AlvaRel.Core.Junk;

/// <summary>
/// Tabii koruneması gereken sistem yolları ve klasörlerinin kara listesi.
/// Otonom temizlik ve tarama motoru bu listeyi kullanarak sistemin çökmesini önler.
/// GERÇEK SİSTEMDE ÇALIŞABİLME GARANTİSİ İÇİN BU SINIF HAYATİ ÖNEM TAŞIR.
/// </summary>
public static class SafetyBlacklist
{
    /// <summary>
    /// Exact-match set of full paths with any trailing backslash trimmed. Only the listed folder
    /// itself is protected here, not what lies beneath it.
    /// </summary>
    private static readonly HashSet<string> BlacklistedDirs = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Every entry ends with a separator, so a prefix match protects the whole subtree without also
    /// catching sibling folders that share a leading name.
    /// </summary>
    private static readonly List<string> ProtectedPrefixes = new();
    private static readonly HashSet<string> BlacklistedRegPaths = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Matched against the last path segment only, wherever it sits. So any folder named "temp" or
    /// "local" is refused, even deep inside an install folder.
    /// </summary>
    private static readonly HashSet<string> ProtectedNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "windows", "system32", "syswow64", "winsxs", "microsoft", "windows nt",
        "windows defender", "windows security", "internet explorer", "microsoft.net",
        "windowspowershell", "dotnet", "common files", "desktop", "downloads", "documents",
        "pictures", "music", "videos", "appdata", "locallow", "roaming", "local", "temp",
        "system volume information", "$recycle.bin", "recovery", "boot", "perflogs",
        "windowsapps", "package cache", "onedrive"
    };

    private static readonly string DynamicUsersRoot;
    private static readonly string UserProfileDir;

    static SafetyBlacklist()
    {
        var winDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        AddDir(winDir);
        // The Windows folder is both an exact entry and a prefix, so nothing under it is ever
        // reported as safe.
        AddPrefix(winDir);
        AddDir(Environment.GetFolderPath(Environment.SpecialFolder.System));
        AddDir(Environment.GetFolderPath(Environment.SpecialFolder.SystemX86));

        var progFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        AddDir(progFiles);
        if (!string.IsNullOrEmpty(progFiles))
        {
            AddPrefix(Path.Combine(progFiles, "WindowsApps"));
            AddDir(Path.Combine(progFiles, "Common Files"));
        }

        var progFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        // On 32-bit systems both special folders can resolve to the same path. Skipping the
        // duplicate keeps the lists free of repeats.
        if (!string.IsNullOrEmpty(progFilesX86) && !progFilesX86.Equals(progFiles, StringComparison.OrdinalIgnoreCase))
        {
            AddDir(progFilesX86);
            AddPrefix(Path.Combine(progFilesX86, "WindowsApps"));
            AddDir(Path.Combine(progFilesX86, "Common Files"));
        }

        UserProfileDir = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        AddDir(UserProfileDir);

        var usersRoot = Path.GetDirectoryName(UserProfileDir);
        // The parent of the profile folder is taken as the users root, so a relocated profile root
        // is still covered. The fixed fallback is used only when no parent can be derived.
        DynamicUsersRoot = !string.IsNullOrWhiteSpace(usersRoot) ? usersRoot : @"C:\Users";
        AddDir(DynamicUsersRoot);

        AddDir(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));
        AddDir(Environment.GetFolderPath(Environment.SpecialFolder.Desktop));
        AddDir(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory));

        AddDir(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
        AddDir(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
        AddDir(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));

        // Package Cache — Windows Installer'ın kesinlikle dokunulmaması gereken gizli deposu
        var commonData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        if (!string.IsNullOrEmpty(commonData))
            AddPrefix(Path.Combine(commonData, "Package Cache"));

        // OneDrive (Dinamik)
        foreach (var odEnvVar in new[] { "OneDrive", "OneDriveConsumer", "OneDriveCommercial" })
        {
            var path = Environment.GetEnvironmentVariable(odEnvVar);
            // Only variables that point at an existing folder are added. The localized and English
            // subfolder names are both listed because either may exist.
            if (!string.IsNullOrWhiteSpace(path) && Directory.Exists(path))
            {
                AddDir(path);
                AddDir(Path.Combine(path, "Documents"));
                AddDir(Path.Combine(path, "Masaüstü"));
                AddDir(Path.Combine(path, "Desktop"));
                AddDir(Path.Combine(path, "Resimler"));
                AddDir(Path.Combine(path, "Pictures"));
            }
        }
        // Fiziksel Sürücülerin Kökleri (ör. C:\, D:\ vs. kök silinmesini ESAS engelleyen kural)
        try
        {
            // Drive roots are also caught later by the null-parent test. Listing them here still
            // gives an exact match before any other check runs.
            foreach (var drive in DriveInfo.GetDrives())
            {
                AddDir(drive.RootDirectory.FullName);
            }
        }
        catch { /* Bilgi alınamıyorsa atla */ }

        // --- Yasaklı Kayıt Defteri Anahtarları ---
        BlacklistedRegPaths.Add(@"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion");
        BlacklistedRegPaths.Add(@"HKLM\SOFTWARE\Microsoft\Windows NT");
        BlacklistedRegPaths.Add(@"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion");
        BlacklistedRegPaths.Add(@"HKLM\SYSTEM\CurrentControlSet");
        BlacklistedRegPaths.Add(@"HKLM\SYSTEM\CurrentControlSet\Services");
        BlacklistedRegPaths.Add(@"HKLM\SYSTEM");
        BlacklistedRegPaths.Add(@"HKLM\SOFTWARE\Microsoft");
        BlacklistedRegPaths.Add(@"HKLM\SOFTWARE\Classes");
        BlacklistedRegPaths.Add(@"HKLM\SOFTWARE\Policies");
        BlacklistedRegPaths.Add(@"HKLM\SOFTWARE\Policies\Microsoft");
        BlacklistedRegPaths.Add(@"HKLM\SOFTWARE\Policies\Microsoft\Windows");

        BlacklistedRegPaths.Add(@"HKCU\SOFTWARE\Microsoft");
        BlacklistedRegPaths.Add(@"HKCU\SOFTWARE\Microsoft\Windows");
        BlacklistedRegPaths.Add(@"HKCU\SOFTWARE\Microsoft\Windows\CurrentVersion");
        BlacklistedRegPaths.Add(@"HKCU\SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer");
        BlacklistedRegPaths.Add(@"HKCU\SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\Shell Folders");
        BlacklistedRegPaths.Add(@"HKCU\SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\User Shell Folders");
        BlacklistedRegPaths.Add(@"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer");
        BlacklistedRegPaths.Add(@"HKCU\SOFTWARE\Policies");

        // Autorun & Boot anahtarları
        BlacklistedRegPaths.Add(@"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Run");
        BlacklistedRegPaths.Add(@"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce");
        BlacklistedRegPaths.Add(@"HKCU\SOFTWARE\Microsoft\Windows\CurrentVersion\Run");
        BlacklistedRegPaths.Add(@"HKCU\SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce");
        BlacklistedRegPaths.Add(@"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths");
        BlacklistedRegPaths.Add(@"HKCU\SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths");
        BlacklistedRegPaths.Add(@"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Schedule\TaskCache");
        BlacklistedRegPaths.Add(@"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Schedule\TaskCache\Tree");

        // Shell Extensions, AppHelp, ShellExecute Hooks
        BlacklistedRegPaths.Add(@"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Shell Extensions");
        BlacklistedRegPaths.Add(@"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Shell Extensions\Approved");
        BlacklistedRegPaths.Add(@"HKLM\SOFTWARE\RegisteredApplications");
        BlacklistedRegPaths.Add(@"HKCU\SOFTWARE\RegisteredApplications");
        BlacklistedRegPaths.Add(@"HKCR\*\shellex\ContextMenuHandlers");
        BlacklistedRegPaths.Add(@"HKCR\Directory\shellex\ContextMenuHandlers");

        // Ortak Nesne Kütüphanesi
        BlacklistedRegPaths.Add(@"HKCR\CLSID");
        BlacklistedRegPaths.Add(@"HKLM\SOFTWARE\Classes\CLSID");
        BlacklistedRegPaths.Add(@"HKCU\SOFTWARE\Classes\CLSID");

        // WOW6432Node (32-bit Windows)
        BlacklistedRegPaths.Add(@"HKLM\SOFTWARE\WOW6432Node\Microsoft");
        BlacklistedRegPaths.Add(@"HKLM\SOFTWARE\WOW6432Node\Microsoft\Windows");
        BlacklistedRegPaths.Add(@"HKLM\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion");
    }

    private static void AddDir(string? path)
    {
        if (!string.IsNullOrWhiteSpace(path))
        {
            // A path that GetFullPath rejects is skipped rather than aborting the static
            // constructor. If the constructor threw, every later call would fail with a
            // type-initialization error.
            try { BlacklistedDirs.Add(Path.GetFullPath(path).TrimEnd('\\')); } catch { }
        }
    }

    private static void AddPrefix(string? path)
    {
        if (!string.IsNullOrWhiteSpace(path))
        {
            try
            {
                // A trailing separator is appended after trimming. For example, "C:\Windows\" and
                // "C:\Windows" both become "C:\Windows\".
                var full = Path.GetFullPath(path).TrimEnd('\\') + Path.DirectorySeparatorChar;
                if (!ProtectedPrefixes.Contains(full))
                    ProtectedPrefixes.Add(full);
            }
            catch { }
        }
    }

    /// <summary>
    /// Verilen dizinin ya da onun üst objelerinin silinmesinin kesin olarak engellenmesi gerekip gerekmediğini döner.
    /// </summary>
    public static bool IsDangerousDirectory(string? path)
    {
        // Empty input counts as dangerous, so a caller holding no path never proceeds to delete.
        if (string.IsNullOrWhiteSpace(path))
            return true;

        try
        {
            // Trimming only backslashes makes "C:\" become "C:". That matches the trimmed drive
            // entries in the exact-match set.
            var fullPath = Path.GetFullPath(path).TrimEnd('\\');

            // 1. Doğrudan statik kara liste (Tam eşleşme)
            if (BlacklistedDirs.Contains(fullPath))
                return true;

            // 2. Prefix Kontrolü (Örn. System32\xyz veya WindowsApps\abc)
            // Ayırıcı (\) dahil prefix tabanlı arama yapıyoruz, "DownloadsOLD" gibi bir klasör "Downloads" ile karışmaz.
            var checkPath = fullPath + Path.DirectorySeparatorChar;
            // The separator added to checkPath lets the prefix folder itself match as well. For
            // example, "C:\Windows" becomes "C:\Windows\", which starts with the stored prefix.
            foreach (var prefix in ProtectedPrefixes)
            {
                if (checkPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            // 2.5 Kullanıcı tarafından manuel olarak dışlanan yol kontrolü
            if (ExclusionManager.IsExcluded(fullPath))
                return true;

            // 3. Dinamik klasör tespiti isim tabanlı:
            var dirName = Path.GetFileName(fullPath);
            if (ProtectedNames.Contains(dirName))
                return true;

            // 4. Eğer doğrudan C:\ barındıran veya parent'ı "Users" olan kök benzeri veya profil klasörlerini koru
            var dirInfo = new DirectoryInfo(fullPath);
            // DirectoryInfo on "C:" resolves relative to the current directory on that drive, so
            // this root test is not the only guard. The drive entries in the exact-match set catch
            // roots first.
            if (dirInfo.Parent == null) // Yani path = "C:\" gibi bir kök dizin
                return true;

            // This protects every direct child of the users root, meaning any user's profile
            // folder, not just the current one.
            if (dirInfo.Parent.FullName.Equals(DynamicUsersRoot, StringComparison.OrdinalIgnoreCase))
                return true; // C:\Users altındaki herhangi bir kullanıcı klasörü kök dizindir

            if (fullPath.Equals(UserProfileDir, StringComparison.OrdinalIgnoreCase))
                return true; // Profil kök dizini

            // Reached only after every check above passes. Any exception is treated as dangerous
            // by the catch below.
            return false;
        }
        catch
        {
            // Exception (ör: UNC kısıtlaması) olursa Fail-Safe ile silmeyi engelle.
            return true;
        }
    }

    /// <summary>
    /// Verilen kayıt defteri dalının silinmesi güvenli değilse true döndürür.
    /// Registry silme eylemlerinde çok daha agresif bir filtreleme gerektirir.
    /// </summary>
    public static bool IsDangerousRegistryPath(string? regPath)
    {
        // Empty input is refused for the same reason as with directories.
        if (string.IsNullOrWhiteSpace(regPath))
            return true;

        // Slash'leri backslash yap, sona ek gerekiyorsa sil.
        var normalized = regPath.Replace("/", "\\").TrimEnd('\\');

        // HKLM_32 arandı ve HKLM\SOFTWARE e çevrildiyse WOW6432Node ekle
        if (normalized.StartsWith("HKLM_32\\Software", StringComparison.OrdinalIgnoreCase))
        {
            // This maps the 32-bit view onto the real WOW6432Node path, so a redirected key is
            // compared against the WOW6432Node entries. For example, "HKLM_32\Software\X" becomes
            // "HKLM\SOFTWARE\WOW6432Node\X".
            normalized = "HKLM\\SOFTWARE\\WOW6432Node" + normalized.Substring("HKLM_32\\Software".Length);
        }
        else if (normalized.StartsWith("HKLM_32\\", StringComparison.OrdinalIgnoreCase))
        {
            normalized = "HKLM\\" + normalized.Substring("HKLM_32\\".Length);
        }

        if (ExclusionManager.IsExcluded(normalized))
            return true; // Manuel olarak korunmuş kayıt defteri anahtarı

        // 1. Tam eşleşme (Case Insensitive)
        foreach (var blocked in BlacklistedRegPaths)
        {
            // Only exact matches are blocked, so a subkey of a listed key such as
            // "...\Run\SomeApp" still passes.
            if (normalized.Equals(blocked, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        // 2. Sadece "HKCU\Software" veya "HKLM\Software" gibi çok üst bir düzeyi doğrudan silmek yok.
        int backslashCount = 0;
        for (int i = 0; i < normalized.Length; i++)
            if (normalized[i] == '\\') backslashCount++;

        // A hive alone or a hive plus one segment has at most one backslash. For example,
        // "HKCU\Software" has one and is refused, while "HKCU\Software\Vendor" has two and is
        // allowed. The direct children of HKLM\SYSTEM (the control sets, Setup, Select) and the
        // 32-bit software root WOW6432Node are as vital, so with two backslashes they are refused too.
        if (backslashCount <= 1)
            return true; // Sadece hive'ın doğrudan kendisi
        if (backslashCount == 2 && (normalized.StartsWith(@"HKLM\SYSTEM\", StringComparison.OrdinalIgnoreCase) ||
            normalized.EndsWith(@"\WOW6432Node", StringComparison.OrdinalIgnoreCase)))
            return true;

        // Geriye kalan her şey potansiyel silinir.
        return false;
    }
}
