namespace AlvaRel.Core.Models;

/// <summary>Processor architecture of an executable.</summary>
public enum MachineType
{
    /// <summary>
    /// Unknown is the default for executables whose architecture was not read.
    /// </summary>
    Unknown,
    X86,
    X64,
    Arm64,
}
