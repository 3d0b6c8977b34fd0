/*
 * Describes one system tweak whose apply and undo steps are delegates set by its creator. Apply
 * and Revert run them and record the result in IsApplied; an exception gives false instead of
 * being thrown, and a null delegate counts as success.
 */
using System;

namespace AlvaRel.Core.Models
{
    public class DebloatTweak
    {
        public string Id { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        public string Category { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public bool IsApplied { get; set; } = false;
        public Action ApplyAction { get; set; } = null!;
        public Action RevertAction { get; set; } = null!;

        public bool Apply()
    {
            try
{
       ApplyAction?.Invoke();
        IsApplied = true;
 return true;
            }
            catch
            {
                return false;
            }
        }

     public bool Revert()
    {
         try
         {
            RevertAction?.Invoke();
            IsApplied = false;
return true;
            }
    catch
   {
     return false;
}
        }
    }
}
