using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace AVIMux
{
	/// <summary>
	/// Lists the formats that one ACM audio codec driver can encode to.
	/// </summary>
	[ComImport]
	[Guid("1BB5257B-261F-43A9-BE8A-C63736E5A4A6")]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IAudioCodec
	{
		/// <summary>
		/// Gets the format at the given index.
		/// </summary>
		/// <param name="Index">Index of the format, from 0</param>
		/// <param name="desc">Receives the WAVEFORMATEX block, the tag name and the format name</param>
		/// <returns>True while there is a format at Index.</returns>
		[MethodImpl(MethodImplOptions.PreserveSig)]
		bool GetFormat(uint Index, out AudioFormatDesc desc);
	}
}
