using System;
using System.Runtime.InteropServices;

namespace AVIMux
{
    /// <summary>
    /// Explicit layout lets the three 16-bit fields at offset 28 share storage, so only one of them
    /// holds a value at a time.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Pack = 4)]
    public struct WAVEFORMATEXTENSIBLE
    {
        /// <summary>
        /// Offsets are fixed bytes, so the struct's size and alignment are set here, not by field
        /// order.
        /// </summary>
        [FieldOffset(0)]
        WAVEFORMATEX Format;
        [FieldOffset(28)]
        ushort wValidBitsPerSample;
        [FieldOffset(28)]
        ushort wSamplesPerBlock;
        [FieldOffset(28)]
        ushort wReserved;

        [FieldOffset(30)]
        uint dwChannelMask;

        [FieldOffset(34)]
        Guid SubFormat;
    }
}
