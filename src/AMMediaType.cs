using System;
using System.Runtime.InteropServices;

namespace AVIMux
{
    /// <summary>
    /// Media Type
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct AMMediaType
    {
        /// <summary>
        /// Major type
        /// </summary>
        public Guid majortype;
        /// <summary>
        /// Sub type
        /// </summary>
        public Guid subtype;
        /// <summary>
        /// Fixed size samples
        /// </summary>
        public bool bFixedSizeSamples;
        /// <summary>
        /// Temporal compression
        /// </summary>
        public bool bTemporalCompression;
        /// <summary>
        /// Sample size
        /// </summary>
        public UInt32 lSampleSize;
        /// <summary>
        /// Format type
        /// </summary>
        public Guid formattype;
        /// <summary>
        /// Unknown type
        /// </summary>
        public IntPtr pUnk;
        /// <summary>
        /// Format length
        /// </summary>
        public UInt32 cbFormat;
        /// <summary>
        /// Format
        /// </summary>
        public IntPtr pbFormat;
    }
}
