/*
 * A junk entry whose removal is any caller-supplied function. Delete returns that function's
 * result, true when no function is set, and false when it throws.
 */
using System;

namespace AlvaRel.Core.Models
{
    public class GenericJunkResult : IJunkResult
    {
        public string EntryName { get; set; } = string.Empty;
    public string Path { get; set; } = string.Empty;
 public JunkType Type { get; set; }
        public ConfidenceLevel Confidence { get; set; } = ConfidenceLevel.Good;
 public string Reason { get; set; } = string.Empty;
        public bool Selected { get; set; } = true;
        public Func<bool> CustomAction { get; set; } = null!;

        public bool Delete(string backupDir)
     {
 try
            {
  return CustomAction?.Invoke() ?? true;
    }
            catch
  {
     return false;
   }
        }
  }
}
