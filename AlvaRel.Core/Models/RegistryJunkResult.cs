/*
 * A registry key or single value reported as junk. Delete first exports the target with reg.exe
 * into backupDir, then opens the hive in the view chosen by ParseRegistryPath and removes the key
 * tree or the value. Paths may use short or long hive names. An HKLM_32 prefix or a WOW6432Node
 * segment selects the 32-bit view for both the export and the delete. The export's failure does
 * not stop the deletion.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace AlvaRel.Core.Models
{
    public class RegistryJunkResult : IJunkResult
    {
        public string EntryName { get; set; } = string.Empty;
        public string Path { get; set; } = string.Empty;
        public string? ValueName { get; set; } = null;
        /// <summary>
        /// A null ValueName means the whole key; any name, even an empty one, means a single value.
        /// </summary>
        public JunkType Type => ValueName == null ? JunkType.RegistryKey : JunkType.RegistryValue;
        public ConfidenceLevel Confidence { get; set; } = ConfidenceLevel.Good;
        public string Reason { get; set; } = string.Empty;
        public bool Selected { get; set; } = true;

        public bool Delete(string backupDir)
        {
            try
            {
                BackupToReg(backupDir);

                var (rootHive, subPath, view) = ParseRegistryPath(Path);
                using var baseKey = RegistryKey.OpenBaseKey(rootHive, view);

                if (ValueName == null)
                {
                    // The key is opened only to test that it exists, so a missing key returns
                    // false; DeleteSubKeyTree itself would not throw for it.
                    using var keyToDelete = baseKey.OpenSubKey(subPath);
                    if (keyToDelete == null) return false;
                    baseKey.DeleteSubKeyTree(subPath, throwOnMissingSubKey: false);
                }
                else
                {
                    // DeleteValue needs the parent opened writable; a value that is already gone
                    // still counts as success.
                    using var parentKey = baseKey.OpenSubKey(subPath, writable: true);
                    if (parentKey == null) return false;
                    parentKey.DeleteValue(ValueName, throwOnMissingValue: false);
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        private void BackupToReg(string backupDir)
        {
            try
            {
                Directory.CreateDirectory(backupDir);
                string regExportPath = Path;
                string regViewArg = "";

                // reg.exe has no HKLM_32 root, so the prefix becomes HKLM and /reg:32 selects the
                // 32-bit view, matching what ParseRegistryPath does for the delete.
                if (regExportPath.StartsWith("HKLM_32\\", StringComparison.OrdinalIgnoreCase))
                {
                    regExportPath = "HKLM\\" + regExportPath.Substring("HKLM_32\\".Length);
                    regViewArg = "/reg:32";
                }
                else if (regExportPath.Contains("WOW6432Node", StringComparison.OrdinalIgnoreCase))
                {
                    regViewArg = "/reg:32";
                }

                // Backslashes, slashes, colons and the other characters not allowed in file names
                // become underscores, so HKCU\Software\Foo gives HKCU_Software_Foo. The timestamp,
                // to the second, keeps repeated backups apart.
                var safeName = Regex.Replace(Path, @"[\\\/:\*\?""<>\|]", "_");
                var backupFile = System.IO.Path.Combine(backupDir, $"reg_backup_{DateTime.Now:yyyyMMdd_HHmmss}_{safeName}.reg");
                
                var psi = new ProcessStartInfo("reg.exe")
                {
                 CreateNoWindow = true,
                    UseShellExecute = false
                };
                // ArgumentList passes each part as its own argument, so key paths with spaces need
                // no quoting; /y overwrites an existing file without asking.
                psi.ArgumentList.Add("export");
                psi.ArgumentList.Add(regExportPath);
                psi.ArgumentList.Add(backupFile);
                psi.ArgumentList.Add("/y");
                if (regViewArg.Length > 0) psi.ArgumentList.Add(regViewArg);
                using var p = Process.Start(psi);
                // Waits at most three seconds. If reg.exe is still running, the deletion goes
                // ahead, and disposing the handle does not stop the process.
                p?.WaitForExit(3000);
            }
            catch { }
        }

        /// <summary>
        /// Splits at the first backslash. HKLM_32\SOFTWARE\Foo gives LocalMachine, SOFTWARE\Foo and
        /// the 32-bit view, while HKCU alone gives CurrentUser with an empty subpath. An unknown
        /// root name falls back to LocalMachine.
        /// </summary>
        public static (RegistryHive rootHive, string subPath, RegistryView view) ParseRegistryPath(string fullPath)
   {
            var view = RegistryView.Default;
            string pathWorking = fullPath;

            if (pathWorking.StartsWith("HKLM_32\\", StringComparison.OrdinalIgnoreCase))
            {
                view = RegistryView.Registry32;
                pathWorking = "HKLM\\" + pathWorking.Substring("HKLM_32\\".Length);
            }
            else if (pathWorking.Contains("WOW6432Node", StringComparison.OrdinalIgnoreCase))
            {
                view = RegistryView.Registry32;
            }

            int firstSlash = pathWorking.IndexOf('\\');
            string rootStr = firstSlash > 0 ? pathWorking.Substring(0, firstSlash) : pathWorking;
            string subPath = firstSlash > 0 ? pathWorking.Substring(firstSlash + 1) : "";

            var rootHive = rootStr.ToUpperInvariant() switch
            {
                "HKLM" or "HKEY_LOCAL_MACHINE" => RegistryHive.LocalMachine,
           "HKCU" or "HKEY_CURRENT_USER" => RegistryHive.CurrentUser,
    "HKCR" or "HKEY_CLASSES_ROOT" => RegistryHive.ClassesRoot,
       "HKU" or "HKEY_USERS" => RegistryHive.Users,
            _ => RegistryHive.LocalMachine
         };

            return (rootHive, subPath, view);
        }
    }
}
