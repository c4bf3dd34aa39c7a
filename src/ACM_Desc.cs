using System;
using System.Runtime.InteropServices;

namespace AVIMux
{
    /// <summary>
    /// 音声コーデック 情報
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct ACM_Desc
    {
        /// <summary>
        /// ID
        /// </summary>
        public IntPtr ID;
        /// <summary>
        /// 名前
        /// </summary>
        public IntPtr FriendlyName;
    }
}
