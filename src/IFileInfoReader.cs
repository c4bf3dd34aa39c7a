using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace AVIMux
{
	/// <summary>
	/// メディアファイル情報取得インターフェース
	/// </summary>
	[ComImport]
	[Guid("92189200-BFDC-4ecd-B6CC-2F8BD2DE162A")]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IFileInfoReader
	{
		/// <summary>
		/// ストリームのメディアタイプを取得する
		/// </summary>
		/// <param name="Index">ストリームのインデックス</param>
		/// <returns>ストリームのメディアタイプ、エラー時はNULL</returns>
		[MethodImpl(MethodImplOptions.PreserveSig)]
		System.IntPtr QueryMediaType(uint Index);
		/// <summary>
		/// ストリームの時間を取得する
		/// </summary>
		[MethodImpl(MethodImplOptions.PreserveSig)]
		long QueryMediaLength(uint Index);
	}
}
