using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace AVIMux
{
	/// <summary>
	/// Enumerates the installed VCM video codecs.
	/// </summary>
	[ComImport]
	[Guid("1F717E40-F19C-4A04-8BD6-9CFD20648862")]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IVCMList
	{
		/// <summary>
		/// Gets the codec at the given index.
		/// </summary>
		/// <param name="Index">Index of the codec, from 0</param>
		/// <param name="desc">Receives the codec's FourCC, name and compression flag</param>
		/// <returns>True while there is a codec at Index.</returns>
		[MethodImpl(MethodImplOptions.PreserveSig)]
		bool Query(uint Index, ref VCM_Desc desc);
	}
}
