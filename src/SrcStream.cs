using System.Runtime.InteropServices;

namespace AVIMux
{
    /// <summary>
    /// SRCストリーム指定
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct SrcStream
    {
        /// <summary>
        /// ソースファイルのインデックス
        /// </summary>
        public uint SrcFileIndex;
        /// <summary>
        /// ソースストリームのインデックス
        /// </summary>
        public uint StreamIndex;
        /// <summary>
        /// SrcStreamが音声の場合、音量係数、0～1.0
        /// </summary>
        public float AudioVolume;
    }
}
