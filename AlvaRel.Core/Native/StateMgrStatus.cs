using System.Runtime.InteropServices;

namespace AlvaRel.Core.Native;

/// <summary>Native status struct: an int status followed by a 64-bit sequence
/// number, packed at one byte.</summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct STATEMGRSTATUS
{
    /// <summary>
    /// Pack = 1 puts the long right after the int, giving a 12-byte struct with no padding.
    /// </summary>
    public int nStatus;
    public long llSequenceNumber;
}
