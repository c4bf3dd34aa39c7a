using System;
using System.Runtime.InteropServices;

namespace AVIMux
{
	/// <summary>
	/// VCMドライバのFourCCと名前、圧縮対応情報用の構造体
	/// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct VCM_Desc
	{
		/// <summary>
		/// FourCC
		/// </summary>
		public UInt32 fcc;
		/// <summary>
		/// 名前
		/// </summary>
		public IntPtr FriendlyName;
		/// <summary>
		/// 圧縮可能かを示すフラグ
		/// </summary>
		public bool CanCompress;
	}
}
