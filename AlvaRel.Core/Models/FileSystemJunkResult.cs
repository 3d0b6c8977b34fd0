/*
 * A file or folder reported as junk. It is removed by trying the recycle bin first, then permanent
 * deletion, and, for a file that still cannot be deleted, a delete scheduled for the next reboot.
 */
using System;
using System.IO;
using AlvaRel.Core.Native;

namespace AlvaRel.Core.Models
{
    public class FileSystemJunkResult : IJunkResult
    {
        public string EntryName { get; set; } = string.Empty;
        public string Path { get; set; } = string.Empty;
        public bool IsDirectory { get; set; } = false;
        public JunkType Type => IsDirectory ? JunkType.Directory : JunkType.File;
        public ConfidenceLevel Confidence { get; set; } = ConfidenceLevel.Good;
        public string Reason { get; set; } = string.Empty;
        public bool Selected { get; set; } = true;

        public bool Delete(string backupDir)
        {
     try
            {
             // An entry that is already gone returns false, as does any exception, including a
             // failed recursive folder delete.
             if (IsDirectory && !Directory.Exists(Path)) return false;
           if (!IsDirectory && !File.Exists(Path)) return false;

                if (Win32.SendToRecycleBin(Path)) return true;

                if (IsDirectory)
     {
          if (Directory.Exists(Path))
             {
   Directory.Delete(Path, recursive: true);
         return true;
  }
     }
      else
                {
                    if (File.Exists(Path))
            {
    try
                        {
                          File.Delete(Path);
       return true;
      }
       catch
    {
           // True here only means the delete was scheduled; the file stays until the restart.
           return Win32.ScheduleDeleteOnReboot(Path);
        }
               }
     }

     return false;
  }
            catch
            {
                return false;
            }
        }
    }
}
