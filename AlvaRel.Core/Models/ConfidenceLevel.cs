namespace AlvaRel.Core.Models;

/// <summary>
/// How much the scanner trusts an <see cref="ApplicationUninstallerEntry"/>.
/// </summary>
public enum ConfidenceLevel
{
    /// <summary>
    /// Ordered from least to most trusted, so numeric comparison ranks confidence.
    /// </summary>
    Bad,
    Questionable,
    Good,
    VeryGood,
}
