/*
 * Declares the media type and format GUIDs and the P/Invoke entry points into the native core
 * library. The functions hand back COM-style interface objects through out parameters for a file
 * info reader, a builder, the video and audio codec enumerators, and single codec instances.
 * Reader and builder creation report a uint status code, while the list and codec factories report
 * success as a bool.
 */
using System;
using System.Runtime.InteropServices;

namespace AVIMux
{
	public class DSGUID
	{
		static public Guid MEDIATYPE_Video = new Guid(0x73646976U, 0x0000, 0x0010, 0x80, 0x00, 0x00, 0xAA, 0x00, 0x38, 0x9B, 0x71);
		static public Guid MEDIATYPE_Audio = new Guid(0x73647561U, 0x0000, 0x0010, 0x80, 0x00, 0x00, 0xAA, 0x00, 0x38, 0x9B, 0x71);
		static public Guid FORMAT_VideoInfo = new Guid(0x05589f80U, 0xC356, 0x11CE, 0xBF, 0x01, 0x00, 0xAA, 0x00, 0x55, 0x59, 0x5A);
		static public Guid FORMAT_WaveFormatEx = new Guid(0x05589f81U, 0xC356, 0x11CE, 0xBF, 0x01, 0x00, 0xAA, 0x00, 0x55, 0x59, 0x5A);
	}

	public class AVIMuxCore
	{
		/// <summary>
		/// The runtime loads the native library by the normal DLL search the first time any of
		/// these entry points is called.
		/// </summary>
		public const string AVIMuxCoreLib = "AVIMuxCore.dll";
		
		/// <summary>
		/// CharSet.Unicode marshals the file path as a UTF-16 wide string.
		/// </summary>
		[DllImport(AVIMuxCoreLib, EntryPoint = "FileInfoReader_Create", CharSet = CharSet.Unicode)]
		static public extern uint FileInfoReader_Create(string file, out IFileInfoReader reader);

		[DllImport(AVIMuxCoreLib, EntryPoint = "Builder_Create")]
		static public extern uint Builder_Create(out IBuilder builder);
		
		[DllImport(AVIMuxCoreLib, EntryPoint = "VCMList_Create")]
		static public extern bool VCMList_Create(out IVCMList obj);
		[DllImport(AVIMuxCoreLib, EntryPoint = "ACMList_Create")]
		static public extern bool ACMList_Create(out IACMList obj);
		[DllImport(AVIMuxCoreLib, EntryPoint = "VideoCodec_Create", CharSet = CharSet.Unicode)]
		static public extern bool VideoCodec_Create(uint fcc, out IVideoCodec obj);
		/// <summary>
		/// DriverID is pointer-sized, so it is passed as IntPtr to match the native handle width.
		/// </summary>
		[DllImport(AVIMuxCoreLib, EntryPoint = "AudioCodec_Create")]
		static public extern bool AudioCodec_Create(IntPtr DriverID, out IAudioCodec obj);
	}
}
