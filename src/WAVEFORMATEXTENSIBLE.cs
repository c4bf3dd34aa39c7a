using System;
using System.Runtime.InteropServices;

namespace AVIMux
{
    /// <summary>
    /// Explicit layout lets the three 16-bit fields at offset 18 share storage, so only one of them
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
        [FieldOffset(18)]
        ushort wValidBitsPerSample;
        [FieldOffset(18)]
        ushort wSamplesPerBlock;
        [FieldOffset(18)]
        ushort wReserved;

        [FieldOffset(20)]
        uint dwChannelMask;

        [FieldOffset(24)]
        Guid SubFormat;
    }
}
