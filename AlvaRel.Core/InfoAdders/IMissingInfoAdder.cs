using AlvaRel.Core.Discovery;
using AlvaRel.Core.Models;

namespace AlvaRel.Core.InfoAdders;

/// <summary>
/// In-place enrichment that fills fields the discovery sources left empty.
/// </summary>
public interface IMissingInfoAdder
{
    /// <summary>
    /// Implementations fill only empty fields of the entry, changing it in place.
    /// </summary>
    void AddInfo(ApplicationUninstallerEntry entry);
}
