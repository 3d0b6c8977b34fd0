using Microsoft.Win32;
using AlvaRel.Core.Models;

namespace AlvaRel.Core.Tweaks;

/// <summary>
/// The built-in debloat tweaks. Each one is a machine policy value: applying writes it, reverting
/// deletes it, and IsApplied says whether it is currently set.
/// </summary>
public static class WindowsTweaks
{
    /// <summary>
    /// Builds a fresh list on every call, so IsApplied always reflects the registry as it is now.
    /// </summary>
    public static List<DebloatTweak> GetDefaultTweaks()
    {
        return new List<DebloatTweak>
        {
            PolicyTweak("telemetry", "Telemetriyi Kapat", "Gizlilik",
                "Windows tanılama ve kullanım verilerinin Microsoft'a gönderilmesini engeller.",
                @"SOFTWARE\Policies\Microsoft\Windows\DataCollection", "AllowTelemetry", 0),
            PolicyTweak("cortana", "Cortana'yı Devre Dışı Bırak", "Arama",
                "Cortana asistanını ve arama kutusundaki çevrimiçi önerilerini kapatır.",
                @"SOFTWARE\Policies\Microsoft\Windows\Windows Search", "AllowCortana", 0),
            PolicyTweak("suggestions", "Sponsorlu Uygulama Önerilerini Engelle", "Reklam",
                "Başlat menüsüne sponsorlu uygulamaların ve tüketici önerilerinin otomatik yüklenmesini engeller.",
                @"SOFTWARE\Policies\Microsoft\Windows\CloudContent", "DisableWindowsConsumerFeatures", 1),
            PolicyTweak("backgroundapps", "Arka Plan Uygulamalarını Kapat", "Performans",
                "Mağaza uygulamalarının arka planda çalışmasını engeller (2 = zorla reddet).",
                @"SOFTWARE\Policies\Microsoft\Windows\AppPrivacy", "LetAppsRunInBackground", 2),
        };
    }

    /// <summary>
    /// A tweak that sets one DWORD under HKLM; it counts as applied only while the value holds
    /// exactly that number.
    /// </summary>
    private static DebloatTweak PolicyTweak(string id, string title, string category, string description, string keyPath, string valueName, int value)
    {
        bool isApplied = false;
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(keyPath);
            isApplied = key?.GetValue(valueName) is int current && current == value;
        }
        catch { }

        return new DebloatTweak
        {
            Id = id,
            Title = title,
            Category = category,
            Description = description,
            IsApplied = isApplied,
            ApplyAction = () =>
            {
                using var key = Registry.LocalMachine.CreateSubKey(keyPath);
                key.SetValue(valueName, value, RegistryValueKind.DWord);
            },
            RevertAction = () =>
            {
                using var key = Registry.LocalMachine.OpenSubKey(keyPath, writable: true);
                key?.DeleteValue(valueName, throwOnMissingValue: false);
            }
        };
    }
}
