/*
 * Runs the full application discovery and collapses repeated reports of the same application into
 * one entry. DiscoverAllAsync reads the registry first, then runs the Store, Steam, Chocolatey and
 * Scoop sources in parallel and passes every entry through InstallLocationGenerator before
 * merging. The merged install locations feed the orphan directory scan, and its results are merged
 * again with the rest. MergeResults keeps the first entry it sees for each application and lets
 * later duplicates fill that entry's empty fields through Enrich, so the order in which entries
 * arrive decides which one survives.
 */
using AlvaRel.Core.Models;
using AlvaRel.Core.Algorithms;
using AlvaRel.Core.InfoAdders;

namespace AlvaRel.Core.Discovery;

/// <summary>
/// Uygulamaların toplu taranmasını, hızlı tekilleştirme algoritması (Sift4) 
/// ile birleştirilmesini sağlayan modern, asenkron tarama boru hattı.
/// </summary>
public class DiscoveryPipeline
{
    /// <summary>
    /// Tarama işleminin ilerlemesini bildiren olay (Şu anki aşamanın adı, Yüzde).
    /// </summary>
    public event Action<string, int>? OnProgress;

    /// <summary>
    /// Progress is reported at 10, 30, 50, 70, 90 and 100, and the 70 step fires only when orphans
    /// are scanned. Store and Steam depend on their flags, while Chocolatey and Scoop always run.
    /// </summary>
    public async Task<List<ApplicationUninstallerEntry>> DiscoverAllAsync(
        bool includeStoreApps = true, 
        bool includeOrphaned = true,
        bool includeSteam = true)
    {
        var registryFactory = new RegistryFactory();
        OnProgress?.Invoke("Kayıt defteri taranıyor...", 10);

        var registryEntries = await Task.Run(() => registryFactory.GetUninstallerEntries().ToList());
        var allEntries = new List<ApplicationUninstallerEntry>(registryEntries);

        var parallelTasks = new List<Task<IEnumerable<ApplicationUninstallerEntry>>>();

        if (includeStoreApps)
        {
            parallelTasks.Add(Task.Run(() => new StoreAppFactory().GetUninstallerEntries()));
        }

        if (includeSteam)
        {
            parallelTasks.Add(Task.Run(() => new SteamFactory().GetUninstallerEntries()));
        }

        parallelTasks.Add(Task.Run(() => new ChocolateyFactory().GetUninstallerEntries()));
        parallelTasks.Add(Task.Run(() => new ScoopFactory().GetUninstallerEntries()));

        OnProgress?.Invoke("Paket yöneticileri ve platformlar taranıyor...", 30);

        // WhenAll returns results in the order the tasks were added, not the order they finish.
        // After the registry, merge precedence is therefore Store, Steam, Chocolatey, Scoop, for
        // whichever of them are enabled.
        var parallelResults = await Task.WhenAll(parallelTasks);
        foreach (var result in parallelResults)
        {
            allEntries.AddRange(result);
        }

        OnProgress?.Invoke("Kurulum konumları ve kimlikler çözümleniyor...", 50);
        
        // Every entry passes through the generator before the first merge, so MergeResults
        // compares the entries as the generator left them.
        var locationGenerator = new InstallLocationGenerator();
        foreach (var entry in allEntries)
        {
            locationGenerator.AddInfo(entry);
        }
        
        var mergedRegistered = await Task.Run(() => MergeResults(allEntries));

        if (includeOrphaned)
        {
            OnProgress?.Invoke("Sürücüler yetim ve sahipsiz klasörler için taranıyor...", 70);
            // Only locations from the merged list count as known, with blank ones dropped.
            // DirectoryFactory then skips any folder that equals, lies inside, or contains one of
            // them.
            var knownLocations = mergedRegistered.Select(x => x.InstallLocation).Where(x => !string.IsNullOrWhiteSpace(x)).ToList();

            var orphanedEntries = await Task.Run(() => new DirectoryFactory(knownLocations).GetUninstallerEntries().ToList());
            mergedRegistered.AddRange(orphanedEntries);
        }

        OnProgress?.Invoke("Sonuçlar birleştiriliyor ve tekilleştiriliyor...", 90);
        // Registered entries precede orphans in this list. An orphan that matches by bundle key,
        // location or name therefore only fills empty fields of the registered entry.
        var finalEntries = await Task.Run(() => MergeResults(mergedRegistered));

        OnProgress?.Invoke("Tarama tamamlandı.", 100);
        return finalEntries;
    }

