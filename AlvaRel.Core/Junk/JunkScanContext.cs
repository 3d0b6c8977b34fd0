/*
 * Builds a one-time snapshot of three sources: service entries read from the registry, scheduled
 * task files outside the Microsoft\Windows task folder, and .lnk and .url shortcuts from the
 * desktop, Start Menu, Startup and Recent folders. Each source sits in its own try block, so a
 * failure in one leaves the others intact and the caller gets whatever could be read.
 * CreateSnapshot does not fill AppPaths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

namespace AlvaRel.Core.Junk
{
    public class JunkScanContext
    {
        public List<(string Name, string Path, string DisplayName)> Services { get; set; } = new();
        public List<(string TaskName, string Path, string Content)> ScheduledTasks { get; set; } = new();
        public List<(string RegPath, string ValName, string ExePath, string Type)> AppPaths { get; set; } = new();
        public List<string> ShortcutFiles { get; set; } = new();

        public static JunkScanContext CreateSnapshot()
        {
   var context = new JunkScanContext();

       // 1. Windows Hizmetleri Anlık Belleği
          try
     {
      // Each service is opened in its own try, so one unreadable key skips only that service.
      // Services without an ImagePath are left out, and a missing DisplayName falls back to the
      // key name.
      using (var servicesKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services"))
                {
        if (servicesKey != null)
          {
           foreach (string svcName in servicesKey.GetSubKeyNames())
          {
      try
              {
       using (var svcKey = servicesKey.OpenSubKey(svcName))
   {
   if (svcKey == null) continue;
             string? imgPath = svcKey.GetValue("ImagePath")?.ToString();
 string? dispName = svcKey.GetValue("DisplayName")?.ToString();
          if (!string.IsNullOrWhiteSpace(imgPath))
      {
     context.Services.Add((svcName, imgPath, dispName ?? svcName));
     }
  }
   }
    catch { }
     }
          }
  }
            }
catch { }

   // 2. Görev Zamanlayıcı Görevleri Dizini Anlık Belleği
            try
    {
       string taskDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "Tasks");
      if (Directory.Exists(taskDir))
{
                    foreach (string taskPath in Directory.GetFiles(taskDir, "*", SearchOption.AllDirectories))
                    {
  // The substring test runs on the full file path, so everything under Tasks\Microsoft\Windows is
  // skipped.
  if (!taskPath.Contains(@"\Tasks\Microsoft\Windows", StringComparison.OrdinalIgnoreCase))
         {
      // The name is the path relative to the Tasks folder, so
      // C:\Windows\System32\Tasks\Vendor\Update gives \Vendor\Update. A leading backslash is added
      // if the cut left none.
      string taskName = taskPath.Substring(taskDir.Length).Replace('/', '\\');
  if (!taskName.StartsWith(@"\")) taskName = @"\" + taskName;
   
       string taskContent = "";
         try
          {
     taskContent = File.ReadAllText(taskPath);
   }
 catch { }

     context.ScheduledTasks.Add((taskName, taskPath, taskContent));
        }
   }
                }
   }
      catch { }

  // 3. Kısayol Dosyaları Anlık Dizini
       string[] searchPaths = {
    Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
   Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),
               Environment.GetFolderPath(Environment.SpecialFolder.StartMenu),
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu),
          Environment.GetFolderPath(Environment.SpecialFolder.Programs),
       Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms),
              Environment.GetFolderPath(Environment.SpecialFolder.Startup),
        Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Microsoft\Windows\Recent")
      };

      // Programs lies inside Start Menu and Startup inside Programs, so a shortcut reached from
      // several roots is listed once.
      var seenShortcuts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      foreach (string sp in searchPaths)
 {
                    if (Directory.Exists(sp))
           {
 try
          {
  // With AllDirectories, an exception while listing any subfolder throws out of GetFiles, so that
  // whole root adds nothing while the other roots still run.
  foreach (string file in Directory.GetFiles(sp, "*.*", SearchOption.AllDirectories))
          {
  string ext = Path.GetExtension(file).ToLowerInvariant();
             if (ext == ".lnk" || ext == ".url")
         {
  if (seenShortcuts.Add(file)) context.ShortcutFiles.Add(file);
       }
   }
        }
      catch { }
        }
       }

        return context;
        }
    }
}
