/*
 * Keeps a saved list of paths that junk cleanup must leave alone, stored as JSON under the local
 * application data folder. All state is static: the item list and a case-insensitive set of
 * normalized paths, both guarded by one lock and filled from the file once, on the first query or
 * change. IsExcluded tries the set first, then walks the items for regex matches or targets inside
 * an excluded folder. AddExclusion and RemoveExclusion change both collections together and then
 * save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace AlvaRel.Core.Junk
{
    /// <summary>
    /// One stored exclusion, written to and read from the JSON file as is; Path holds a literal
    /// path or, when IsRegex is set, a regex pattern.
    /// </summary>
    public class ExclusionItem
{
      public string Path { get; set; } = string.Empty;
        public bool IsRegex { get; set; } = false;
        public DateTime AddedAt { get; set; } = DateTime.Now;
        public string Reason { get; set; } = string.Empty;
    }

    public static class ExclusionManager
    {
        /// <summary>
        /// Every member that touches the collections after loading takes this lock. Add and Remove
        /// call Save while holding it, which works because the same thread can enter a C# lock
        /// again.
        /// </summary>
        private static readonly object _lock = new();
        private static readonly HashSet<string> _exactExclusions = new(StringComparer.OrdinalIgnoreCase);
        private static readonly List<ExclusionItem> _items = new();
        private static bool _loaded = false;
        /// <summary>
        /// Set when reading or parsing the file throws; after that, Save returns without writing
        /// for the rest of the process.
        /// </summary>
        private static bool _loadFailed = false;

        public static string ExclusionFilePath
        {
          get
         {
           string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(appData, "AlvaRel", "exclusions.json");
     }
        }

        /// <summary>
        /// The first check skips the lock once loading is done; the second stops two threads that
        /// both passed it from loading twice.
        /// </summary>
        public static void EnsureLoaded()
        {
            if (_loaded) return;
            lock (_lock)
            {
                if (_loaded) return;
                LoadInternal();
                _loaded = true;
            }
        }

        /// <summary>
        /// A missing or unreadable file leaves an empty list; entries with a blank Path are
        /// dropped. An existing file that cannot be read is never overwritten by Save.
        /// </summary>
        private static void LoadInternal()
        {
            _exactExclusions.Clear();
            _items.Clear();
            try
            {
      string path = ExclusionFilePath;
                if (File.Exists(path))
                {
          string json = File.ReadAllText(path);
    var list = JsonSerializer.Deserialize<List<ExclusionItem>>(json);
      if (list != null)
                    {
              foreach (var item in list)
       {
        if (!string.IsNullOrWhiteSpace(item.Path))
                {
    string normalized = NormalizePath(item.Path);
         // Regex entries are normalized and added here too, so a target whose text equals a
         // pattern is excluded without running the regex.
         _exactExclusions.Add(normalized);
         _items.Add(item);
        }
         }
                    }
                }
            }
            catch { _loadFailed = true; }
        }

     /// <summary>
     /// Writes the whole list again; failures are ignored, so a change that could not be saved
     /// lasts only for this run. Nothing is written when the file could not be read at load,
     /// so the exclusions saved in it are kept.
     /// </summary>
     public static void Save()
        {
            lock (_lock)
            {
                if (_loadFailed) return;
                try
                {
        string path = ExclusionFilePath;
       string? dirPath = Path.GetDirectoryName(path);
           if (!string.IsNullOrEmpty(dirPath) && !Directory.Exists(dirPath))
   {
    Directory.CreateDirectory(dirPath);
   }

      string json = JsonSerializer.Serialize(_items, new JsonSerializerOptions { WriteIndented = true });
           File.WriteAllText(path, json);
                }
                catch { }
            }
        }

        public static bool IsExcluded(string? targetPath)
        {
        if (string.IsNullOrWhiteSpace(targetPath)) return false;
         EnsureLoaded();

            string normTarget = NormalizePath(targetPath);

            lock (_lock)
            {
               // 1. Tam Eşleşme (Hızlı Sözlük Kontrolü, O(1))
             if (_exactExclusions.Contains(normTarget))
       return true;

                // 2. Dizin Altı Kontrolü veya Regex Eşleşmesi
        foreach (var item in _items)
                   {
     if (item.IsRegex)
            {
        try
    {
       // The pattern only ever sees backslashes, even if the caller passed forward slashes; an
       // invalid pattern throws and is skipped.
       if (Regex.IsMatch(normTarget, item.Path, RegexOptions.IgnoreCase))
             return true;
                }
            catch { }
    }
    else
       {
         // The separator is appended before the prefix test to keep siblings apart: excluding
         // C:\Data protects C:\Data\a.txt but not C:\DataOld.
         string exNorm = NormalizePath(item.Path);
     if (normTarget.Equals(exNorm, StringComparison.OrdinalIgnoreCase))
        return true;

        // Dizin altı dosya/klasörleri koruma
         if (normTarget.StartsWith(exNorm + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        return true;
   }
        }
            }

       return false;
        }

   /// <summary>
   /// Returns false without saving for a blank path or one whose normalized form is already
   /// present. The item keeps the trimmed text as typed, while the set holds the normalized form.
   /// </summary>
   public static bool AddExclusion(string path, string reason = "Kullanıcı Koruması", bool isRegex = false)
        {
 if (string.IsNullOrWhiteSpace(path)) return false;
            EnsureLoaded();

            lock (_lock)
            {
  string norm = NormalizePath(path);
  if (_exactExclusions.Contains(norm)) return false;

       var newItem = new ExclusionItem
                {
      Path = path.Trim(),
        IsRegex = isRegex,
           AddedAt = DateTime.Now,
      Reason = reason
      };
                _items.Add(newItem);
     _exactExclusions.Add(norm);
                Save();
       return true;
     }
        }

    /// <summary>
    /// Removes every item whose normalized path matches, so entries that differ only in slash
    /// direction, case or trailing separators go together. Returns true only when at least one item
    /// was removed and Save was called.
    /// </summary>
    public static bool RemoveExclusion(string path)
      {
     if (string.IsNullOrWhiteSpace(path)) return false;
            EnsureLoaded();

       lock (_lock)
       {
 string norm = NormalizePath(path);
         int removed = _items.RemoveAll(x => NormalizePath(x.Path).Equals(norm, StringComparison.OrdinalIgnoreCase));
      _exactExclusions.Remove(norm);
           if (removed > 0)
 {
       Save();
   return true;
            }
      }
            return false;
        }

        public static List<ExclusionItem> GetAllExclusions()
        {
            EnsureLoaded();
lock (_lock)
            {
          return new List<ExclusionItem>(_items);
}
        }

   /// <summary>
   /// Blank input gives an empty string. Forward slashes become backslashes, then outer spaces and
   /// trailing backslashes go: ' c:/Temp/Cache/ ' becomes 'c:\Temp\Cache'. Case is kept because the
   /// comparisons ignore it.
   /// </summary>
   private static string NormalizePath(string? p)
        {
       if (string.IsNullOrWhiteSpace(p)) return string.Empty;
          return p.Replace('/', '\\').Trim().TrimEnd('\\');
        }
    }
}