    /// <summary>
    /// Tüm girdileri tekilleştirerek (Deduplication); eksik metadata, ikon ve yükleyiciyi zenginleştirir.
    /// </summary>
    public static List<ApplicationUninstallerEntry> MergeResults(IEnumerable<ApplicationUninstallerEntry> entries)
    {
        // Entries are handled in input order. Each one is tried against bundle key, then
        // normalized install location, then exact normalized name, then fuzzy name; the first hit
        // merges it, and an entry with no hit becomes a new kept primary.
        var merged = new List<ApplicationUninstallerEntry>();
        var byBundleKey = new Dictionary<Guid, ApplicationUninstallerEntry>();
        var byLocation = new Dictionary<string, ApplicationUninstallerEntry>(StringComparer.OrdinalIgnoreCase);
        var byNormalizedName = new Dictionary<string, ApplicationUninstallerEntry>(StringComparer.OrdinalIgnoreCase);
        // İlk kelimeye göre gruplar — O(1) arama için
        var byFirstWord = new Dictionary<string, List<(ApplicationUninstallerEntry Entry, string NormName, string Publisher)>>(StringComparer.OrdinalIgnoreCase);

        foreach (var entry in entries)
        {
            // Entries with no display name are dropped entirely, not merged.
            if (string.IsNullOrWhiteSpace(entry.DisplayName)) continue;

            // 1. Bundle Key Match
            if (entry.BundleProviderKey != Guid.Empty)
            {
                if (byBundleKey.TryGetValue(entry.BundleProviderKey, out var existingByBundle))
                {
                    Enrich(existingByBundle, entry);
                    continue;
                }
            }

            // 2. Exact Installation Location Match
            if (!string.IsNullOrWhiteSpace(entry.InstallLocation))
            {
                try
                {
                    // The trailing backslash is trimmed and case is ignored, so C:\Apps\Foo\
                    // matches c:\apps\foo. A location that GetFullPath rejects simply skips this
                    // step.
                    var normalizedLoc = Path.GetFullPath(entry.InstallLocation).TrimEnd('\\');
                    if (byLocation.TryGetValue(normalizedLoc, out var existingByLocation))
                    {
                        Enrich(existingByLocation, entry);
                        continue;
                    }
                }
                catch { }
            }

            var normName = Sift4.NormalizeName(entry.DisplayName);
            ApplicationUninstallerEntry? similarMatch = null;

            // 3. Exact Normalized Name Match
            if (byNormalizedName.TryGetValue(normName, out var existingByName))
            {
                Enrich(existingByName, entry);
                continue;
            }

            // 4. Fuzzy Match (Sift4) — O(1) ön filtreleme ile
            // İlk kelimeyi al (en az 3 karakterse grupla)
            var firstWordKey = normName.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
            
            // Fuzzy comparison only looks at entries whose normalized name starts with the same
            // first word of at least three characters. So foo editor and foo viewer share the
            // bucket foo, while a name starting with fo is never fuzzy-matched or bucketed.
            if (firstWordKey.Length >= 3 && byFirstWord.TryGetValue(firstWordKey, out var candidates))
            {
                foreach (var candidate in candidates)
                {
                    // A name score above 0.88 is required. If either publisher is blank that is
                    // enough; otherwise the publishers must also score above 0.70. The first
                    // passing candidate, in the order they were added, wins.
                    if (Sift4.GetSimilarityNormalized(candidate.NormName, normName, 5) > 0.88)
                    {
                        if (string.IsNullOrWhiteSpace(candidate.Publisher) || string.IsNullOrWhiteSpace(entry.Publisher))
                        {
                            similarMatch = candidate.Entry;
                            break;
                        }

                        if (Sift4.GetSimilarityNormalized(candidate.Publisher, entry.Publisher, 5) > 0.70)
                        {
                            similarMatch = candidate.Entry;
                            break;
                        }
                    }
                }
            }

            if (similarMatch != null)
            {
                Enrich(similarMatch, entry);
                continue;
            }

            // No match found, add as new entrant
            merged.Add(entry);

            // Only kept primaries are indexed; a merged duplicate adds none of its keys. A later
            // entry that shares only that duplicate's location or bundle key is therefore not
            // matched through it.
            if (entry.BundleProviderKey != Guid.Empty)
                byBundleKey[entry.BundleProviderKey] = entry;

            if (!string.IsNullOrWhiteSpace(entry.InstallLocation))
            {
                try
                {
                    byLocation[Path.GetFullPath(entry.InstallLocation).TrimEnd('\\')] = entry;
                }
                catch { }
            }

            if (!string.IsNullOrWhiteSpace(normName))
            {
                byNormalizedName[normName] = entry;
                // İlk kelimeye göre grupla (O(1) aday filtreleme için)
                if (firstWordKey.Length >= 3)
                {
                    if (!byFirstWord.TryGetValue(firstWordKey, out var list))
                    {
                        list = new List<(ApplicationUninstallerEntry, string, string)>(4);
                        byFirstWord[firstWordKey] = list;
                    }
                    list.Add((entry, normName, entry.Publisher ?? ""));
                }
            }
        }

        // Sorted by DisplayName with the default comparer, so the input order does not show in the
        // result.
        return merged.OrderBy(x => x.DisplayName).ToList();
    }

