using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace AVIMux
{
	/// <summary>
	/// Enumerates the installed ACM audio codec drivers.
	/// </summary>
	[ComImport]
	[Guid("5CFC27ED-EE12-42F7-9D10-FEDF3811960E")]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IACMList
	{
		/// <summary>
		/// Gets the driver at the given index.
		/// </summary>
		/// <param name="Index">Index of the driver, from 0</param>
		/// <param name="desc">Receives the driver's ID and name</param>
		/// <returns>True while there is a driver at Index.</returns>
		[MethodImpl(MethodImplOptions.PreserveSig)]
		bool Query(uint Index, ref ACM_Desc desc);
	}
}
