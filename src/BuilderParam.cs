using System;
using System.Runtime.InteropServices;

namespace AVIMux
{
    /// <summary>
    /// IBuilder.Initの初期化パラメータ
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct BuilderParam
    {
        /// <summary>
        /// SrcFilesの個数
        /// </summary>
        public uint SrcFileCount;
        /// <summary>
        /// 入力ファイルの配列、(LPWSTR *)
        /// </summary>
        public IntPtr SrcFiles;
        /// <summary>
        /// SrcStreamsの個数
        /// </summary>
        public uint SrcStreamCount;
        /// <summary>
        /// 入力元を指定する構造体配列、(SrcStream *)
        /// </summary>
        public IntPtr SrcStreams;
        /// <summary>
        /// 出力先ファイル名、(LPWSTR)
        /// </summary>
        public IntPtr DestFile;
        /// <summary>
        /// 出力するサイズへの参照、NULLの場合制限無し
        /// </summary>
        public long MaxLength;
        /// <summary>
        /// ビデオ圧縮形式のFourCC
        /// </summary>
        public uint VideoCodec;
        /// <summary>
        /// ビデオ圧縮形式のバッファ長(0はmux)
        /// </summary>
        public uint VideoCodecDataLen;
        /// <summary>
        /// ビデオ圧縮設定のバッファ(IVideoCodec.GetStateで取得したデータ、リセットされるので文法要注意)
        /// </summary>
        public IntPtr VideoCodecData;
        /// <summary>
        /// ビデオキーフレーム挿入間隔(0でDefault)
        /// </summary>
        public int VideoKeyFrameRate;
        /// <summary>
        /// ビデオ圧縮品質(0はDefault)
        /// </summary>
        public double VideoQuality;
        /// <summary>
        /// ビデオ圧縮ベース利用フレーム数(0はDefault)
        /// </summary>
        public int VideoWindowSize;
        /// <summary>
        /// オーディオ圧縮形式のACMドライバID(NULLはmux)
        /// </summary>
        public IntPtr ACMDriverID;
        /// <summary>
        /// オーディオ圧縮のフォーマット(WAVEFORMATEXTENSIBLEの構造体データ)
        /// </summary>
        public IntPtr AudioFormat;
    }
}
