/*
 * Common contract for file, registry and caller-defined junk entries, so they can share one list
 * and be removed through one Delete call. The default members below turn Type and Confidence into
 * Turkish labels and badge colours for display. As default interface members, they can be reached
 * only through an IJunkResult reference.
 */
namespace AlvaRel.Core.Models
{
    public interface IJunkResult
    {
        string EntryName { get; }
        string Path { get; }
        JunkType Type { get; }
        ConfidenceLevel Confidence { get; }
        string Reason { get; }
        bool Selected { get; set; }

        /// <summary>
        /// Each shown implementation catches its own errors and returns false instead of throwing.
        /// </summary>
        bool Delete(string backupDir);

        // Common helper properties for UI
        string TypeDisplay => Type switch
        {
            JunkType.Directory => "📁 Klasör",
            JunkType.File => "📄 Dosya",
            JunkType.RegistryKey => "🔑 Kayıt Anahtarı",
            JunkType.RegistryValue => "🏷\uFE0F Kayıt Değeri",
            JunkType.Service => "⚙\uFE0F Windows Servisi",
            JunkType.ScheduledTask => "⏱\uFE0F Görev Zamanlayıcı",
            JunkType.FirewallRule => "🛡\uFE0F Güvenlik Duvarı",
            JunkType.UserAssist => "📊 UserAssist",
            JunkType.Shortcut => "🔗 Kısayol",
            _ => Type.ToString()
        };

        string ConfidenceDisplay => Confidence switch
        {
            ConfidenceLevel.VeryGood => "Çok Yüksek",
            ConfidenceLevel.Good => "İyi",
            _ => "Orta / Düşük"
        };

        /// <summary>
        /// Green, amber or red text for VeryGood, Good and any other level; the background below
        /// uses matching dark tones.
        /// </summary>
        string ConfidenceBadgeColor => Confidence switch
        {
            ConfidenceLevel.VeryGood => "#34D399",
            ConfidenceLevel.Good => "#FBBF24",
            _ => "#F87171"
        };

        string ConfidenceBadgeBackground => Confidence switch
        {
            ConfidenceLevel.VeryGood => "#064E3B",
            ConfidenceLevel.Good => "#451A03",
            _ => "#450A0A"
        };
    }
}
