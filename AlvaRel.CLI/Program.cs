/*
 * Command-line front end that dispatches its first argument to one of four handlers: list, export,
 * uninstall and debloat. The list, export and uninstall handlers all start with
 * ScanAndEnrichAsync, so each of these commands runs a full discovery and enrichment pass before
 * it does anything else. Options are read by GetArgValue in the /X=value or /X:value form, or by
 * plain flag presence. Each handler returns the process exit code, and Main turns any exception
 * that escapes a handler into exit code 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Xml.Serialization;
using System.Threading;
using System.Threading.Tasks;
using AlvaRel.Core.Models;
using AlvaRel.Core.Discovery;
using AlvaRel.Core.InfoAdders;
using AlvaRel.Core.Junk;
using AlvaRel.Core.Bulk;
using AlvaRel.Core.Tweaks;

namespace AlvaRel.CLI
{
    class Program
    {
        /// <summary>
        /// Returns 0 for help or success and 1 for an unknown command, a handler error or an
        /// exception; the help switches are compared before lowercasing, so "-H" is not treated as
        /// help and instead falls to the unknown-command branch, which prints the error, shows help
        /// and returns 1.
        /// </summary>
        static async Task<int> Main(string[] args)
        {
            Console.OutputEncoding = System.Text.Encoding.UTF8;

            if (args.Length == 0 || args[0] == "-h" || args[0] == "--help" || args[0] == "/?")
            {
                PrintHelp();
                return 0;
            }

            // Lowercasing makes the command names case-insensitive, so "LIST" and "List" both
            // reach the list handler.
            string command = args[0].ToLowerInvariant();

            // Exceptions from any handler, including scan and file I/O failures, end here, and
            // only the message is printed, without the stack trace.
            try
            {
                switch (command)
                {
                    case "list":
                        return await HandleListAsync(args.Skip(1).ToArray());
                    case "export":
                        return await HandleExportAsync(args.Skip(1).ToArray());
                    case "uninstall":
                        return await HandleUninstallAsync(args.Skip(1).ToArray());
                    case "debloat":
                        return HandleDebloat(args.Skip(1).ToArray());
                    default:
                        Console.ForegroundColor = ConsoleColor.Red;
                        Console.WriteLine($"Bilinmeyen komut: {command}");
                        Console.ResetColor();
                        PrintHelp();
                        return 1;
                }
            }
            catch (Exception ex)
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine($"Kritik Hata: {ex.Message}");
                Console.ResetColor();
                return 1;
            }
        }

        private static void PrintHelp()
        {
            Console.WriteLine(@"
LD Uninstaller CLI - Gelişmiş Komut Satırı Yönetim Aracı
Kullanım:
  AlvaRel.CLI.exe list [/F=table|json|xml]
  AlvaRel.CLI.exe export <dosya_yolu> [/F=json|xml|csv]
  AlvaRel.CLI.exe uninstall <hedef|.bcul_dosyası> [/Q] [/U] [/J=VeryGood|Good] [/N]
  AlvaRel.CLI.exe debloat [--list | --apply <tweak_id|all>]

Parametreler:
  /Q             Mümkünse sessiz (Quiet) kaldırıcıları tercih et
  /U             Unattended (Kullanıcıdan onay istemeden yürüt)
  /J=<Level>     Kaldırma sonrası otomatik artık temizleme düzeyi (VeryGood, Good, Questionable)
  /N, --dry-run  Simülasyon modu. Değişiklik yapmadan yapılacakları listeler
  /F=<Format>    Çıktı formatı: table, json, xml, csv
");
        }

        /// <summary>
        /// Sistemi tarayıp ekstra bilgileri (Boyut, Yayıncı, Sertifika) zenginleştirir.
        /// </summary>
        private static async Task<List<ApplicationUninstallerEntry>> ScanAndEnrichAsync()
        {
            // A single stopwatch is restarted between the phases, so each printed time covers only
            // its own phase and not the running total.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            Console.WriteLine("[1/3] Sistem taranıyor (Kayıt Defteri, Store, Steam)...");
            
            var pipeline = new DiscoveryPipeline();
            pipeline.OnProgress += (msg, pct) => {
                Console.WriteLine($"   -> {msg} (%{pct})");
            };

            // The entries are enriched in place by ProcessAll below, and this same list is what
            // every caller prints, exports or matches against.
            var entries = await pipeline.DiscoverAllAsync(true, true, true);
            Console.WriteLine($"[1/3] Keşif tamamlandı ({entries.Count} girdi, {sw.ElapsedMilliseconds} ms)");

            sw.Restart();
            Console.WriteLine("[2/3] Eksik bilgiler ve sertifikalar tamamlanıyor...");
            var adderManager = new InfoAdderManager();
            adderManager.ProcessAll(entries);
            Console.WriteLine($"[2/3] Zenginleştirme tamamlandı ({sw.ElapsedMilliseconds} ms)");

            return entries;
        }

        private static async Task<int> HandleListAsync(string[] args)
        {
            // The /F format defaults to table, and any value other than json or xml also falls
            // through to the table output.
            string format = GetArgValue(args, "/F", "table").ToLowerInvariant();
            var entries = await ScanAndEnrichAsync();

            // The json and xml formats serialize every entry, while the table branch below shows
            // at most 100.
            if (format == "json")
            {
                var json = JsonSerializer.Serialize(entries, new JsonSerializerOptions { WriteIndented = true });
                Console.WriteLine(json);
            }
            else if (format == "xml")
            {
                var serializer = new XmlSerializer(typeof(List<ApplicationUninstallerEntry>));
                using var sw = new StringWriter();
                serializer.Serialize(sw, entries);
                Console.WriteLine(sw.ToString());
            }
            else
            {
                // Konsol Tablosu
                Console.WriteLine($"\nToplam Tespit Edilen Uygulama: {entries.Count}\n");
                Console.WriteLine($"{"Uygulama Adı",-40} | {"Yayıncı",-25} | {"Boyut",-10} | {"Tür",-12}");
                Console.WriteLine(new string('-', 95));

                // For example, with 250 entries the table shows the first 100 in scan order, and
                // the line after the loop reports the remaining 150.
                foreach (var entry in entries.Take(100)) // Ekranı taşırmamak için ilk 100
                {
                    // The widths 38 and 23 leave room inside the 40- and 25-character padded
                    // columns, so the separator bars stay aligned.
                    string name = Truncate(entry.DisplayName, 38);
                    string pub  = Truncate(entry.Publisher, 23);
                    string size = entry.EstimatedSize.ToString();
                    string kind = entry.UninstallerKind.ToString();

                    Console.WriteLine($"{name,-40} | {pub,-25} | {size,-10} | {kind,-12}");
                }

                if (entries.Count > 100)
                {
                    Console.WriteLine($"... ve {entries.Count - 100} uygulama daha.");
                }
            }

            return 0;
        }

        private static async Task<int> HandleExportAsync(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("Hata: Dışa aktarılacak dosya yolu belirtilmedi. Örnek: export \"C:\\apps.json\"");
                return 1;
            }

            string filePath = args[0];
            // The format comes from the file extension unless /F overrides it; for example,
            // "C:\out\apps.csv" gives csv, and "apps" with no extension gives json.
            string ext = Path.GetExtension(filePath).TrimStart('.');
            string format = GetArgValue(args, "/F", string.IsNullOrWhiteSpace(ext) ? "json" : ext).ToLowerInvariant();
            // This covers an explicit empty "/F=", which GetArgValue returns as an empty string
            // instead of the fallback.
            if (string.IsNullOrWhiteSpace(format)) format = "json";

            var entries = await ScanAndEnrichAsync();

            // The whole scan runs before this point, so a slow scan happens even if the path turns
            // out to be unusable; GetDirectoryName returns null for a root path, hence the "."
            // fallback.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(filePath)) ?? ".");

            if (format == "json")
            {
                string json = JsonSerializer.Serialize(entries, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(filePath, json);
            }
            else if (format == "csv")
            {
                using var sw = new StreamWriter(filePath);
                sw.WriteLine("DisplayName,Publisher,DisplayVersion,EstimatedSizeBytes,UninstallerKind,InstallLocation");
                foreach (var e in entries)
                {
                    // Text fields are quoted with inner quotes doubled by EscapeCsv, while the
                    // byte count is written bare as a number; the column order must match the
                    // header line above.
                    sw.WriteLine($"\"{EscapeCsv(e.DisplayName)}\",\"{EscapeCsv(e.Publisher)}\",\"{EscapeCsv(e.DisplayVersion)}\",{e.EstimatedSize.Bytes},\"{e.UninstallerKind}\",\"{EscapeCsv(e.InstallLocation)}\"");
                }
            }
            else if (format == "xml")
            {
                var serializer = new XmlSerializer(typeof(List<ApplicationUninstallerEntry>));
                using var sw = new StreamWriter(filePath);
                serializer.Serialize(sw, entries);
            }
            else
            {
                // Any other format (e.g. a ".txt" file with no /F) has no writer, so it is reported as
                // an error rather than as an export.
                Console.WriteLine($"Hata: Desteklenmeyen biçim: {format}. json, xml veya csv kullanın (örn. /F=json).");
                return 1;
            }

            Console.ForegroundColor = ConsoleColor.Green;
            Console.WriteLine($"Başarıyla aktarıldı: {filePath} ({entries.Count} kayıt)");
            Console.ResetColor();
            return 0;
        }

        private static async Task<int> HandleUninstallAsync(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("Hata: Kaldırılacak uygulama adı, GUID veya .bcul liste dosyası belirtilmedi.");
                return 1;
            }

            // The first argument is always the target, and the flags after it can appear in any
            // order and any letter case.
            string target = args[0];
            bool quiet = args.Contains("/Q", StringComparer.OrdinalIgnoreCase);
            bool unattended = args.Contains("/U", StringComparer.OrdinalIgnoreCase);
            bool dryRun = args.Contains("/N", StringComparer.OrdinalIgnoreCase) || args.Contains("--dry-run", StringComparer.OrdinalIgnoreCase);
            // An empty /J value means no junk cleanup runs after uninstalling.
            string junkLevelStr = GetArgValue(args, "/J", "");

            var appsToUninstall = new List<ApplicationUninstallerEntry>();
            var allEntries = await ScanAndEnrichAsync();

            // A target that names an existing file is always read as a list file, even if it also
            // looks like an application name.
            if (File.Exists(target))
            {
                // .bcul Liste Dosyası oku (her satıra bir kayıt anahtarı adı veya isim)
                var lines = File.ReadAllLines(target);
                foreach (var line in lines)
                {
                    var trimmed = line.Trim();
                    // Blank lines and lines starting with # are skipped, so a list file can carry
                    // comments.
                    if (string.IsNullOrWhiteSpace(trimmed) || trimmed.StartsWith("#")) continue;

                    // Each line adds at most one entry, the first exact match on display name or
                    // registry key name in scan order; a line with no match is dropped without any
                    // message.
                    var match = allEntries.FirstOrDefault(a => 
                        a.DisplayName.Equals(trimmed, StringComparison.OrdinalIgnoreCase) ||
                        a.RegistryKeyName.Equals(trimmed, StringComparison.OrdinalIgnoreCase));
                    if (match != null)
                    {
                        appsToUninstall.Add(match);
                    }
                }
            }
            else
            {
                // Kayıt anahtarı adı ile tam eşleşen VEYA isim içinde geçen
                var matches = allEntries.Where(a => 
                    a.DisplayName.Contains(target, StringComparison.OrdinalIgnoreCase) ||
                    a.RegistryKeyName.Equals(target, StringComparison.OrdinalIgnoreCase)).ToList();
                
                // Unlike list-file mode, a name here matches as a substring, so a target of
                // "office" selects every entry whose display name contains it.
                appsToUninstall.AddRange(matches);
            }

            // Returning 1 here lets scripts tell "nothing matched" apart from a completed run.
            if (appsToUninstall.Count == 0)
            {
                Console.ForegroundColor = ConsoleColor.Yellow;
                Console.WriteLine($"Kaldırılacak eşleşen uygulama bulunamadı: '{target}'");
                Console.ResetColor();
                return 1;
            }

            Console.WriteLine($"\nKaldırılacak Uygulamalar ({appsToUninstall.Count}):");
            foreach (var app in appsToUninstall)
            {
                Console.WriteLine($" - {app.DisplayName} [{app.UninstallerKind}]");
            }

            // Dry-run stops after printing the selection and before any prompt, so it never waits
            // for input.
            if (dryRun)
            {
                Console.ForegroundColor = ConsoleColor.Cyan;
                Console.WriteLine("\n[SIMULATION / DRY-RUN] Gerçek kaldırma yapılmadı.");
                Console.ResetColor();
                return 0;
            }

            if (!unattended)
            {
                // Console.ReadKey throws when input is redirected, so piped input is read as a
                // whole line instead.
                if (Console.IsInputRedirected)
                {
                    // Non-interactive CLI modu (pipe, log redirect, vs.) - yanıt satır olarak okunur
                    Console.Write("\nDevam etmek istiyor musunuz? [E/H]: ");
                    var line = Console.ReadLine();
                    // An empty line or end of input cancels; an answer starting with "e" or "y" in
                    // any case proceeds, for example "Evet" or "yes".
                    if (string.IsNullOrWhiteSpace(line) || 
                        (!line.Trim().StartsWith("e", StringComparison.OrdinalIgnoreCase) && 
                         !line.Trim().StartsWith("y", StringComparison.OrdinalIgnoreCase)))
                    {
                        Console.WriteLine("İşlem iptal edildi.");
                        // A cancellation by the user returns 0, the same code as success.
                        return 0;
                    }
                }
                else
                {
                    Console.Write("\nDevam etmek istiyor musunuz? [E/H]: ");
                    var key = Console.ReadKey();
                    Console.WriteLine();
                    // Only the E or Y key continues, and any other key cancels.
                    if (key.Key != ConsoleKey.E && key.Key != ConsoleKey.Y)
                    {
                        Console.WriteLine("İşlem iptal edildi.");
                        return 0;
                    }
                }
            }

            // Kaldırma Orkestratör
            var bulkTask = new BulkUninstallTask(appsToUninstall, quiet);
            bulkTask.OnLog += msg => Console.WriteLine($"[Toplu Görev] {msg}");

            // CancellationToken.None means the bulk run cannot be stopped from here once it
            // starts.
            await bulkTask.ExecuteAsync(CancellationToken.None);

            // Artık Temizleme
            var successfulEntries = bulkTask.Items
                .Where(i => i.IsEffectivelyUninstalled)
                .Select(i => i.Entry)
                .ToList();

            // Cleanup needs at least one entry that reports IsEffectivelyUninstalled and a /J
            // value that parses as a ConfidenceLevel ignoring case; an unparsable /J skips cleanup
            // without any message.
            if (successfulEntries.Count > 0 && !string.IsNullOrWhiteSpace(junkLevelStr) &&
                Enum.TryParse<ConfidenceLevel>(junkLevelStr, true, out var minConfidence))
            {
                Console.WriteLine($"\nArtık temizleme motoru çalıştırılıyor (Asgari Güven: {minConfidence})...");
                var junkManager = new JunkManager();
                foreach (var app in successfulEntries)
                {
                    // Results are filtered with >= on the enum, so the order of the
                    // ConfidenceLevel values decides which items count as the given level or
                    // better.
                    var junkResults = junkManager.ScanJunk(app, null).Where(j => j.Confidence >= minConfidence).ToList();
                    // The count printed is the value returned by CleanJunk for this entry's
                    // filtered results, which use the shared backup directory.
                    int cleaned = JunkManager.CleanJunk(junkResults, JunkManager.BackupDirectory);
                    Console.WriteLine($" -> {app.DisplayName}: {cleaned} artık öğe temizlendi.");
                }
            }

            return 0;
        }

        private static int HandleDebloat(string[] args)
        {
            var tweaks = WindowsTweaks.GetDefaultTweaks();

            // With no arguments the handler lists the tweaks; the "--list" check is
            // case-sensitive, unlike the uninstall flags.
            if (args.Contains("--list") || args.Length == 0)
            {
                Console.WriteLine("\nKullanılabilir Windows Debloat İnce Ayarları:\n");
                foreach (var tw in tweaks)
                {
                    string status = tw.IsApplied ? "[Uygulandı]" : "[Uygulanmadı]";
                    Console.WriteLine($"{status,-14} ID: {tw.Id,-15} | {tw.Title}");
                    Console.WriteLine($"               {tw.Description}\n");
                }
                return 0;
            }

            // "--apply" must be followed by an id; a trailing "--apply" with nothing after it
            // skips this block and returns 0 with no output.
            int applyIdx = Array.IndexOf(args, "--apply");
            if (applyIdx >= 0 && applyIdx + 1 < args.Length)
            {
                string targetId = args[applyIdx + 1].ToLowerInvariant();
                foreach (var tw in tweaks)
                {
                    // The "all" keyword applies every tweak in default order, and otherwise ids
                    // are compared ignoring case; an id that matches nothing prints nothing.
                    if (targetId == "all" || tw.Id.Equals(targetId, StringComparison.OrdinalIgnoreCase))
                    {
                        Console.Write($"Uygulanıyor: {tw.Title}... ");
                        bool success = tw.Apply();
                        Console.WriteLine(success ? "BAŞARILI" : "HATA");
                    }
                }
                // The handler returns 0 even if some Apply calls reported HATA, so the exit code
                // does not reflect per-tweak failures.
                return 0;
            }

            return 0;
        }

        /// <summary>
        /// The first argument that starts with the prefix followed by "=" or ":" wins, and the
        /// prefix is compared ignoring case; for example, "/f:\"xml\"" yields xml once the
        /// surrounding quotes are trimmed.
        /// </summary>
        private static string GetArgValue(string[] args, string prefix, string fallback)
        {
            foreach (var arg in args)
            {
                // Both separators are one character long, so skipping prefix.Length + 1 characters
                // works for either form.
                if (arg.StartsWith(prefix + "=", StringComparison.OrdinalIgnoreCase))
                    return arg.Substring(prefix.Length + 1).Trim('"');
                if (arg.StartsWith(prefix + ":", StringComparison.OrdinalIgnoreCase))
                    return arg.Substring(prefix.Length + 1).Trim('"');
            }
            return fallback;
        }

        private static string Truncate(string val, int maxLen)
        {
            if (string.IsNullOrEmpty(val)) return "";
            // A longer value is cut to maxLen characters including the ellipsis; for example, a
            // 45-character name with maxLen 38 becomes its first 35 characters plus "...".
            return val.Length > maxLen ? val.Substring(0, maxLen - 3) + "..." : val;
        }

        private static string EscapeCsv(string val)
        {
            if (string.IsNullOrEmpty(val)) return "";
            // Only quotes are doubled, because callers already wrap the value in quotes; for
            // example, My "Pro" App becomes My ""Pro"" App, so embedded commas and quotes stay
            // inside a single field.
            return val.Replace("\"", "\"\"");
        }
    }
}