    /// <summary>
    /// Fills only the fields that are empty on primary, taking them from secondary; values primary
    /// already has are never replaced, and DisplayName, Publisher and the orphan flags are left
    /// alone. Empty means blank text, zero EstimatedSize bytes, DateTime.MinValue for InstallDate
    /// and Unknown for UninstallerKind, so a primary marked SimpleDelete keeps that kind.
    /// </summary>
    private static void Enrich(ApplicationUninstallerEntry primary, ApplicationUninstallerEntry secondary)
    {
        if (string.IsNullOrWhiteSpace(primary.InstallLocation) && !string.IsNullOrWhiteSpace(secondary.InstallLocation))
            primary.InstallLocation = secondary.InstallLocation;

        if (string.IsNullOrWhiteSpace(primary.UninstallString) && !string.IsNullOrWhiteSpace(secondary.UninstallString))
            primary.UninstallString = secondary.UninstallString;

        if (string.IsNullOrWhiteSpace(primary.QuietUninstallString) && !string.IsNullOrWhiteSpace(secondary.QuietUninstallString))
            primary.QuietUninstallString = secondary.QuietUninstallString;

        if (primary.EstimatedSize.Bytes == 0 && secondary.EstimatedSize.Bytes > 0)
            primary.EstimatedSize = secondary.EstimatedSize;

        if (string.IsNullOrWhiteSpace(primary.DisplayIcon) && !string.IsNullOrWhiteSpace(secondary.DisplayIcon))
            primary.DisplayIcon = secondary.DisplayIcon;

        if (primary.InstallDate == DateTime.MinValue && secondary.InstallDate != DateTime.MinValue)
            primary.InstallDate = secondary.InstallDate;

        if (primary.UninstallerKind == UninstallerType.Unknown && secondary.UninstallerKind != UninstallerType.Unknown)
            primary.UninstallerKind = secondary.UninstallerKind;
    }
}
