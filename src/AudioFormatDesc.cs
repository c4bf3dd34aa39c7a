using System;
using System.Runtime.InteropServices;

namespace AVIMux
{
    /// <summary>
    /// 音声フォーマット 情報
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct AudioFormatDesc
    {
        /// <summary>
        /// フォーマット
        /// </summary>
        public IntPtr fmt;
        /// <summary>
        /// 規格名
        /// </summary>
        public IntPtr TagName;
        /// <summary>
        /// フォーマット名
        /// </summary>
        public IntPtr DisplayName;
    }
}
