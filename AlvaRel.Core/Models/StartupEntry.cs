/*
 * A plain data record for one startup item, holding its command, publisher, location, service
 * name, enabled state and optional raw StartupApproved bytes. ToString gives a one-line summary of
 * the form Name (Type) - Enabled.
 */
using Microsoft.Win32;

namespace AlvaRel.Core.Models
{
    public class StartupEntry
    {
        public string Name { get; set; } = string.Empty;
        public StartupType Type { get; set; }
        public string Command { get; set; } = string.Empty;
        public string Publisher { get; set; } = string.Empty;
      public string Location { get; set; } = string.Empty;
        public string ServiceName { get; set; } = string.Empty;
        public bool IsEnabled { get; set; } = true;
      public byte[]? StartupApprovedBinary { get; set; }

        public override string ToString() => $"{Name} ({Type}) - {(IsEnabled ? "Enabled" : "Disabled")}";
    }
}
