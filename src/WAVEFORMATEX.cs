using System.Runtime.InteropServices;

namespace AVIMux
{
	/// <summary>
	/// Audio format header; packed to 2 bytes so that it is 18 bytes long, as on Windows.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 2)]
	public struct WAVEFORMATEX
	{
		/// <summary>
		/// Format tag
		/// </summary>
		public ushort wFormatTag;
		/// <summary>
		/// Channel count
		/// </summary>
		public ushort nChannels;
		/// <summary>
		/// Samples per second
		/// </summary>
		public uint nSamplesPerSec;
		/// <summary>
		/// Average bytes per second
		/// </summary>
		public uint nAvgBytesPerSec;
		/// <summary>
		/// Block size in bytes
		/// </summary>
		public ushort nBlockAlign;
		/// <summary>
		/// Bits per sample
		/// </summary>
		public ushort wBitsPerSample;
		/// <summary>
		/// Size of the extra format bytes after this header
		/// </summary>
		public ushort cbSize;
	}
}
