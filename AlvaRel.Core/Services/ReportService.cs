/*
 * Builds a self-contained dark-themed HTML report of uninstalled applications and cleaned
 * leftovers and writes it to a timestamped file under the local application data folder.
 * ReportsDirectory supplies the folder, GenerateHtmlReport assembles the page in a StringBuilder
 * and writes it as UTF-8, and Html encodes every dynamic value placed in the markup. An empty
 * returned path means the report was not written.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using AlvaRel.Core.Models;

namespace AlvaRel.Core.Services;

/// <summary>
/// Static, with no stored state.
/// </summary>
public static class ReportService
{
    /// <summary>
    /// Dizin yolu: %LocalAppData%\AlvaRel\Reports
    /// </summary>
    public static string ReportsDirectory
    {
        // Recomputed on every access; nothing is cached.
        get
        {
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(appData, "AlvaRel", "Reports");
        }
    }

    /// <summary>
    /// Kaldırılan uygulamalar ve temizlenen bulgulardan zengin görsel bir HTML raporu oluşturur.
    /// </summary>
    public static string GenerateHtmlReport(
        IEnumerable<ApplicationUninstallerEntry> uninstalledApps,
        IEnumerable<IJunkResult> cleanedJunks,
        string backupFolder)
    {
        try
        {
            // CreateDirectory also creates any missing parent folders.
            if (!Directory.Exists(ReportsDirectory))
            {
                Directory.CreateDirectory(ReportsDirectory);
            }

            // Second resolution: a report made at 14:05:09 gets a name ending in _140509.html, and
            // two reports in the same second share a name, the later overwriting the earlier.
            string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            string filePath = Path.Combine(ReportsDirectory, $"CleanupReport_{timestamp}.html");

            var sb = new StringBuilder();
            sb.AppendLine("<!DOCTYPE html>");
            sb.AppendLine("<html lang=\"tr\">");
            sb.AppendLine("<head>");
            sb.AppendLine("<meta charset=\"UTF-8\" />");
            sb.AppendLine("<title>LD Uninstaller - Kaldırma ve Temizlik Raporu</title>");
            sb.AppendLine("<style>");
            sb.AppendLine("body { font-family: -apple-system, BlinkMacSystemFont, 'Segoe UI', Roboto, sans-serif; background-color: #0F172A; color: #E2E8F0; padding: 30px; margin: 0; }");
            sb.AppendLine(".container { max-width: 900px; margin: 0 auto; background: #1E293B; border-radius: 12px; padding: 25px; box-shadow: 0 10px 25px rgba(0,0,0,0.5); }");
            sb.AppendLine("h1 { color: #38BDF8; margin-top: 0; font-size: 22px; display: flex; align-items: center; gap: 10px; }");
            sb.AppendLine(".meta { color: #94A3B8; font-size: 13px; margin-bottom: 20px; border-bottom: 1px solid #334155; padding-bottom: 12px; }");
            sb.AppendLine(".badge { display: inline-block; padding: 4px 10px; border-radius: 6px; font-size: 12px; font-weight: bold; background: #064E3B; color: #34D399; }");
            sb.AppendLine("table { width: 100%; border-collapse: collapse; margin-top: 15px; font-size: 13px; }");
            sb.AppendLine("th { background-color: #0F172A; color: #94A3B8; text-align: left; padding: 10px; border-bottom: 2px solid #334155; }");
            sb.AppendLine("td { padding: 9px 10px; border-bottom: 1px solid #334155; word-break: break-all; }");
            sb.AppendLine("tr:hover { background-color: #273549; }");
            sb.AppendLine(".footer { margin-top: 25px; font-size: 12px; color: #64748B; text-align: center; }");
            sb.AppendLine("</style>");
            sb.AppendLine("</head>");
            sb.AppendLine("<body>");
            sb.AppendLine("<div class=\"container\">");
            sb.AppendLine("<h1>🛡️ LD Uninstaller - Kaldırma ve Temizlik Raporu</h1>");
            // The shown time is read again from the clock, so it can differ by a second from the
            // file name; the backup folder is encoded like every other value.
            sb.AppendLine($"<div class=\"meta\">İşlem Tarihi: {DateTime.Now:yyyy-MM-dd HH:mm:ss} | Kayıt Defteri Yedek Dizini: <code>{Html(backupFolder)}</code></div>");

            // Kaldırılan Uygulamalar
            sb.AppendLine("<h3>📦 Kaldırılan Yazılımlar</h3>");
            sb.AppendLine("<table>");
            sb.AppendLine("<tr><th>Yazılım Adı</th><th>Yayıncı</th><th>Sürüm</th><th>Kaldırıcı Türü</th></tr>");
            // Null fields become empty cells because Html maps null to an empty string.
            foreach (var app in uninstalledApps)
            {
                sb.AppendLine($"<tr><td><strong>{Html(app.DisplayName)}</strong></td><td>{Html(app.Publisher)}</td><td>{Html(app.DisplayVersion)}</td><td>{Html(app.UninstallerKind)}</td></tr>");
            }
            sb.AppendLine("</table>");

            // Temizlenen Artıklar
            var junksList = cleanedJunks.ToList();
            // The sequence is read once into a list, so the count in the heading and the rows come
            // from the same pass.
            sb.AppendLine($"<h3 style=\"margin-top: 30px;\">🧹 Temizlenen Kalıntılar ve Artıklar ({junksList.Count} Öğe)</h3>");
            // An empty list shows a message instead of an empty table.
            if (junksList.Count > 0)
            {
                sb.AppendLine("<table>");
                sb.AppendLine("<tr><th>Tür</th><th>Güven</th><th>Açıklama</th><th>Yol</th></tr>");
                foreach (var j in junksList)
                {
                    sb.AppendLine($"<tr><td>{Html(j.TypeDisplay)}</td><td><span class=\"badge\">{Html(j.ConfidenceDisplay)}</span></td><td>{Html(j.Reason)}</td><td><code>{Html(j.Path)}</code></td></tr>");
                }
                sb.AppendLine("</table>");
            }
            else
            {
                sb.AppendLine("<p style=\"color: #10B981;\">Kalıntı veya artık bulunamadı, sistem temiz.</p>");
            }

            sb.AppendLine("<div class=\"footer\">LD Uninstaller 2.8.0 • Güvenli ve Derinlemesine Sistem Temizliği</div>");
            sb.AppendLine("</div>");
            sb.AppendLine("</body>");
            sb.AppendLine("</html>");

            // Encoding.UTF8 writes a byte-order mark, and the file is UTF-8 as the meta charset
            // declares.
            File.WriteAllText(filePath, sb.ToString(), Encoding.UTF8);
            return filePath;
        }
        catch
        {
            // Any exception, from folder creation, reading the inputs or writing, yields an empty
            // string instead of a path.
            return string.Empty;
        }
    }

    /// <summary>
    /// Encodes through ToString, so any object can be passed; markup characters are escaped, e.g. a
    /// publisher "A &amp; B" becomes "A &amp;amp; B".
    /// </summary>
    private static string Html(object value)
    {
        return WebUtility.HtmlEncode(value?.ToString() ?? string.Empty);
    }
}
