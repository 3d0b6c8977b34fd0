/*
 * Finds leftovers of one or more uninstalled applications on a Windows machine and later deletes
 * the ones still selected. ScanJunk turns an uninstaller entry into a cleaned name, a cleaned
 * publisher and a list of match tokens. It then runs a fixed sequence of file-system and registry
 * sub-scanners, and each appends IJunkResult items to one shared list. A final pass downgrades any
 * directory or registry result whose path SafetyBlacklist flags. ScanMultiple shares one
 * JunkScanContext snapshot across parallel ScanJunk calls and removes duplicates by type, path and
 * value name. CleanJunk then deletes the selected results rated above Bad, passing a backup folder
 * to each result's own Delete.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using AlvaRel.Core.Models;
using AlvaRel.Core.Algorithms;
using System.Diagnostics;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace AlvaRel.Core.Junk
{
    /// <summary>
    /// Holds no instance fields, only the static StopWords set and the BackupDirectory path, so
    /// ScanMultiple can run ScanJunk on one instance from several threads. Each ScanJunk call
    /// builds its own results list and passes it to every sub-scanner it calls.
    /// </summary>
    public class JunkManager
    {
        /// <summary>
        /// Recomputed on every read; it resolves to AlvaRel\Backups under the current user's local
        /// application data. The service CustomAction creates this folder before exporting a .reg
        /// copy of the service key into it.
        /// </summary>
        public static string BackupDirectory => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "AlvaRel",
            "Backups"
        );

        /// <summary>
        /// Case-insensitive words too generic to identify one application. GetMatchTokens drops any
        /// candidate token found here, such as a publisher that cleans to "microsoft" or a name
        /// word like "tools", so broad folders and keys are not matched on those words alone.
        /// </summary>
        private static readonly HashSet<string> StopWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "the", "and", "for", "with", "app", "application", "software", "corporation", "corp", "inc", "ltd", "gmbh",
            "edition", "desktop", "client", "runtime", "support", "installer", "setup", "unins", "uninstall", "windows",
            "microsoft", "x86", "x64", "32bit", "64bit", "package", "driver", "update", "updater", "service", "git",
            "win", "pro", "media", "player", "game", "games", "bin", "dev", "net", "hub", "sdk", "tool", "tools", "core", "code", "run",
            "web", "site", "free", "open", "file", "data", "base", "pack", "soft", "system", "systems", "tech", "one", "all", "new",
            "home", "user", "work", "play", "view", "edit", "help", "info", "test"
        };

        #region Main Scanner

        /// <summary>
        /// Tüm dosya sistemi ve kayıt defteri tarama katmanlarını sırayla çalıştıran
        /// üst düzey orkestratör algoritması.
        /// </summary>
        public List<IJunkResult> ScanJunk(ApplicationUninstallerEntry entry, JunkScanContext? context = null)
        {
            // One list shared by all sub-scanners below; each appends in turn, so results come out
            // grouped in scanner order and can hold the same path more than once.
            var results = new List<IJunkResult>();

            // A standalone call takes its own snapshot. ScanMultiple passes one in, so services,
            // scheduled tasks and shortcut files are gathered once for all entries.
            context ??= JunkScanContext.CreateSnapshot();

            (string cleanName, string cleanPub, List<string> tokens) = GetMatchTokens(entry);

            // Only this scanner and ScanRegistryUninstallKey add an item purely because the
            // entry's own path still exists; the other scanners need a token, name or
            // install-folder match.
            ScanInstallLocation(entry, results);
            ScanAppDataFolders(cleanName, cleanPub, tokens, results);
            ScanUserProfileDotFolders(tokens, results);
            ScanCommonFilesAndTemp(cleanPub, tokens, results);
            // Checks the install folder's empty publisher parent, then container folders such as
            // Games or SteamLibrary on non-system fixed drives.
            ScanAllDrivesForAppAndEmptyParent(entry, cleanPub, tokens, results);
            ScanSoftwareRegistryKeys(cleanName, cleanPub, tokens, results);

            // Hızlı önbellekten okuyan yeni hizmet, zamanlanmış görev ve diğer kayıt tarama katmanları
            ScanServicesAndDrivers(entry, context, results);
            ScanScheduledTasks(entry, cleanPub, tokens, context, results);
            // From here, several scanners build an install-folder prefix that ends in a separator.
            // When InstallLocation is blank they either return at once or fall back to token
            // matching only.
            ScanAppPaths(entry, tokens, results);
            ScanStartupRunKeys(entry, tokens, results);
            ScanShellExtensionsAndCom(entry, tokens, results);
            ScanMuiCache(entry, results);
            ScanAppCompatFlags(entry, results);
            ScanFirewallRules(entry, results);
            // Prefetch, crash dumps and UserAssist match on tokens only, so they can find traces
            // even when InstallLocation is empty.
            ScanPrefetch(tokens, results);
            ScanWerDumps(tokens, results);
            ScanUserAssist(tokens, results);
            ScanShortcutsAndRecent(tokens, context, results);
            // MSI records match when the MSI DisplayName equals cleanName (case ignored) or when
            // the MSI install location equals the entry's.
            ScanMsiOrphanedProducts(entry, cleanName, results);
            ScanRegistryUninstallKey(entry, results);

            // Son güvenlik denetimi (Son savunma hattı)
            foreach (var res in results)
            {
                // Last safety pass: a flagged result stays in the list but becomes Bad and
                // unselected, and CleanJunk's Confidence > Bad filter then skips it. Results of
                // other types, such as service and scheduled-task entries, pass this loop
                // untouched.
                if (res.Type == JunkType.Directory && SafetyBlacklist.IsDangerousDirectory(res.Path))
                {
                    // The cast reaches the settable Confidence and Selected; a Directory result of
                    // another class would keep its values.
                    if (res is FileSystemJunkResult fsr)
                    {
                        fsr.Confidence = ConfidenceLevel.Bad;
                        fsr.Selected = false;
                    }
                }
                else if ((res.Type == JunkType.RegistryKey || res.Type == JunkType.RegistryValue) && SafetyBlacklist.IsDangerousRegistryPath(res.Path))
                {
                    if (res is RegistryJunkResult rk)
                    {
                        rk.Confidence = ConfidenceLevel.Bad;
                        rk.Selected = false;
                    }
                }
            }

            // Duplicates across scanners are not removed here. For example, an install folder
            // under a secondary drive's Program Files can be reported by ScanInstallLocation and
            // again by the drive scan; only ScanMultiple deduplicates.
            return results;
        }

        /// <summary>
        /// Scans several entries at once and returns their union without duplicates. An empty input
        /// returns an empty list without taking a snapshot.
        /// </summary>
        public List<IJunkResult> ScanMultiple(IEnumerable<ApplicationUninstallerEntry> entries)
        {
            // Materialized once so that the Count check and Parallel.ForEach do not enumerate the
            // caller's sequence twice.
            var entryList = entries.ToList();
            if (entryList.Count == 0) return new List<IJunkResult>();

            // One snapshot is read by all parallel scans. The shown scanners only enumerate its
            // Services, ScheduledTasks and ShortcutFiles collections.
            var context = JunkScanContext.CreateSnapshot();
            // Thread-safe bag because ScanJunk runs concurrently. Its enumeration order is not
            // defined, so which copy of a duplicate survives below depends on that order.
            var bag = new ConcurrentBag<IJunkResult>();
            Parallel.ForEach(entryList, entry =>
            {
                foreach (var res in ScanJunk(entry, context))
                {
                    bag.Add(res);
                }
            });

            var distinct = new List<IJunkResult>();
            var seenKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var res in bag)
            {
                // The key is type plus path, compared ignoring case. Registry values append their
                // value name: two Run values under the same key give RegistryValue:HKCU\...\Run:A
                // and ...:B and both stay, while one folder reported for two entries collapses to
                // one result.
                string key = $"{res.Type}:{res.Path}";
                if (res is RegistryJunkResult rk && !string.IsNullOrEmpty(rk.ValueName))
                    key += ":" + rk.ValueName;

                // First occurrence wins. A later duplicate with a different Confidence, Reason or
                // Selected state is dropped.
                if (!seenKeys.Contains(key))
                {
                    seenKeys.Add(key);
                    distinct.Add(res);
                }
            }
            return distinct;
        }
        #endregion

        #region Helper Heuristics & Tokenizing

        /// <summary>
        /// Uygulama bilgilerini match edilebilir jenerik kelimelere böler.
        /// </summary>
        public static (string cleanName, string cleanPub, List<string> tokens) GetMatchTokens(ApplicationUninstallerEntry entry)
        {
            // 1. Clean name (strips version numbers, architectures, etc.)
            string rawName = Regex.Replace(entry.DisplayName ?? string.Empty, @"(\bv?\d+(\.\d+)+|\(x86\)|\(x64\)|\(amd64\)|sürümü|version)", " ", RegexOptions.IgnoreCase);
            // The regex has already blanked dotted version numbers, architecture tags and the
            // words "version"/"sürümü"; "version" has no word boundaries, so it is also removed
            // inside longer words. "Example Tool v2.3 (x64)" reaches NormalizeName as "Example
            // Tool" plus spaces, and the output is lower-cased and trimmed. A bare "2", as in
            // "Dying Light 2", has no dot and survives.
            string cleanName = Sift4.NormalizeName(rawName).ToLowerInvariant().Trim();

            // 2. Clean publisher
            string cleanPub = Sift4.NormalizeName(entry.Publisher ?? string.Empty).ToLowerInvariant().Trim();

            // Token order is: full cleaned name, publisher, name words, uninstaller file name,
            // install folder name. ScanPrefetch uses only the first three, so this order matters.
            // Each candidate must have at least three characters and must not be a stop word.
            var tokens = new List<string>();
            // The whole cleaned name can be a multi-word token. IsWordOrExactMatch then needs it
            // exactly or bounded by separators, so "dying light" matches "dying light 2" but not
            // "dyinglight".
            if (cleanName.Length >= 3 && !StopWords.Contains(cleanName))
                tokens.Add(cleanName);
            if (cleanPub.Length >= 3 && !StopWords.Contains(cleanPub))
                tokens.Add(cleanPub);

            // Split clean name into individual word tokens (e.g. "Dying Light 2" -> ["dying", "light", "2"])
            var splitWords = cleanName.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // Words shorter than three characters are dropped, and so are words already present.
            // For "dying light 2", "dying" and "light" are added and "2" is not.
            foreach (var w in splitWords)
            {
                string lw = w.Trim().ToLowerInvariant();
                if (lw.Length >= 3 && !StopWords.Contains(lw) && !tokens.Contains(lw))
                {
                    tokens.Add(lw);
                }
            }

            // Extract uninstaller executable name token (generic "unins"/"setup" names are skipped)
            if (!string.IsNullOrWhiteSpace(entry.UninstallerFullFilename))
            {
                // Any exception while reading the file name only skips this token source; the
                // tokens gathered so far are kept.
                try
                {
                    // Generic uninstaller names are filtered by substring, so "unins000",
                    // "uninstall" and "setup64" add nothing. A name such as "myapp_remover" is
                    // added as a token.
                    string uFileName = Path.GetFileNameWithoutExtension(entry.UninstallerFullFilename).ToLowerInvariant();
                    if (uFileName.Length >= 3 && !uFileName.Contains("unins") && !uFileName.Contains("setup") && !StopWords.Contains(uFileName) && !tokens.Contains(uFileName))
                    {
                        tokens.Add(uFileName);
                    }
                }
                catch { }
            }

            // Extract install location folder name token (e.g. "C:\Program Files\Example\MyApp" -> "myapp")
            if (!string.IsNullOrWhiteSpace(entry.InstallLocation))
            {
                try
                {
                    // TrimEnd removes a trailing backslash so that GetFileName returns the last
                    // folder name and not an empty string. "C:\Program Files\Example\MyApp\" gives
                    // "myapp".
                    string dirName = Path.GetFileName(entry.InstallLocation.TrimEnd('\\')).ToLowerInvariant();
                    if (dirName.Length >= 3 && !StopWords.Contains(dirName) && !tokens.Contains(dirName))
                    {
                        tokens.Add(dirName);
                    }
                }
                catch { }
            }

            // cleanName and cleanPub are returned separately because several scanners compare them
            // exactly to folder or key names, apart from the token list.
            return (cleanName, cleanPub, tokens);
        }

        /// <summary>
        /// Hedef string'in token ile kelime sınırları (Word Boundary) dahilinde tam eşleşip eşleşmediğini denetler.
        /// Tokenize edilmiş klasörler için "prefix" veya is_contain eşleşmelerini %100 ortadan kaldırır.
        /// </summary>
        public static bool IsWordOrExactMatch(string target, string token)
        {
            // A blank target or token never matches. An exact match ignoring case returns before
            // any regex is built.
            if (string.IsNullOrWhiteSpace(target) || string.IsNullOrWhiteSpace(token)) return false;
            if (target.Equals(token, StringComparison.OrdinalIgnoreCase)) return true;

            // The token must sit at the start or after whitespace, underscore, hyphen, dot or
            // backslash, and at the end or before one of those characters. Regex.Escape keeps
            // characters such as "+" literal. With token "light", "dying-light" and "light.cfg"
            // match, but "lightroom" and "delight" do not.
            string pattern = @"(^|[\s_\-\.\\])" + Regex.Escape(token) + @"($|[\s_\-\.\\])";
            // A new pattern is built on every call. Scanners call this inside tokens.Any for each
            // folder, key or value, so the cost grows with the number of entries times the number
            // of tokens.
            return Regex.IsMatch(target, pattern, RegexOptions.IgnoreCase);
        }
        #endregion

        #region Sub-Scanners

        /// <summary>
        /// Reports the install folder itself if it still exists and SafetyBlacklist does not flag
        /// it. No name matching is needed, because the entry points straight at the folder.
        /// </summary>
        private void ScanInstallLocation(ApplicationUninstallerEntry entry, List<IJunkResult> results)
        {
            if (string.IsNullOrWhiteSpace(entry.InstallLocation) || !Directory.Exists(entry.InstallLocation))
                return;

            // Checked here as well as in ScanJunk's final pass, so a flagged install location is
            // never added by this scanner at all.
            if (SafetyBlacklist.IsDangerousDirectory(entry.InstallLocation))
                return;

            results.Add(new FileSystemJunkResult
            {
                EntryName = Path.GetFileName(entry.InstallLocation.TrimEnd('\\')),
                Path = entry.InstallLocation,
                IsDirectory = true,
                Confidence = ConfidenceLevel.VeryGood,
                Reason = "Kaldırma sonrası diskte kalan ana kurulum klasörü",
                Selected = true
            });
        }

        /// <summary>
        /// Looks one level deep in five per-user and machine-wide data roots. A folder named
        /// exactly like the publisher is treated as a container, and its subfolders are matched
        /// instead of the folder itself.
        /// </summary>
        private void ScanAppDataFolders(string cleanName, string cleanPub, List<string> tokens, List<IJunkResult> results)
        {
            // Returns when there are no tokens, even though the exact cleanName comparison below
            // does not itself use them.
            if (tokens.Count == 0) return;

            var rootDirs = new List<string>
            {
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),      // Roaming
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), // Local
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "AppData", "LocalLow"),
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), // ProgramData
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Saved Games") // Saved Games
            };

            foreach (var dir in rootDirs)
            {
                // Roots that don't exist on this machine, such as a missing Saved Games folder,
                // are skipped.
                if (!Directory.Exists(dir)) continue;
                // One try per root: an access error while listing or matching stops that root
                // only, and results already added from it stay.
                try
                {
                    foreach (var subDir in Directory.GetDirectories(dir))
                    {
                        string dirName = Path.GetFileName(subDir).ToLowerInvariant();

                        if (SafetyBlacklist.IsDangerousDirectory(subDir))
                            continue;

                        // isMatch and conf are set only by the exact-name and token branches. The
                        // publisher branch adds its own results and continues.
                        bool isMatch = false;
                        ConfidenceLevel conf = ConfidenceLevel.Good;

                        // 1. Tam Eşleşme
                        if (dirName.Equals(cleanName, StringComparison.OrdinalIgnoreCase))
                        {
                            isMatch = true;
                            conf = ConfidenceLevel.VeryGood;
                        }
                        // Eğer klasör adı yayıncı ismiyle (örn: "ElectronicArts") tam eşleşiyorsa alt klasörleri tara:
                        else if (!string.IsNullOrEmpty(cleanPub) && dirName.Equals(cleanPub, StringComparison.OrdinalIgnoreCase))
                        {
                            // Publisher folder, for example Roaming\exco: each subfolder that
                            // matches a token by word or reaches 0.82 Sift4 similarity is added as
                            // VeryGood. The publisher folder itself is never reported from here.
                            try
                            {
                                foreach (var subPubDir in Directory.GetDirectories(subDir))
                                {
                                    string subName = Path.GetFileName(subPubDir).ToLowerInvariant();
                                    if (tokens.Any(t => IsWordOrExactMatch(subName, t) || Sift4.GetSimilarityNormalized(subName, t, 5) >= 0.82))
                                    {
                                        results.Add(new FileSystemJunkResult
                                        {
                                            EntryName = dirName + "\\" + subName,
                                            Path = subPubDir,
                                            IsDirectory = true,
                                            Confidence = ConfidenceLevel.VeryGood,
                                            Reason = "Yayıncı klasörü altındaki uygulama veri kalıntısı",
                                            Selected = true
                                        });
                                    }
                                }
                                // continue skips the isMatch block, so the publisher folder is not
                                // added as a whole. A listing error also continues to the next
                                // folder, and any subfolders already added stay in the results.
                                continue; // Yayıncı kökü işlendi, diğer kontrolleri atla
                            }
                            catch { continue; }
                        }
                        // 2. Token Tam Eşleşme (Word Boundary)
                        else if (tokens.Any(t => IsWordOrExactMatch(dirName, t) || Sift4.GetSimilarityNormalized(dirName, t, 5) >= 0.85))
                        {
                            // Token branch: a word-bounded match or Sift4 similarity of at least
                            // 0.85, stricter than the 0.82 used under a publisher folder, and
                            // reported as Good rather than VeryGood.
                            isMatch = true;
                            conf = ConfidenceLevel.Good;
                        }

                        if (isMatch)
                        {
                            results.Add(new FileSystemJunkResult
                            {
                                EntryName = Path.GetFileName(subDir),
                                Path = subDir,
                                IsDirectory = true,
                                Confidence = conf,
                                Reason = "Kullanıcı verisi ve yapılandırma klasörü kalıntısı",
                                Selected = true
                            });
                        }
                    }

                }
                catch { }
            }
        }

        /// <summary>
        /// Matches dot-prefixed folders directly in the user profile, then subfolders of .config,
        /// .cache and .local\share; all hits are reported VeryGood.
        /// </summary>
        private void ScanUserProfileDotFolders(List<string> tokens, List<IJunkResult> results)
        {
            if (tokens.Count == 0) return;
            string userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (!Directory.Exists(userProfile)) return;

            // One try covers both passes, so an exception in the first pass also skips the second.
            try
            {
                // 1. Doğrudan kullanıcı kök dizinindeki gizli (.folder) klasörleri tara
                foreach (var dir in Directory.GetDirectories(userProfile, ".*"))
                {
                    string dirName = Path.GetFileName(dir);
                    if (SafetyBlacklist.IsDangerousDirectory(dir)) continue;

                    // Leading dots are removed before matching, so ".myapp" is compared as
                    // "myapp". This pass accepts only word-bounded or exact matches, with no
                    // similarity fallback.
                    string stripped = dirName.TrimStart('.').ToLowerInvariant();
                    if (tokens.Any(t => IsWordOrExactMatch(stripped, t)))
                    {
                        results.Add(new FileSystemJunkResult
                        {
                            EntryName = dirName,
                            Path = dir,
                            IsDirectory = true,
                            Confidence = ConfidenceLevel.VeryGood,
                            Reason = "Kullanıcı profil dizinindeki gizli yapılandırma klasörü (Dot-folder)",
                            Selected = true
                        });
                    }
                }

                // 2. Unix/Linux standardı olan .config, .cache, .local/share klasörlerini tara
                var dotDirs = new[] {
                    Path.Combine(userProfile, ".config"),
                    Path.Combine(userProfile, ".cache"),
                    Path.Combine(userProfile, ".local", "share")
                };

                foreach (var dir in dotDirs)
                {
                    if (!Directory.Exists(dir)) continue;
                    foreach (var subDir in Directory.GetDirectories(dir))
                    {
                        string dirName = Path.GetFileName(subDir).ToLowerInvariant();
                        if (SafetyBlacklist.IsDangerousDirectory(subDir)) continue;

                        // Unlike the dot-folder pass, this one also accepts Sift4 similarity of at
                        // least 0.85 against any token.
                        if (tokens.Any(t => IsWordOrExactMatch(dirName, t) || Sift4.GetSimilarityNormalized(dirName, t, 5) >= 0.85))
                        {
                            results.Add(new FileSystemJunkResult
                            {
                                EntryName = Path.GetFileName(subDir),
                                Path = subDir,
                                IsDirectory = true,
                                Confidence = ConfidenceLevel.VeryGood,
                                Reason = "Kullanıcı modern yapılandırma/önbellek klasörü (.config/.cache)",
                                Selected = true
                            });
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Checks both Common Files folders, treating a publisher-named folder as a container, and
        /// then the temp folder by word match only.
        /// </summary>
        private void ScanCommonFilesAndTemp(string cleanPub, List<string> tokens, List<IJunkResult> results)
        {
            if (tokens.Count == 0) return;

            var commonDirs = new[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Common Files"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Common Files")
            };

            foreach (var dir in commonDirs)
            {
                if (!Directory.Exists(dir)) continue;
                try
                {
                    foreach (var subDir in Directory.GetDirectories(dir))
                    {
                        string dirName = Path.GetFileName(subDir).ToLowerInvariant();
                        if (SafetyBlacklist.IsDangerousDirectory(subDir)) continue;

                        // Publisher container: its subfolders need a token match or similarity of
                        // at least 0.80, and the container itself is not reported. continue then
                        // moves on to the next folder.
                        if (!string.IsNullOrEmpty(cleanPub) && dirName.Equals(cleanPub, StringComparison.OrdinalIgnoreCase))
                        {
                            // This listing has no try of its own. An error here goes to the outer
                            // catch, which ends the rest of that Common Files root.
                            foreach (var sub in Directory.GetDirectories(subDir))
                            {
                                string subName = Path.GetFileName(sub).ToLowerInvariant();
                                if (tokens.Any(t => IsWordOrExactMatch(subName, t) || Sift4.GetSimilarityNormalized(subName, t, 5) >= 0.80))
                                {
                                    results.Add(new FileSystemJunkResult
                                    {
                                        EntryName = @"Common Files\" + dirName + @"\" + subName,
                                        Path = sub,
                                        IsDirectory = true,
                                        Confidence = ConfidenceLevel.VeryGood,
                                        Reason = "Ortak program bileşenleri ve kütüphane kalıntısı (Common Files)",
                                        Selected = true
                                    });
                                }
                            }
                            continue;
                        }
                        else if (tokens.Any(t => IsWordOrExactMatch(dirName, t) || Sift4.GetSimilarityNormalized(dirName, t, 5) >= 0.85))
                        {
                            // A direct match in Common Files is reported as Good, one level below
                            // the VeryGood used for subfolders of a publisher container.
                            results.Add(new FileSystemJunkResult
                            {
                                EntryName = @"Common Files\" + dirName,
                                Path = subDir,
                                IsDirectory = true,
                                Confidence = ConfidenceLevel.Good,
                                Reason = "Ortak program bileşenleri klasörü (Common Files)",
                                Selected = true
                            });
                        }
                    }
                }
                catch { }
            }

            // The temp pass has its own try, so an error in Common Files does not prevent it.
            try
            {
                string tempDir = Path.GetTempPath();
                if (Directory.Exists(tempDir))
                {
                    foreach (var subDir in Directory.GetDirectories(tempDir))
                    {
                        string dirName = Path.GetFileName(subDir).ToLowerInvariant();
                        if (SafetyBlacklist.IsDangerousDirectory(subDir)) continue;

                        // Only word-bounded or exact matches count here. With token "myapp", a
                        // temp folder "myapp_setup" matches and "myapp123" does not.
                        if (tokens.Any(t => IsWordOrExactMatch(dirName, t)))
                        {
                            results.Add(new FileSystemJunkResult
                            {
                                EntryName = dirName,
                                Path = subDir,
                                IsDirectory = true,
                                Confidence = ConfidenceLevel.VeryGood,
                                Reason = "Geçici kurulum veya uninstaller önbellek klasörü (Temp)",
                                Selected = true
                            });
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Two independent checks: the install folder's parent when it looks like a now-empty
        /// publisher folder, and container folders on fixed drives other than the system drive.
        /// </summary>
        private void ScanAllDrivesForAppAndEmptyParent(ApplicationUninstallerEntry entry, string cleanPub, List<string> tokens, List<IJunkResult> results)
        {
            // 1. Uygulamanın kurulu olduğu klasör silindikten sonra boş kalan üst yayıncı klasörü
            if (!string.IsNullOrWhiteSpace(entry.InstallLocation))
            {
                try
                {
                    // TrimEnd makes GetParent return the real parent: for "D:\Example\MyApp\" the
                    // parent is "D:\Example", not "D:\Example\MyApp".
                    var parent = Directory.GetParent(entry.InstallLocation.TrimEnd('\\'));
                    if (parent != null && parent.Exists && !SafetyBlacklist.IsDangerousDirectory(parent.FullName))
                    {
                        string parentNameLower = parent.Name.ToLowerInvariant();
                        // Generic container names that never count as a publisher folder, even
                        // when they resemble the publisher.
                        string[] systemParents = { "games", "oyunlar", "program files", "programs", "apps", "steamlibrary", "common" };

                        // The parent must equal cleanPub or reach 0.85 similarity with it, and
                        // must not be one of the generic container names.
                        if (!string.IsNullOrWhiteSpace(cleanPub) && 
                           (parentNameLower.Equals(cleanPub, StringComparison.OrdinalIgnoreCase) || Sift4.GetSimilarityNormalized(parentNameLower, cleanPub, 5) >= 0.85) &&
                            !systemParents.Contains(parentNameLower))
                        {
                            var contents = parent.GetFileSystemInfos();
                            // The parent counts as leftover only if it is empty or holds nothing
                            // but the install folder, which ScanInstallLocation already reports.
                            // D:\Example holding only D:\Example\MyApp qualifies; one more file or
                            // folder inside it disqualifies it.
                            if (contents.Length == 0 || (contents.Length == 1 && contents[0].FullName.Equals(Path.GetFullPath(entry.InstallLocation).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)))
                            {
                                results.Add(new FileSystemJunkResult
                                {
                                    EntryName = parent.Name,
                                    Path = parent.FullName,
                                    IsDirectory = true,
                                    Confidence = ConfidenceLevel.VeryGood,
                                    Reason = "Uygulama kaldırıldıktan sonra boş kalan ana yayıncı klasörü",
                                    Selected = true
                                });
                            }
                        }
                    }
                }
                catch { }
            }

            // 2. Diğer sabit sürücülerdeki (Steam Library, Games vb.) klasörleri tara
            if (tokens.Count > 0)
            {
                // One try around all drives, so an error on one drive or container ends the scan
                // of the remaining ones.
                try
                {
                    // The system drive root, such as "C:\", is taken from the Windows folder path,
                    // falling back to "C:\" when GetPathRoot returns null.
                    string systemDrive = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows)) ?? @"C:\";
                    var drives = DriveInfo.GetDrives();
                    foreach (var drive in drives)
                    {
                        // Only ready fixed drives are scanned, so removable, network and optical
                        // drives are ignored, and so is the system drive.
                        if (drive.IsReady && drive.DriveType == DriveType.Fixed && !drive.RootDirectory.FullName.Equals(systemDrive, StringComparison.OrdinalIgnoreCase))
                        {
                            string driveRoot = drive.RootDirectory.FullName;
                            // Container folders looked up under each secondary drive root. Only
                            // their immediate subfolders are compared with the tokens.
                            string[] games = { "Games", "Oyunlar", "Program Files", "Programs", @"SteamLibrary\steamapps\common" };

                            foreach (var game in games)
                            {
                                string path = Path.Combine(driveRoot, game);
                                if (Directory.Exists(path))
                                {
                                    foreach (var subDir in Directory.GetDirectories(path))
                                    {
                                        string dirName = Path.GetFileName(subDir).ToLowerInvariant();
                                        if (SafetyBlacklist.IsDangerousDirectory(subDir)) continue;

                                        if (tokens.Any(t => IsWordOrExactMatch(dirName, t) || Sift4.GetSimilarityNormalized(dirName, t, 5) >= 0.85))
                                        {
                                            results.Add(new FileSystemJunkResult
                                            {
                                                EntryName = game + @"\" + Path.GetFileName(subDir),
                                                Path = subDir,
                                                IsDirectory = true,
                                                Confidence = ConfidenceLevel.VeryGood,
                                                Reason = $"İkincil disk ({drive.Name.TrimEnd('\\')}) üzerindeki oyun veya uygulama kalıntısı",
                                                Selected = true
                                            });
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Matches top-level keys under the current user's Software key and the machine's SOFTWARE
        /// key in both registry views, and looks one level into publisher-named keys.
        /// </summary>
        private void ScanSoftwareRegistryKeys(string cleanName, string cleanPub, List<string> tokens, List<IJunkResult> results)
        {
            if (tokens.Count == 0) return;

            // All three keys are opened eagerly, and each is disposed by the using below. A null
            // means the key could not be opened. "HKLM_32" is the label this class puts in result
            // paths for the 32-bit view. In a 32-bit process both LocalMachine views resolve to
            // the same registry, so the same key can appear under both labels.
            var views = new[]
            {
                (Path: @"HKCU\Software", Key: Registry.CurrentUser.OpenSubKey(@"Software")),
                (Path: @"HKLM\SOFTWARE", Key: Registry.LocalMachine.OpenSubKey(@"SOFTWARE")),
                (Path: @"HKLM_32\Software", Key: RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(@"Software"))
            };

            foreach (var (root, baseKey) in views)
            {
                if (baseKey == null) continue;
                using (baseKey)
                {
                    foreach (var key in baseKey.GetSubKeyNames())
                    {
                        string fullPath = root + @"\" + key;
                        // Flagged paths are skipped before matching, so neither the key nor its
                        // children are examined.
                        if (SafetyBlacklist.IsDangerousRegistryPath(fullPath)) continue;

                        string subLower = key.ToLowerInvariant();
                        // Direct hit: the key equals cleanName exactly or matches a token by word,
                        // with no similarity fallback at this level. Token "myapp" matches "MyApp"
                        // and "MyApp-Beta" but not "MyApps".
                        if (subLower.Equals(cleanName, StringComparison.OrdinalIgnoreCase) || tokens.Any(t => IsWordOrExactMatch(subLower, t)))
                        {
                            results.Add(new RegistryJunkResult
                            {
                                EntryName = key,
                                Path = fullPath,
                                Confidence = ConfidenceLevel.VeryGood,
                                Reason = "Kayıt defteri yazılım anahtarı kalıntısı",
                                Selected = true
                            });
                        }
                        else if (!string.IsNullOrEmpty(cleanPub))
                        {
                            // Publisher key: equal to cleanPub or at least 0.85 similar to it. Its
                            // children are matched at the looser 0.80 and reported with the
                            // publisher key in the path; the publisher key itself is not reported.
                            if (subLower.Equals(cleanPub, StringComparison.OrdinalIgnoreCase) ||
                                Sift4.GetSimilarityNormalized(subLower, cleanPub, 5) >= 0.85)
                            {
                                try
                                {
                                    // Opened read-only and disposed for each publisher. An error
                                    // reading it skips only that publisher.
                                    using var pubKey = baseKey.OpenSubKey(key);
                                    if (pubKey != null)
                                    {
                                        foreach (var appSub in pubKey.GetSubKeyNames())
                                        {
                                            string appSubLower = appSub.ToLowerInvariant();
                                            if (tokens.Any(t => IsWordOrExactMatch(appSubLower, t) || Sift4.GetSimilarityNormalized(appSubLower, t, 5) >= 0.80))
                                            {
                                                results.Add(new RegistryJunkResult
                                                {
                                                    EntryName = key + @"\" + appSub,
                                                    Path = $@"{root}\{key}\{appSub}",
                                                    Confidence = ConfidenceLevel.VeryGood,
                                                    Reason = "Yayıncı altındaki uygulama kayıt defteri anahtarı kalıntısı",
                                                    Selected = true
                                                });
                                            }
                                        }
                                    }
                                }
                                catch { }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reports services whose executable lies inside the install folder; matching is by path
        /// only, never by service name. Each result carries the removal steps in CustomAction.
        /// </summary>
        private void ScanServicesAndDrivers(ApplicationUninstallerEntry entry, JunkScanContext context, List<IJunkResult> results)
        {
            if (string.IsNullOrWhiteSpace(entry.InstallLocation))
                return;

            // The trailing separator limits prefix matches to real children: prefix "C:\Apps\My\"
            // does not match "C:\Apps\MyOther\svc.exe".
            string installPrefix = Path.GetFullPath(entry.InstallLocation).TrimEnd('\\') + Path.DirectorySeparatorChar;

            // Each snapshot item is a service name, an image path and a display name. The image
            // path may be quoted, carry the \??\ prefix or be followed by arguments.
            foreach (var (svcName, imagePath, dname) in context.Services)
            {
                // Quotes are removed and the \??\ prefix is cut off. "\"C:\Apps\My\svc.exe\" -run"
                // becomes "C:\Apps\My\svc.exe -run", and the next step cuts it after ".exe" to
                // "C:\Apps\My\svc.exe".
                string cleaned = imagePath.Replace("\"", "").Trim();
                if (cleaned.StartsWith(@"\??\"))
                    cleaned = cleaned.Substring(4);

                // exeIdx > 0 needs text before ".exe". Paths without ".exe", such as .sys driver
                // files, keep their full text and still go through the prefix test.
                int exeIdx = cleaned.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
                if (exeIdx > 0)
                    cleaned = cleaned.Substring(0, exeIdx + 4).Trim();

                if (cleaned.StartsWith(installPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    // CustomAction holds the removal steps for this result. It returns true when
                    // all steps ran without an exception and false otherwise.
                    results.Add(new GenericJunkResult
                    {
                        EntryName = svcName,
                        Path = svcName,
                        Type = JunkType.Service,
                        Confidence = ConfidenceLevel.VeryGood,
                        Reason = $"Uygulamaya ait arka plan Windows Hizmeti ({dname}) [{cleaned}]",
                        Selected = true,
                        CustomAction = () =>
                        {
                            try
                            {
                                // The order matters: first export the service key to a .reg file,
                                // then stop the service, then delete it with sc.exe, and finally
                                // remove any key that is left. Each tool gets up to three seconds,
                                // and the next step starts even if the tool is still running.
                                Directory.CreateDirectory(BackupDirectory);
                                // The file name combines the local time (yyyyMMdd_HHmmss) with the
                                // service name, so backups of one service overwrite each other
                                // only within the same second, and /y allows that overwrite.
                                string backupFile = Path.Combine(BackupDirectory, $"service_backup_{DateTime.Now:yyyyMMdd_HHmmss}_{svcName}.reg");
                                var regInfo = new ProcessStartInfo("reg.exe") { CreateNoWindow = true, UseShellExecute = false };
                                // ArgumentList passes each argument separately, so a service name
                                // with spaces needs no manual quoting.
                                regInfo.ArgumentList.Add("export");
                                regInfo.ArgumentList.Add($@"HKLM\SYSTEM\CurrentControlSet\Services\{svcName}");
                                regInfo.ArgumentList.Add(backupFile);
                                regInfo.ArgumentList.Add("/y");
                                using var regProc = Process.Start(regInfo);
                                // Exit codes of reg and sc are not read, so success here only
                                // means that no exception was thrown.
                                regProc?.WaitForExit(3000);

                                var stopInfo = new ProcessStartInfo("sc.exe") { CreateNoWindow = true, UseShellExecute = false };
                                stopInfo.ArgumentList.Add("stop");
                                stopInfo.ArgumentList.Add(svcName);
                                using var stopProc = Process.Start(stopInfo);
                                stopProc?.WaitForExit(3000);

                                var delInfo = new ProcessStartInfo("sc.exe") { CreateNoWindow = true, UseShellExecute = false };
                                delInfo.ArgumentList.Add("delete");
                                delInfo.ArgumentList.Add(svcName);
                                using var delProc = Process.Start(delInfo);
                                delProc?.WaitForExit(3000);

                                using RegistryKey localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default);
                                // With throwOnMissingSubKey false, a key that sc delete already
                                // removed does not throw, and the action still returns true.
                                localMachine.DeleteSubKeyTree($@"SYSTEM\CurrentControlSet\Services\{svcName}", throwOnMissingSubKey: false);
                                return true;
                            }
                            catch { return false; }
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Matches snapshot tasks either by the install-folder prefix inside the task content or by
        /// name. The prefix test is checked first and decides the reason text.
        /// </summary>
        private void ScanScheduledTasks(ApplicationUninstallerEntry entry, string cleanPub, List<string> tokens, JunkScanContext context, List<IJunkResult> results)
        {
            // The prefix is empty when InstallLocation is blank; the first branch then never fires
            // and only name matching remains.
            string installPrefix = string.IsNullOrWhiteSpace(entry.InstallLocation) ? "" : Path.GetFullPath(entry.InstallLocation).TrimEnd('\\') + Path.DirectorySeparatorChar;

            foreach (var (relativeTaskPath, taskFile, taskContent) in context.ScheduledTasks)
            {
                // The token test uses only the task file name. The publisher test searches the
                // whole relative task path as a plain substring with no word boundaries, so
                // publisher "exco" also matches a task folder "excotools".
                string fileName = Path.GetFileName(taskFile).ToLowerInvariant();
                bool isMatch = false;
                string why = "";

                // The prefix is searched anywhere in the task content as plain text, ignoring
                // case.
                if (!string.IsNullOrEmpty(installPrefix) && taskContent.IndexOf(installPrefix, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    isMatch = true;
                    why = "Görev eylemi kaldırılan uygulamanın kurulum klasöründeki dosyayı çalıştırıyor";
                }
                else if (tokens.Any(t => IsWordOrExactMatch(fileName, t)) || 
                        (!string.IsNullOrEmpty(cleanPub) && relativeTaskPath.IndexOf(cleanPub, StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    isMatch = true;
                    why = "Görev adı kaldırılan yazılımla eşleşiyor";
                }

                if (isMatch)
                {
                    results.Add(new GenericJunkResult
                    {
                        EntryName = System.IO.Path.GetFileName(taskFile),
                        Path = relativeTaskPath,
                        Type = JunkType.ScheduledTask,
                        Confidence = ConfidenceLevel.VeryGood,
                        Reason = $"Windows Görev Zamanlayıcı (Scheduled Task) kalıntısı - {why}",
                        Selected = true,
                        CustomAction = () =>
                        {
                            // Deletes through schtasks, where /F suppresses the confirmation
                            // prompt, then deletes the task file directly if it still exists. The
                            // action returns true unless an exception occurs, whatever schtasks'
                            // exit code is.
                            try
                            {
                                var startInfo = new ProcessStartInfo("schtasks.exe") { CreateNoWindow = true, UseShellExecute = false };
                                startInfo.ArgumentList.Add("/Delete");
                                startInfo.ArgumentList.Add("/TN");
                                startInfo.ArgumentList.Add(relativeTaskPath);
                                startInfo.ArgumentList.Add("/F");
                                using var taskProc = Process.Start(startInfo);
                                taskProc?.WaitForExit(3000);
                                if (System.IO.File.Exists(taskFile)) { System.IO.File.Delete(taskFile); }
                                return true;
                            }
                            catch { return false; }
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Reports App Paths registrations whose default value starts with the install folder or
        /// whose key name matches a token, in the machine's default and 32-bit views and for the
        /// current user.
        /// </summary>
        private void ScanAppPaths(ApplicationUninstallerEntry entry, List<string> tokens, List<IJunkResult> results)
        {
            string installPrefix = string.IsNullOrWhiteSpace(entry.InstallLocation) ? "" : Path.GetFullPath(entry.InstallLocation).TrimEnd('\\') + Path.DirectorySeparatorChar;

            var paths = new[]
            {
                (Root: @"HKLM", Key: Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths")),
                (Root: @"HKCU", Key: Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\App Paths")),
                (Root: @"HKLM_32", Key: RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths"))
            };

            foreach (var (root, key) in paths)
            {
                if (key == null) continue;
                using (key)
                {
                    foreach (var appName in key.GetSubKeyNames())
                    {
                        try
                        {
                            using RegistryKey appKey = key.OpenSubKey(appName);
                            if (appKey == null) continue;

                            // The default value can be missing, and then only the key-name test
                            // applies.
                            string val = appKey.GetValue(null)?.ToString();
                            string appNameLower = appName.ToLowerInvariant();

                            bool match = false;
                            // StartsWith needs the value to begin with the prefix, so a value that
                            // begins with a quote does not pass this test and depends on the
                            // key-name branch.
                            if (!string.IsNullOrEmpty(val) && !string.IsNullOrEmpty(installPrefix) && val.StartsWith(installPrefix, StringComparison.OrdinalIgnoreCase))
                                match = true;
                            else if (tokens.Any(t => IsWordOrExactMatch(appNameLower, t)))
                                match = true;

                            // Key names usually include the extension, as in "myapp.exe"; the dot
                            // counts as a boundary, so token "myapp" matches it.
                            if (match)
                            {
                                // HKLM_32 results are written with the full WOW6432Node path,
                                // while the other views keep their root label followed by the
                                // usual App Paths subpath.
                                string fullPath = (root == "HKLM_32" ? @"HKLM\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\App Paths\" + appName : root + @"\SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\" + appName);
                                results.Add(new RegistryJunkResult
                                {
                                    EntryName = appName,
                                    Path = fullPath,
                                    Confidence = ConfidenceLevel.VeryGood,
                                    Reason = "Windows Uygulama Başlatma Yolu (App Path) kalıntısı",
                                    Selected = true
                                });
                            }
                        }
                        catch { }
                    }
                }
            }
        }

        /// <summary>
        /// Reports Run and RunOnce values that launch something from the install folder or whose
        /// value name matches a token. Each result names one value, not the whole key.
        /// </summary>
        private void ScanStartupRunKeys(ApplicationUninstallerEntry entry, List<string> tokens, List<IJunkResult> results)
        {
            string installPrefix = string.IsNullOrWhiteSpace(entry.InstallLocation) ? "" : Path.GetFullPath(entry.InstallLocation).TrimEnd('\\') + Path.DirectorySeparatorChar;

            var paths = new[]
            {
                (Root: @"HKLM", Sub: @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run"),
                (Root: @"HKLM", Sub: @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce"),
                (Root: @"HKCU", Sub: @"Software\Microsoft\Windows\CurrentVersion\Run"),
                (Root: @"HKCU", Sub: @"Software\Microsoft\Windows\CurrentVersion\RunOnce"),
                (Root: @"HKLM_32", Sub: @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Run")
            };

            foreach (var (root, subKeyPath) in paths)
            {
                try
                {
                    // The root label chooses the hive: Registry.CurrentUser for HKCU, the 32-bit
                    // LocalMachine view for HKLM_32, and the default LocalMachine otherwise.
                    RegistryKey hive = root == "HKCU" ? Registry.CurrentUser : (root == "HKLM_32" ? RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32) : Registry.LocalMachine);
                    using RegistryKey key = hive.OpenSubKey(subKeyPath);
                    if (key == null) continue;

                    // Each value is one startup item, and values with empty data are skipped
                    // before any matching.
                    foreach (var valName in key.GetValueNames())
                    {
                        string value = key.GetValue(valName)?.ToString();
                        if (string.IsNullOrEmpty(value)) continue;

                        string valLower = value.ToLowerInvariant();
                        bool match = false;

                        // Contains rather than StartsWith, so quoted command lines with arguments
                        // still match: "\"c:\apps\my\tray.exe\" /min" contains "c:\apps\my\". Both
                        // sides are lower-cased, so the test ignores case.
                        if (!string.IsNullOrEmpty(installPrefix) && valLower.Contains(installPrefix.ToLowerInvariant()))
                            match = true;
                        else if (tokens.Any(t => IsWordOrExactMatch(valName.ToLowerInvariant(), t)))
                            match = true;

                        if (match)
                        {
                            // HKLM_32 is reported as HKLM with the WOW6432Node subpath kept, so
                            // the result path reads like a native registry path.
                            string cleanRoot = root == "HKLM_32" ? "HKLM" : root;
                            results.Add(new RegistryJunkResult
                            {
                                EntryName = valName,
                                Path = cleanRoot + @"\" + subKeyPath,
                                ValueName = valName,
                                Confidence = ConfidenceLevel.VeryGood,
                                Reason = "Başlangıçta otomatik çalıştırma kayıt defteri girdisi (Run/RunOnce)",
                                Selected = true
                            });
                        }
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Two passes: context-menu handler keys under several class roots, matched by name, then
        /// COM classes whose server path lies inside the install folder.
        /// </summary>
        private void ScanShellExtensionsAndCom(ApplicationUninstallerEntry entry, List<string> tokens, List<IJunkResult> results)
        {
            string installPrefix = string.IsNullOrWhiteSpace(entry.InstallLocation) ? "" : Path.GetFullPath(entry.InstallLocation).TrimEnd('\\') + Path.DirectorySeparatorChar;

            // 1. Shell Context Menu Handlers
            var shellHandlers = new[]
            {
                @"*\shellex\ContextMenuHandlers",
                @"Directory\shellex\ContextMenuHandlers",
                @"Directory\Background\shellex\ContextMenuHandlers",
                @"Drive\shellex\ContextMenuHandlers",
                @"Folder\shellex\ContextMenuHandlers"
            };

            foreach (var hPath in shellHandlers)
            {
                try
                {
                    using RegistryKey hKey = Registry.ClassesRoot.OpenSubKey(hPath);
                    if (hKey == null) continue;
                    // Handler key names are compared with the tokens; a handler key named by a
                    // GUID will not match any token.
                    foreach (var hName in hKey.GetSubKeyNames())
                    {
                        string hLower = hName.ToLowerInvariant();
                        if (tokens.Any(t => IsWordOrExactMatch(hLower, t)))
                        {
                            results.Add(new RegistryJunkResult
                            {
                                EntryName = hName,
                                Path = @"HKCR\" + hPath + @"\" + hName,
                                Confidence = ConfidenceLevel.VeryGood,
                                Reason = "Windows Gezgini sağ tık içerik menüsü eklentisi (Shell Extension)",
                                Selected = true
                            });
                        }
                    }
                }
                catch { }
            }

            // 2. COM CLSID referansları
            if (!string.IsNullOrEmpty(installPrefix))
            {
                // The COM pass runs only with an install prefix and walks all CLSID keys. Errors
                // on a single class are caught inside the loop, so one unreadable class does not
                // stop the walk.
                try
                {
                    using RegistryKey classesRoot = Registry.ClassesRoot.OpenSubKey("CLSID");
                    if (classesRoot != null)
                    {
                        foreach (var cGuid in classesRoot.GetSubKeyNames())
                        {
                            try
                            {
                                using RegistryKey cKey = classesRoot.OpenSubKey(cGuid);
                                if (cKey == null) continue;

                                // Checks the in-process server first, then the local server. The
                                // first match reports the class once, and break skips the second
                                // check.
                                string[] sub = { "InprocServer32", "LocalServer32" };
                                foreach (var s in sub)
                                {
                                    using RegistryKey sKey = cKey.OpenSubKey(s);
                                    if (sKey == null) continue;

                                    // The default value holds the server file path; the class
                                    // matches when that path begins with the prefix, ignoring
                                    // case.
                                    string defVal = sKey.GetValue(null)?.ToString();
                                    if (!string.IsNullOrEmpty(defVal) && defVal.StartsWith(installPrefix, StringComparison.OrdinalIgnoreCase))
                                    {
                                        results.Add(new RegistryJunkResult
                                        {
                                            EntryName = cGuid,
                                            Path = @"HKCR\CLSID\" + cGuid,
                                            Confidence = ConfidenceLevel.VeryGood,
                                            Reason = "Kaldırılan uygulamanın DLL/EXE dosyasına bağlı artık COM Nesnesi (CLSID)",
                                            Selected = true
                                        });
                                        break;
                                    }
                                }
                            }
                            catch { }
                        }
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Reports MuiCache values whose names are paths inside the install folder, and returns at
        /// once when there is no install location.
        /// </summary>
        private void ScanMuiCache(ApplicationUninstallerEntry entry, List<IJunkResult> results)
        {
            string installPrefix = string.IsNullOrWhiteSpace(entry.InstallLocation) ? "" : Path.GetFullPath(entry.InstallLocation).TrimEnd('\\') + Path.DirectorySeparatorChar;
            if (string.IsNullOrEmpty(installPrefix)) return;

            // Both key locations are tried under HKCU. Either may be missing; a null key just
            // moves on to the next.
            var muiKeys = new[]
            {
                @"Software\Classes\Local Settings\Software\Microsoft\Windows\Shell\MuiCache",
                @"Local Settings\Software\Microsoft\Windows\Shell\MuiCache"
            };

            foreach (var subPath in muiKeys)
            {
                try
                {
                    using RegistryKey key = Registry.CurrentUser.OpenSubKey(subPath);
                    if (key == null) continue;
                    foreach (var name in key.GetValueNames())
                    {
                        // Value names are file paths, possibly with a suffix added, and only their
                        // start is compared. "C:\Apps\My\app.exe.FriendlyAppName" matches the
                        // prefix "C:\Apps\My\".
                        if (name.StartsWith(installPrefix, StringComparison.OrdinalIgnoreCase))
                        {
                            results.Add(new RegistryJunkResult
                            {
                                EntryName = Path.GetFileName(name),
                                Path = @"HKCU\" + subPath,
                                ValueName = name,
                                Confidence = ConfidenceLevel.VeryGood,
                                Reason = "Windows Shell MuiCache uygulama ve simge önbellek kaydı",
                                Selected = true
                            });
                        }
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Reports compatibility-layer and Compatibility Assistant store values whose names are
        /// paths inside the install folder.
        /// </summary>
        private void ScanAppCompatFlags(ApplicationUninstallerEntry entry, List<IJunkResult> results)
        {
            string installPrefix = string.IsNullOrWhiteSpace(entry.InstallLocation) ? "" : Path.GetFullPath(entry.InstallLocation).TrimEnd('\\') + Path.DirectorySeparatorChar;
            if (string.IsNullOrEmpty(installPrefix)) return;

            var layerKeys = new[]
            {
                (Root: @"HKCU", Sub: @"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers"),
                (Root: @"HKLM", Sub: @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers"),
                (Root: @"HKCU", Sub: @"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Compatibility Assistant\Store")
            };

            foreach (var (root, sub) in layerKeys)
            {
                try
                {
                    // Only HKCU and HKLM labels occur in this list, so any root other than HKCU
                    // opens LocalMachine.
                    RegistryKey hive = root == "HKCU" ? Registry.CurrentUser : Registry.LocalMachine;
                    using RegistryKey key = hive.OpenSubKey(sub);
                    if (key == null) continue;

                    foreach (var name in key.GetValueNames())
                    {
                        // As in MuiCache, the value name itself is the path and its data is not
                        // read. Each hit becomes a value result under the key it was found in.
                        if (name.StartsWith(installPrefix, StringComparison.OrdinalIgnoreCase))
                        {
                            results.Add(new RegistryJunkResult
                            {
                                EntryName = Path.GetFileName(name),
                                Path = root + @"\" + sub,
                                ValueName = name,
                                Confidence = ConfidenceLevel.VeryGood,
                                Reason = "Windows Uyumluluk ve AppCompat geçmiş girdisi",
                                Selected = true
                            });
                        }
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Reports firewall rule values whose data mentions the install folder anywhere. Each
        /// result names a single value under the shared rules key.
        /// </summary>
        private void ScanFirewallRules(ApplicationUninstallerEntry entry, List<IJunkResult> results)
        {
            if (string.IsNullOrWhiteSpace(entry.InstallLocation)) return;

            try
            {
                using RegistryKey fKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\FirewallRules", true);
                // The key is opened for writing. If that open throws, the catch ends this scan
                // with no firewall results.
                if (fKey == null) return;

                string installPrefix = Path.GetFullPath(entry.InstallLocation).TrimEnd('\\') + Path.DirectorySeparatorChar;
                foreach (var name in fKey.GetValueNames())
                {
                    string valStr = fKey.GetValue(name)?.ToString();
                    // Rule data is compared as text, so the prefix is found wherever it appears in
                    // the rule string, ignoring case.
                    if (!string.IsNullOrWhiteSpace(valStr) && valStr.IndexOf(installPrefix, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        results.Add(new RegistryJunkResult
                        {
                            EntryName = name,
                            Path = @"HKLM\SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\FirewallRules",
                            ValueName = name,
                            Confidence = ConfidenceLevel.VeryGood,
                            Reason = "Uygulamaya ait geçersiz Windows Güvenlik Duvarı kuralı",
                            Selected = true
                        });
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Matches prefetch files by file-name prefix, using only the first three tokens.
        /// </summary>
        private void ScanPrefetch(List<string> tokens, List<IJunkResult> results)
        {
            try
            {
                string prefetchDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Prefetch");
                if (!Directory.Exists(prefetchDir)) return;

                // Take(3) uses the leading tokens in GetMatchTokens' order, for example name,
                // publisher and first name word when all of them qualify.
                foreach (var tk in tokens.Take(3))
                {
                    if (tk.Length < 3) continue;
                    string upToken = tk.ToUpperInvariant();
                    // The pattern "TOKEN*.pf" is a plain prefix, not word-bounded, so token
                    // "myapp" also finds "MYAPPHELPER.EXE-xxxx.pf". A file found by two tokens is
                    // added twice, and only ScanMultiple's deduplication removes the repeat.
                    var pfs = Directory.GetFiles(prefetchDir, upToken + "*.pf");
                    foreach (var pf in pfs)
                    {
                        results.Add(new FileSystemJunkResult
                        {
                            EntryName = Path.GetFileName(pf),
                            Path = pf,
                            IsDirectory = false,
                            Confidence = ConfidenceLevel.VeryGood,
                            Reason = "Windows Prefetch çalıştırma hızlandırma önbellek dosyası",
                            Selected = true
                        });
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Matches .dmp files in the local CrashDumps folder by word-bounded name;
        /// "myapp.exe.1234.dmp" matches token "myapp". These results are rated Good, not VeryGood.
        /// </summary>
        private void ScanWerDumps(List<string> tokens, List<IJunkResult> results)
        {
            if (tokens.Count == 0) return;

            try
            {
                string werDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CrashDumps");
                if (Directory.Exists(werDir))
                {
                    var dumps = Directory.GetFiles(werDir, "*.dmp");
                    foreach (var dump in dumps)
                    {
                        string fname = Path.GetFileName(dump).ToLowerInvariant();
                        if (tokens.Any(t => IsWordOrExactMatch(fname, t)))
                        {
                            results.Add(new FileSystemJunkResult
                            {
                                EntryName = Path.GetFileName(dump),
                                Path = dump,
                                IsDirectory = false,
                                Confidence = ConfidenceLevel.Good,
                                Reason = "Windows Hata Raporlama çökme döküm dosyası (Crash Dump)",
                                Selected = true
                            });
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// UserAssist value names are stored ROT13-encoded. Each name is decoded before token
        /// matching, and the stored encoded name is kept as ValueName so the same value can be
        /// found again for deletion.
        /// </summary>
        private void ScanUserAssist(List<string> tokens, List<IJunkResult> results)
        {
            try
            {
                string guidBase = @"Software\Microsoft\Windows\CurrentVersion\Explorer\UserAssist";
                using RegistryKey baseKey = Registry.CurrentUser.OpenSubKey(guidBase);
                if (baseKey == null) return;

                foreach (var g in baseKey.GetSubKeyNames())
                {
                    using RegistryKey countKey = baseKey.OpenSubKey(g + @"\Count", true);
                    // A GUID subkey without a Count child is skipped; any exception ends the whole
                    // UserAssist scan through the outer catch.
                    if (countKey == null) continue;

                    foreach (var name in countKey.GetValueNames())
                    {
                        // A decoded path such as "c:\apps\my\myapp.exe" matches token "myapp",
                        // because a backslash and a dot bound it.
                        string decoded = Rot13(name).ToLowerInvariant();
                        if (tokens.Any(t => IsWordOrExactMatch(decoded, t)))
                        {
                            // EntryName shows the decoded text, while ValueName keeps the stored
                            // encoded name that the registry actually holds.
                            results.Add(new RegistryJunkResult
                            {
                                EntryName = Rot13(name),
                                Path = @"HKCU\Software\Microsoft\Windows\CurrentVersion\Explorer\UserAssist\" + g + @"\Count",
                                ValueName = name,
                                Confidence = ConfidenceLevel.VeryGood,
                                Reason = "UserAssist uygulama çalıştırma geçmişi girdisi",
                                Selected = true
                            });
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Matches snapshot shortcut files by name without extension, by word or by Sift4
        /// similarity of at least 0.88, the strictest similarity threshold in this class.
        /// </summary>
        private void ScanShortcutsAndRecent(List<string> tokens, JunkScanContext context, List<IJunkResult> results)
        {
            foreach (var shortcutPath in context.ShortcutFiles)
            {
                string fname = System.IO.Path.GetFileNameWithoutExtension(shortcutPath).ToLowerInvariant();
                if (tokens.Any(t => IsWordOrExactMatch(fname, t) || Sift4.GetSimilarityNormalized(fname, t, 5) >= 0.88))
                {
                    results.Add(new FileSystemJunkResult
                    {
                        EntryName = System.IO.Path.GetFileName(shortcutPath),
                        Path = shortcutPath,
                        IsDirectory = false,
                        Confidence = ConfidenceLevel.VeryGood,
                        Reason = "Masaüstü veya Başlat menüsü kısayol kalıntısı",
                        Selected = true
                    });
                }
            }
        }

        /// <summary>
        /// Looks through machine-wide Windows Installer product records and reports each product
        /// whose display name equals cleanName, or whose install location equals the entry's, as
        /// two registry results.
        /// </summary>
        private void ScanMsiOrphanedProducts(ApplicationUninstallerEntry entry, string cleanName, List<IJunkResult> results)
        {
            // Cleaned names shorter than three characters return early, even when an
            // install-location match would still be possible.
            if (cleanName.Length < 3) return;
            try
            {
                using RegistryKey root = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Products");
                if (root != null)
                {
                    foreach (var pk in root.GetSubKeyNames())
                    {
                        try
                        {
                            using RegistryKey infoKey = root.OpenSubKey(pk + @"\InstallProperties");
                            if (infoKey != null)
                            {
                                string dispName = infoKey.GetValue("DisplayName")?.ToString();
                                string insLoc = infoKey.GetValue("InstallLocation")?.ToString();

                                bool isMatch = false;
                                // Equality ignores case against the cleaned name: DisplayName
                                // "MyApp" equals cleanName "myapp", but "MyApp 2.1" does not.
                                if (!string.IsNullOrEmpty(dispName) && dispName.Equals(cleanName, StringComparison.OrdinalIgnoreCase))
                                    isMatch = true;
                                else if (!string.IsNullOrWhiteSpace(entry.InstallLocation) && !string.IsNullOrEmpty(insLoc) &&
                                         Path.GetFullPath(insLoc).TrimEnd('\\').Equals(Path.GetFullPath(entry.InstallLocation).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                                    isMatch = true;

                                if (isMatch)
                                {
                                    results.Add(new RegistryJunkResult
                                    {
                                        EntryName = dispName ?? pk,
                                        Path = @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Products\" + pk,
                                        Confidence = ConfidenceLevel.VeryGood,
                                        Reason = "Windows Installer (MSI) ürün kayıt kalıntısı",
                                        Selected = true
                                    });
                                    // The second result points at the key with the same product
                                    // key name under HKCR\Installer\Products.
                                    results.Add(new RegistryJunkResult
                                    {
                                        EntryName = pk,
                                        Path = @"HKCR\Installer\Products\" + pk,
                                        Confidence = ConfidenceLevel.VeryGood,
                                        Reason = "Windows Installer (MSI) ürün referans kalıntısı",
                                        Selected = true
                                    });
                                }
                            }
                        }
                        catch { }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Reports the entry's own uninstall key if it still exists after the uninstall has run.
        /// </summary>
        private void ScanRegistryUninstallKey(ApplicationUninstallerEntry entry, List<IJunkResult> results)
        {
            if (string.IsNullOrWhiteSpace(entry.RegistryPath)) return;

            try
            {
                // ParseRegistryPath splits the stored path into hive, subkey and view. If it
                // throws, the catch skips the result.
                var (hive, subKeyPath, view) = RegistryJunkResult.ParseRegistryPath(entry.RegistryPath);
                using RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view);
                using RegistryKey key = baseKey.OpenSubKey(subKeyPath);

                if (key != null)
                {
                    results.Add(new RegistryJunkResult
                    {
                        EntryName = Path.GetFileName(entry.RegistryPath),
                        Path = entry.RegistryPath,
                        Confidence = ConfidenceLevel.VeryGood,
                        Reason = "Kaldırma sonrası sistemde kalan uninstaller kayıt defteri girdisi",
                        Selected = true
                    });
                }
            }
            catch { }
        }
        #endregion

        #region Cleaner & Backup

        /// <summary>
        /// Deletes the given results and returns how many reported success. The backup folder is
        /// created first so Delete calls can write into it.
        /// </summary>
        public static int CleanJunk(IEnumerable<IJunkResult> items, string backupDir)
        {
            int successCount = 0;
            Directory.CreateDirectory(backupDir);

            // Only selected results above Bad are touched. This is how ScanJunk's blacklist pass
            // keeps flagged paths from being deleted even if the caller passes them in.
            foreach (var item in items.Where(x => x.Selected && x.Confidence > ConfidenceLevel.Bad))
            {
                try
                {
                    // A false return and an exception both count as failure, and the loop then
                    // continues with the next item.
                    if (item.Delete(backupDir))
                    {
                        successCount++;
                    }
                }
                catch { }
            }
            // The count can be lower than the number of selected items, and it does not say which
            // ones failed.
            return successCount;
        }

        /// <summary>
        /// İsimlendirmeyi çözme algoritması (ROT13). (UserAssist kayıtları ROT13 ile şifreli tutulur)
        /// </summary>
        public static string Rot13(string input)
        {
            // Rotates ASCII letters by 13 within their case and leaves every other character
            // unchanged, including non-ASCII letters. Applying it twice returns the original text.
            char[] array = input.ToCharArray();
            for (int i = 0; i < array.Length; i++)
            {
                int number = array[i];
                // 97 to 122 is "a" to "z". Letters after "m" (109) move back 13 and the others
                // move forward 13: "a" 97 becomes 110 "n", and "z" 122 becomes 109 "m".
                if (number >= 97 && number <= 122)
                {
                    if (number > 109) number -= 13;
                    else number += 13;
                }
                else if (number >= 65 && number <= 90)
                {
                    // 65 to 90 is "A" to "Z", with "M" at 77 as the split: "N" 78 becomes 65 "A",
                    // and "A" 65 becomes 78 "N".
                    if (number > 77) number -= 13;
                    else number += 13;
                }
                // Digits, backslashes, dots and other non-letters reach this line with their value
                // unchanged.
                array[i] = (char)number;
            }
            return new string(array);
        }
        #endregion
    }
}
