using AlvaRel.Core.Models;

namespace AlvaRel.Core.Discovery;

/// <summary>
/// Pluggable discovery source. Each implementation reads one system area and
/// emits candidate entries.
/// </summary>
public interface IUninstallerFactory
{
    /// <summary>Short name of this discovery source.</summary>
    string SourceName { get; }

    /// <summary>Read candidate entries from this source.</summary>
    IEnumerable<ApplicationUninstallerEntry> GetUninstallerEntries();
}
