/*
 * Wraps the native video and audio codec enumerators in sortable managed lists and persists
 * per-codec settings as text. VideoCodecList splits compressors from decoders; a VideoCodec
 * creates its native instance on demand in InitInstance, which reads defaults and capability
 * flags, and keeps opaque codec state in Data, which Config pushes to the codec and reads back.
 * AudioCodecList, when the native list opens, includes a built-in PCM entry plus each driver that
 * lists at least one format, and every AudioFormat keeps its raw WAVEFORMATEX bytes for exact
 * matching. Both lists round-trip their settings through the hex helpers in CodecList.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Runtime.InteropServices;
using Common.Utility;

namespace AVIMux
{
	/// <summary>
	/// Codecs sort by their display string, so List.Sort orders them by friendly name.
	/// </summary>
	public abstract class Codec : IComparable
	{
		protected string m_FriendlyName;

		public string FriendlyName
		{
			get
			{
				return m_FriendlyName;
			}
		}

		public Codec(string FriendlyName)
		{
			m_FriendlyName = FriendlyName;
		}

		public override string ToString()
		{
			return m_FriendlyName;
		}

		#region IComparable 成員

		public int CompareTo(object obj)
		{
			// String.Compare with no options compares by the current culture.
			return String.Compare(ToString(), obj.ToString());
		}

		#endregion
	}

	public class VideoCodec : Codec
	{
		/// <summary>
		/// Opaque codec state exchanged through SetState and GetState and saved as hex by
		/// VideoCodecList.Save.
		/// </summary>
		private byte[] m_Data;
		private IVideoCodec m_CodecObj;
		private uint m_FCC;

		/// <summary>
		/// Default values and capability flags stay zero until InitInstance creates the native
		/// codec, so every Can* property reports false before then.
		/// </summary>
		private int m_DefKeyFrameRate;
		private double m_DefQuality;
		private int m_DefPFrames;
		private int m_DefWindowSize;
		private int m_Capabilities;

		/// <summary>
		/// User-chosen values, set from saved settings by VideoCodecList.Load; they start at zero
		/// and are separate from the codec defaults.
		/// </summary>
		private int m_KeyFrameRate;
		private double m_Quality;
		private int m_PFrames;
		private int m_WindowSize;

		public uint FCC
		{
			get
			{
				return m_FCC;
			}
		}

		public byte[] Data
		{
			get
			{
				return m_Data;
			}
			set
			{
				m_Data = value;
			}
		}

		public bool CanConfig
		{
			get
			{
				// Reports false while no native instance exists.
				return m_CodecObj != null ? m_CodecObj.QueryConfig() : false;
			}
		}

		public bool CanKeyFrame
		{
			get
			{
				// Capability bits are the CompressionCaps flags that GetDefaultParam returns.
				return (m_Capabilities & (int)CompressionCaps.CompressionCaps_CanKeyFrame) != 0;
			}
		}

		public bool CanQuality
		{
			get
			{
				return (m_Capabilities & (int)CompressionCaps.CompressionCaps_CanQuality) != 0;
			}
		}

		public bool CanPFrames
		{
			get
			{
				return (m_Capabilities & (int)CompressionCaps.CompressionCaps_CanBFrame) != 0;
			}
		}

		public bool CanWindowSize
		{
			get
			{
				return (m_Capabilities & (int)CompressionCaps.CompressionCaps_CanWindow) != 0;
			}
		}

		public int DefKeyFrameRate
		{
			get
			{
				return m_DefKeyFrameRate;
			}
		}

		public double DefQuality
		{
			get
			{
				return m_DefQuality;
			}
		}

		public int DefPFrames
		{
			get
			{
				return m_DefPFrames;
			}
		}

		public int DefWindowSize
		{
			get
			{
				return m_DefWindowSize;
			}
		}

		public int KeyFrameRate
		{
			get
			{
				return m_KeyFrameRate;
			}
			set
			{
				m_KeyFrameRate = value;
			}
		}
		
		public double Quality
		{
			get
			{
				return m_Quality;
			}
			set
			{
				m_Quality = value;
			}
		}
		
		public int PFrames
		{
			get
			{
				return m_PFrames;
			}
			set
			{
				m_PFrames = value;
			}
		}
		
		public int WindowSize
		{
			get
			{
				return m_WindowSize;
			}
			set
			{
				m_WindowSize = value;
			}
		}

		public VideoCodec(uint fcc, string FriendlyName) : base(FriendlyName)
		{
			m_FCC = fcc;
		}
		
		/// <summary>
		/// Releases the runtime wrapper so a later InitInstance creates a fresh instance; the
		/// defaults and capabilities read earlier are kept.
		/// </summary>
		public void FreeInstance()
		{
			if (m_CodecObj != null)
			{
				Marshal.ReleaseComObject(m_CodecObj);
				m_CodecObj = null;
			}
		}

		/// <summary>
		/// Calling this again while an instance exists returns true without re-reading defaults, so
		/// defaults come only from the call that created the instance.
		/// </summary>
		public bool InitInstance()
		{
			if (m_CodecObj == null)
			{
				if (AVIMuxCore.VideoCodec_Create(m_FCC, out m_CodecObj))
				{
					m_CodecObj.GetDefaultParam(out m_DefKeyFrameRate, out m_DefQuality, out m_DefPFrames, out m_DefWindowSize, out m_Capabilities);
					return true;
				}
				return false;
			}
			return true;
		}

		/// <summary>
		/// Pushes any saved state first so the dialog opens with it, shows the dialog, and then
		/// reads the state back whatever the dialog returned. When the codec reports no state or a
		/// zero length, Data keeps its previous value. Returns false without native calls when
		/// InitInstance has not succeeded.
		/// </summary>
		public bool Config(IntPtr wnd)
		{
			if (m_CodecObj != null)
			{
				if (m_Data != null && m_Data.Length > 0)
				{
					// The unmanaged buffer lives only for the SetState call and is freed in
					// finally even if it throws.
					IntPtr p = Marshal.AllocCoTaskMem(m_Data.Length);
					try
					{
						Marshal.Copy(m_Data, 0, p, m_Data.Length);
						m_CodecObj.SetState(p, m_Data.Length);
					}
					finally
					{
						Marshal.FreeCoTaskMem(p);
					}
				}

				bool ret = m_CodecObj.Config(wnd);

				int len;
				// A first call with a null buffer asks only for the state length; the second call
				// fills a buffer of that size.
				if (m_CodecObj.GetState(IntPtr.Zero, out len) && len>0)
				{
					IntPtr p = Marshal.AllocCoTaskMem(len);
					try
					{
						m_CodecObj.GetState(p, out len);
						m_Data = new byte[len];
						Marshal.Copy(p, m_Data, 0, m_Data.Length);
					}
					finally
					{
						Marshal.FreeCoTaskMem(p);
					}
				}

				return ret;
			}
			return false;
		}

		/// <summary>
		/// Fills Data from the codec's current state only when nothing was loaded, so settings
		/// restored by Load are not overwritten. It uses the native instance directly, so
		/// InitInstance must have succeeded first.
		/// </summary>
		public void InitData()
		{
			if (m_Data != null)
				return;

			int len;
			if (m_CodecObj.GetState(IntPtr.Zero, out len) && len > 0)
			{
				IntPtr p = Marshal.AllocCoTaskMem(len);
				try
				{
					m_CodecObj.GetState(p, out len);
					m_Data = new byte[len];
					Marshal.Copy(p, m_Data, 0, m_Data.Length);
				}
				finally
				{
					Marshal.FreeCoTaskMem(p);
				}
			}
		}
	}

	/// <summary>
	/// Keeps the raw format bytes for matching and persistence alongside the parsed structure used
	/// for ordering.
	/// </summary>
	public class AudioFormat : IComparable
	{
		private byte[] m_Data;
		private WAVEFORMATEX m_WaveFormat;
		private string m_TagName;
		private string m_DisplayName;

		public byte[] Data
		{
			get
			{
				return m_Data;
			}
		}

		/// <summary>
		/// Reads cbSize at offset 16 of the WAVEFORMATEX header and copies the 18-byte header plus
		/// that many extra bytes; cbSize 32 gives 50 bytes. The ushort cast keeps sizes above 32767
		/// from turning negative.
		/// </summary>
		public AudioFormat(IntPtr fmt, string TagName, string DisplayName)
		{
			short[] tmp = new short[1];
			Marshal.Copy(fmt + 16, tmp, 0, 1);
			m_Data = new byte[18 + (ushort)tmp[0]];
			Marshal.Copy(fmt, m_Data, 0, m_Data.Length);
			m_WaveFormat = (WAVEFORMATEX)Marshal.PtrToStructure(fmt, typeof(WAVEFORMATEX));
			m_TagName = TagName;
			m_DisplayName = DisplayName;
		}
		public AudioFormat(WAVEFORMATEX fmt, string TagName, string DisplayName)
		{
			// The stored byte image is the marshaled size of the structure, with no extra bytes
			// after cbSize.
			int size = Marshal.SizeOf(fmt);
			IntPtr p = Marshal.AllocCoTaskMem(size);
			try
			{
				Marshal.StructureToPtr(fmt, p, false);
				m_Data = new byte[size];
				Marshal.Copy(p, m_Data, 0, size);
			}
			finally
			{
				Marshal.FreeCoTaskMem(p);
			}
			m_WaveFormat = fmt;
			m_TagName = TagName;
			m_DisplayName = DisplayName;
		}

		public override string ToString()
		{
			return m_TagName + " " + m_DisplayName;
		}

		#region IComparable 成員

		public int CompareTo(object obj)
		{
			AudioFormat cmp = (AudioFormat)obj;
			// Subtracting this from the other value sorts in descending order by tag, then bits,
			// channels, sample rate and byte rate; a 44100 Hz entry compared to a 48000 Hz one
			// gives 3900, so 48000 sorts first.
			int ret = cmp.m_WaveFormat.wFormatTag - m_WaveFormat.wFormatTag;
			if (ret == 0)
			{
				ret = cmp.m_WaveFormat.wBitsPerSample - m_WaveFormat.wBitsPerSample;
				if (ret == 0)
				{
					ret = cmp.m_WaveFormat.nChannels - m_WaveFormat.nChannels;
					if (ret == 0)
					{
						// The uint difference wraps, and the int cast restores its sign for rates
						// within int range, so 44100 minus 48000 becomes -3900.
						ret = (int)(cmp.m_WaveFormat.nSamplesPerSec - m_WaveFormat.nSamplesPerSec);
						if (ret == 0)
						{
							ret = (int)(cmp.m_WaveFormat.nAvgBytesPerSec - m_WaveFormat.nAvgBytesPerSec);
						}
					}
				}
			}
			return ret;
		}

		#endregion
	}

	public class AudioCodec : Codec
	{
		/// <summary>
		/// Zero for the built-in PCM codec, which never opens a native driver.
		/// </summary>
		private IntPtr m_DriverID;
		/// <summary>
		/// Stays null until Init succeeds or a subclass fills it; FindFormat reads it directly.
		/// </summary>
		protected AudioFormat[] m_Formats;
		/// <summary>
		/// Format bytes last chosen for this codec, restored and saved by AudioCodecList.
		/// </summary>
		private byte[] m_LastFormat;

		public IntPtr DriverID
		{
			get
			{
				return m_DriverID;
			}
		}

		public AudioFormat[] Formats
		{
			get
			{
				return m_Formats;
			}
		}

		public byte[] LastFormat
		{
			get
			{
				return m_LastFormat;
			}
			set
			{
				m_LastFormat = value;
			}
		}

		public AudioCodec(IntPtr DriverID, string FriendlyName) : base(FriendlyName)
		{
			m_DriverID = DriverID;
		}

		/// <summary>
		/// Enumerates formats by increasing index until GetFormat returns false, builds each
		/// AudioFormat while its pointer is still valid, and sorts the result. The native codec is
		/// released in finally, so it is not kept open after enumeration.
		/// </summary>
		public bool Init()
		{
			IAudioCodec obj;
			if (AVIMuxCore.AudioCodec_Create(m_DriverID, out obj))
			{
				try
				{
					List<AudioFormat> items = new List<AudioFormat>();
					AudioFormatDesc desc;
					for (uint i = 0; obj.GetFormat(i, out desc); i++)
					{
						items.Add(
							new AudioFormat(
								desc.fmt, 
								Marshal.PtrToStringUni(desc.TagName), 
								Marshal.PtrToStringUni(desc.DisplayName)));
					}
					items.Sort();
					m_Formats = items.ToArray();
					return true;
				}
				finally
				{
					Marshal.ReleaseComObject(obj);
				}
			}
			return false;
		}

		/// <summary>
		/// Tries a reference match first and then a byte-by-byte comparison, returning the first
		/// index in the sorted array, or -1 for null or no match.
		/// </summary>
		public int FindFormat(byte[] fmt)
		{
			if (fmt == null)
				return -1;

			for (int i = 0; i < m_Formats.Length; i++)
			{
				byte[] d = m_Formats[i].Data;
				if (d==fmt)
					return i;
				if (d.Length == fmt.Length)
				{
					bool same = true;
					for (int x = 0; x < d.Length; x++)
					{
						if (d[x] != fmt[x])
						{
							same = false;
							break;
						}
					}
					if (same)
						return i;
				}
			}
			return -1;
		}

		public int FindLastFormat()
		{
			return FindFormat(m_LastFormat);
		}
	}

	public class AudioCodec_PCM : AudioCodec
	{
		/// <summary>
		/// Generates 2 channel counts by 4 bit depths by 6 rates, 48 PCM formats, with no native
		/// driver.
		/// </summary>
		public AudioCodec_PCM() : base(IntPtr.Zero, "PCM")
		{
			uint[] Hz =
			{
				192000,
				96000,
				48000,
				44100,
				22050,
				11025,
			};
			ushort[] channels =
			{
				2,
				1,
			};
			ushort[] bits =
			{
				32,
				24,
				16,
				8,
			};
			string[] channel_str =
			{
				Res.Str("String_Stereo"),
				Res.Str("String_Mono"),
			};

			WAVEFORMATEX fmt = new WAVEFORMATEX();
			fmt.wFormatTag = Util.WAVE_FORMAT_PCM;
			fmt.cbSize = 0;

			List<AudioFormat> items = new List<AudioFormat>();
			for (int i = 0; i < channels.Length; i++)
			{
				fmt.nChannels = channels[i];
				for (int j = 0; j < bits.Length; j++)
				{
					fmt.wBitsPerSample = bits[j];
					// Stereo 24-bit gives a block of 2*24/8 = 6 bytes, so 48000 Hz averages 288000
					// bytes per second.
					fmt.nBlockAlign = (ushort)(channels[i] * bits[j] / 8);
					for (int k = 0; k < Hz.Length; k++)
					{
						fmt.nSamplesPerSec = Hz[k];
						fmt.nAvgBytesPerSec = Hz[k] * fmt.nBlockAlign;
						items.Add(new AudioFormat(fmt, "PCM", String.Format("{0} Hz, {1} bit, {2}", Hz[k], bits[j], channel_str[i])));
					}
				}
			}
			// All entries share the PCM tag, so the sort orders them by bits, then channels, then
			// rate, each highest first.
			items.Sort();
			m_Formats = items.ToArray();
		}
	}

	public class CodecList
	{
		/// <summary>
		/// Writes two lowercase hex digits per byte, so {0x1F, 0xA0} becomes "1fa0".
		/// </summary>
		public static string BytesToStr(byte[] buf)
		{
			StringBuilder sb = new StringBuilder(buf.Length * 2);
			for (int i = 0; i < buf.Length; i++)
			{
				sb.Append("0123456789abcdef"[buf[i] >> 4]);
				sb.Append("0123456789abcdef"[buf[i] & 0x0f]);
			}
			return sb.ToString();
		}

		/// <summary>
		/// Accepts either case and ignores an odd trailing character. Decoding stops at the first
		/// non-hex character, and the remaining bytes stay zero while the array length stays
		/// s.Length/2, so "1fz0" yields {0x1F, 0x00}.
		/// </summary>
		public static byte[] StrToBytes(string s)
		{
			byte[] ret = new byte[s.Length/2];
			for (int i = 0; i < s.Length / 2; i++)
			{
				char c;
				byte d;
				c = s[i * 2];
				if ('0' <= c && c <= '9')
				{
					d = (byte)((c - '0') << 4);
				}
				else if ('A' <= c && c <= 'F')
				{
					d = (byte)(((c - 'A') + 10) << 4);
				}
				else if ('a' <= c && c <= 'f')
				{
					d = (byte)(((c - 'a') + 10) << 4);
				}
				else
				{
					break;
				}
				c = s[i * 2 + 1];
				if ('0' <= c && c <= '9')
				{
					d |= (byte)(c - '0');
				}
				else if ('A' <= c && c <= 'F')
				{
					d |= (byte)((c - 'A') + 10);
				}
				else if ('a' <= c && c <= 'f')
				{
					d |= (byte)((c - 'a') + 10);
				}
				else
				{
					break;
				}
				ret[i] = d;
			}
			return ret;
		}
	}

	public class VideoCodecList : CodecList
	{
		private VideoCodec[] m_Items;
		/// <summary>
		/// Decoders are kept unsorted and only serve name lookups in ResolveDisplayName.
		/// </summary>
		private VideoCodec[] m_Decoders;

		public VideoCodec[] Items
		{
			get
			{
				return m_Items;
			}
		}

		public VideoCodecList()
		{
			IVCMList obj;
			if (AVIMuxCore.VCMList_Create(out obj))
			{
				try
				{
					List<VideoCodec> items = new List<VideoCodec>();
					List<VideoCodec> decoders = new List<VideoCodec>();
					// The same descriptor is passed by ref and refilled on each query.
					VCM_Desc desc = new VCM_Desc();
					for (uint i = 0; obj.Query(i, ref desc); i++)
					{
						if (desc.CanCompress)
							items.Add(new VideoCodec(desc.fcc, Marshal.PtrToStringUni(desc.FriendlyName)));
						else
							decoders.Add(new VideoCodec(desc.fcc, Marshal.PtrToStringUni(desc.FriendlyName)));
					}
					items.Sort();
					m_Items = items.ToArray();
					m_Decoders = decoders.ToArray();
					// The finally block still runs on this return; the empty arrays below are
					// reached only when the enumerator cannot be created.
					return;
				}
				finally
				{
					Marshal.ReleaseComObject(obj);
					obj = null;
				}
			}
			m_Items = new VideoCodec[0];
			m_Decoders = new VideoCodec[0];
		}

		/// <summary>
		/// Searches compressors before decoders and returns the first match, or an empty string
		/// when no codec has that FCC.
		/// </summary>
		public string ResolveDisplayName(uint handler_fcc)
		{
			for (int i = 0; i < m_Items.Length; i++)
			{
				if (m_Items[i].FCC == handler_fcc)
					return m_Items[i].FriendlyName;
			}
			for (int i = 0; i < m_Decoders.Length; i++)
			{
				if (m_Decoders[i].FCC == handler_fcc)
					return m_Decoders[i].FriendlyName;
			}
			return "";
		}

		/// <summary>
		/// Reads comma-separated "fcc=hex" entries with the FCC in decimal, and a later duplicate
		/// overrides an earlier one. The hex decodes to UTF-8 text of five comma-separated fields:
		/// hex state, key frame rate, invariant-culture quality, P-frames and window size. The
		/// inner text is hex-encoded because its own commas would otherwise break the outer list.
		/// Entries with unknown FCCs or not exactly five fields are ignored, and a field that fails
		/// to parse keeps its current value.
		/// </summary>
		public void Load(string data)
		{
			Dictionary<uint, string> saved = new Dictionary<uint, string>();
			foreach (string s in data.Split(','))
			{
				string[] ss = s.Split('=');
				uint i;
				if (ss.Length == 2 && UInt32.TryParse(ss[0], out i))
				{
					if (saved.ContainsKey(i))
						saved[i] = ss[1];
					else
						saved.Add(i, ss[1]);
				}
			}

			for(int i = 0; i<m_Items.Length; i++)
			{
				if (saved.ContainsKey(m_Items[i].FCC))
				{
					string[] param = Encoding.UTF8.GetString(StrToBytes(saved[m_Items[i].FCC])).Split(',');
					if (param.Length == 5)
					{
						m_Items[i].Data = StrToBytes(param[0]);
						int v = 0;
						double d;
						if (int.TryParse(param[1], out v))
							m_Items[i].KeyFrameRate = v;
						if (double.TryParse(param[2], NumberStyles.Float, CultureInfo.InvariantCulture, out d))
							m_Items[i].Quality = d;
						if (int.TryParse(param[3], out v))
							m_Items[i].PFrames = v;
						if (int.TryParse(param[4], out v))
							m_Items[i].WindowSize = v;
					}
				}
			}
		}

		/// <summary>
		/// Writes an entry for every compressor, even with unchanged values; null state becomes an
		/// empty first field, so a fresh codec saves ",0,0,0,0" before encoding. The trailing comma
		/// leaves an empty last part that Load skips.
		/// </summary>
		public string Save()
		{
			StringBuilder sb = new StringBuilder();
			for (int i = 0; i < m_Items.Length; i++)
			{
				sb.Append(m_Items[i].FCC.ToString());
				sb.Append('=');
				string data;
				if (m_Items[i].Data != null)
					data = BytesToStr(m_Items[i].Data);
				else
					data = "";
				sb.Append(BytesToStr(Encoding.UTF8.GetBytes(
					data + "," +
					m_Items[i].KeyFrameRate.ToString() + "," +
					m_Items[i].Quality.ToString(CultureInfo.InvariantCulture) + "," +
					m_Items[i].PFrames.ToString() + "," +
					m_Items[i].WindowSize.ToString()
				)));
				sb.Append(',');
			}
			return sb.ToString();
		}
	}

	public class AudioCodecList : CodecList
	{
		private AudioCodec[] m_Items;

		public AudioCodec[] Items
		{
			get
			{
				return m_Items;
			}
		}

		public AudioCodecList()
		{
			IACMList obj;
			if (AVIMuxCore.ACMList_Create(out obj))
			{
				try
				{
					List<AudioCodec> items = new List<AudioCodec>();
					// PCM is added before the drivers, but the name sort below decides its final
					// position.
					items.Add(new AudioCodec_PCM());
					ACM_Desc desc = new ACM_Desc();
					for (uint i = 0; obj.Query(i, ref desc); i++)
					{
						AudioCodec newitem = new AudioCodec(desc.ID, Marshal.PtrToStringUni(desc.FriendlyName));
						// A driver is kept only if enumeration succeeds and lists at least one
						// format.
						if (newitem.Init())
						{
							if(newitem.Formats.Length > 0)
								items.Add(newitem);
						}
					}
					items.Sort();
					m_Items = items.ToArray();
					return;
				}
				finally
				{
					Marshal.ReleaseComObject(obj);
					obj = null;
				}
			}
			m_Items = new AudioCodec[0];
		}

		/// <summary>
		/// Reads the WAVEFORMATEX rate at offset 4, bits at 14 and channels at 2, so it needs at
		/// least 16 bytes; 44100 Hz, 16 bit, 2 channels gives "44100 Hz, 16 bit, " followed by the
		/// stereo string, and zero bits is omitted.
		/// </summary>
		private string GetFmtStr(byte[] fmt)
		{
			StringBuilder sb = new StringBuilder();

			sb.Append(String.Format("{0} Hz, ", BitConverter.ToUInt32(fmt, 4)));

			uint bits = BitConverter.ToUInt16(fmt, 14);
			if(bits>0)
				sb.Append(String.Format("{0} bit, ", bits));

			ushort ch = BitConverter.ToUInt16(fmt, 2);
			switch (ch)
			{
				case 1:
					sb.Append(Res.Str("String_Mono"));
					break;
				case 2:
					sb.Append(Res.Str("String_Stereo"));
					break;
				default:
					sb.Append(ch + " ch");
					break;
			}

			return sb.ToString();
		}

		/// <summary>
		/// Returns the known name of the first codec, in sorted order, whose formats match the
		/// bytes exactly; otherwise it builds a "Tag:" label from the raw tag and fields.
		/// </summary>
		public string ResolveDisplayName(byte[] fmt)
		{
			for (int i = 0; i < m_Items.Length; i++)
			{
				int index = m_Items[i].FindFormat(fmt);
				if (index >= 0)
				{
					return m_Items[i].Formats[index].ToString();
				}
			}
			return "Tag:" + BitConverter.ToUInt16(fmt, 0).ToString() + " " + GetFmtStr(fmt);
		}

		/// <summary>
		/// Reads comma-separated "hexname=hexformat" entries in which the name is hex-encoded
		/// UTF-8, so names may contain '=' or ','. A later duplicate name overrides an earlier one.
		/// A codec receives the stored bytes even when they match none of its formats, in which
		/// case FindLastFormat returns -1.
		/// </summary>
		public void Load(string data)
		{
			Dictionary<string, byte[]> saved = new Dictionary<string, byte[]>();
			foreach (string s in data.Split(','))
			{
				string[] ss = s.Split('=');
				if (ss.Length == 2)
				{
					string name = Encoding.UTF8.GetString(StrToBytes(ss[0]));
					if (saved.ContainsKey(name))
						saved[name] = StrToBytes(ss[1]);
					else
						saved.Add(name, StrToBytes(ss[1]));
				}
			}

			for (int i = 0; i < m_Items.Length; i++)
			{
				if (saved.ContainsKey(m_Items[i].FriendlyName))
				{
					m_Items[i].LastFormat = saved[m_Items[i].FriendlyName];
				}
			}
		}

		/// <summary>
		/// Writes only codecs that have a last format, each followed by a comma.
		/// </summary>
		public string Save()
		{
			StringBuilder sb = new StringBuilder();
			for (int i = 0; i < m_Items.Length; i++)
			{
				if (m_Items[i].LastFormat != null)
				{
					sb.Append(BytesToStr(Encoding.UTF8.GetBytes(m_Items[i].FriendlyName)));
					sb.Append('=');
					sb.Append(BytesToStr(m_Items[i].LastFormat));
					sb.Append(',');
				}
			}
			return sb.ToString();
		}
	}
}
