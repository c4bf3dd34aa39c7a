/*
 * Tests the codec lists behind MuxProcesser: the installed video compressors, the audio drivers
 * and their formats, name lookup from a FourCC or from a format block, and how Save and Load carry
 * each codec's settings into a new list. Tests that only read use the shared MuxProcesser lists,
 * and tests that change state build a new list. The last test checks the memory layout of
 * WAVEFORMATEXTENSIBLE.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;

namespace AVIMux.Tests
{
	public class VideoCodecTests
	{
		private static uint FCC(string s)
		{
			// Reads the first four ASCII bytes with the machine's byte order, so on a
			// little-endian machine "abcd" gives 0x64636261.
			return BitConverter.ToUInt32(System.Text.Encoding.ASCII.GetBytes(s), 0);
		}

		[Fact]
		public void ListsCompressorsSortedAndResolvesEveryName()
		{
			VideoCodecList list = MuxProcesser.VideoCodecs;
			Assert.Equal(new[] { "Stand-in Delta Codec", "Stand-in Motion Codec" },
				list.Items.Select(c => c.FriendlyName).ToArray());
			// ResolveDisplayName also finds a codec that is absent from Items, and it returns ""
			// for a FourCC it does not know.
			Assert.Equal("Stand-in Decoder", list.ResolveDisplayName(FCC("sdec")));
			Assert.Equal("Stand-in Motion Codec", list.ResolveDisplayName(FCC("smot")));
			Assert.Equal("", list.ResolveDisplayName(FCC("none")));
		}

		[Fact]
		public void InitInstanceReadsDefaultsAndConfigKeepsTheState()
		{
			VideoCodec codec = new VideoCodecList().Items.Single(c => c.FCC == FCC("sdlt"));
			// Before InitInstance, the codec reports no Config support and Config returns false.
			Assert.False(codec.CanConfig);
			Assert.False(codec.Config(IntPtr.Zero));
			Assert.True(codec.InitInstance());
			try
			{
				Assert.True(codec.CanConfig);
				Assert.True(codec.CanKeyFrame && codec.CanQuality && codec.CanPFrames && codec.CanWindowSize);
				Assert.Equal(30, codec.DefKeyFrameRate);
				Assert.Equal(50.0, codec.DefQuality);
				Assert.Equal(2, codec.DefPFrames);
				Assert.Equal(8, codec.DefWindowSize);

				Assert.True(codec.Config(IntPtr.Zero));
				byte[] first = codec.Data;
				Assert.Equal(8, first.Length);
				Assert.Equal(FCC("sdlt"), BitConverter.ToUInt32(first, 0));
				// The saved state is handed back to the codec before the next Config.
				Assert.True(codec.Config(IntPtr.Zero));
				// The second Config starts from the first one's Data, and the value in bytes 4 to
				// 7 goes up by one, e.g. 5 becomes 6.
				Assert.Equal(BitConverter.ToUInt32(first, 4) + 1, BitConverter.ToUInt32(codec.Data, 4));
			}
			finally
			{
				codec.FreeInstance();
			}
		}

		[Fact]
		public void InitDataCapturesTheStateOnlyWhenNoneIsSet()
		{
			VideoCodec codec = new VideoCodecList().Items.Single(c => c.FCC == FCC("smot"));
			Assert.True(codec.InitInstance());
			try
			{
				codec.InitData();
				Assert.Equal(FCC("smot"), BitConverter.ToUInt32(codec.Data, 0));
				// Once Data has been set by hand, InitData leaves it alone.
				codec.Data = new byte[] { 9 };
				codec.InitData();
				Assert.Equal(new byte[] { 9 }, codec.Data);
			}
			finally
			{
				codec.FreeInstance();
			}
		}

		[Fact]
		public void SaveThenLoadBringsBackTheSettings()
		{
			VideoCodecList saved = new VideoCodecList();
			VideoCodec codec = saved.Items[0];
			// The 0x00 and 0xff bytes check that the state bytes come back unchanged through the
			// saved text.
			codec.Data = new byte[] { 0x1a, 0xff, 0x00 };
			codec.KeyFrameRate = 12;
			codec.Quality = 62.5;
			codec.PFrames = 3;
			codec.WindowSize = 7;

			VideoCodecList loaded = new VideoCodecList();
			loaded.Load(saved.Save());
			VideoCodec back = loaded.Items[0];
			Assert.Equal(codec.Data, back.Data);
			Assert.Equal(12, back.KeyFrameRate);
			Assert.Equal(62.5, back.Quality);
			Assert.Equal(3, back.PFrames);
			Assert.Equal(7, back.WindowSize);
			// A codec without saved settings keeps its KeyFrameRate of 0 after Load.
			Assert.Equal(0, loaded.Items[1].KeyFrameRate);

			// A culture whose decimal separator is a comma reads back the same quality.
			CultureInfo culture = Thread.CurrentThread.CurrentCulture;
			Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
			try
			{
				loaded = new VideoCodecList();
				// Save and Load both run under de-DE here, so neither of them may write or read a
				// comma as the decimal separator.
				loaded.Load(saved.Save());
				Assert.Equal(62.5, loaded.Items[0].Quality);
				Assert.Equal(7, loaded.Items[0].WindowSize);
			}
			finally
			{
				Thread.CurrentThread.CurrentCulture = culture;
			}
		}

		[Fact]
		public void LoadIgnoresMalformedEntries()
		{
			VideoCodecList list = new VideoCodecList();
			VideoCodec codec = list.Items[0];
			string fcc = codec.FCC.ToString();
			string fourFields = CodecList.BytesToStr(System.Text.Encoding.UTF8.GetBytes("01,5,6,7"));
			string badNumbers = CodecList.BytesToStr(System.Text.Encoding.UTF8.GetBytes("02,x,50,y,9"));
			// The text is a comma-separated list of "FourCC=value" entries. Each value is
			// BytesToStr of five comma-separated fields: state bytes, key frame rate, quality, P
			// frames and window size. The entries "garbage" (no '=') and "abc" (no such FourCC)
			// are skipped.
			list.Load("garbage," + fcc + "=" + fourFields + ",abc=00," + fcc + "=" + badNumbers);

			// The last entry for the FourCC wins; its unparsable fields leave the values as they were.
			Assert.Equal(new byte[] { 2 }, codec.Data);
			Assert.Equal(0, codec.KeyFrameRate);
			Assert.Equal(50.0, codec.Quality);
			Assert.Equal(0, codec.PFrames);
			Assert.Equal(9, codec.WindowSize);

			// An entry with only four fields is skipped as a whole, so Data stays { 2 }.
			list.Load(fcc + "=" + fourFields);
			Assert.Equal(new byte[] { 2 }, codec.Data);
		}
	}

	public class AudioCodecTests
	{
		[Fact]
		public void ListsPcmAndTheDriversThatOfferFormats()
		{
			// PCM comes first, followed by the drivers that offer at least one format.
			Assert.Equal(new[] { "PCM", "Stand-in ADPCM", "Stand-in G.711" },
				MuxProcesser.AudioCodecs.Items.Select(c => c.FriendlyName).ToArray());
		}

		[Fact]
		public void PcmFormatsComeHighestFirst()
		{
			AudioCodec pcm = MuxProcesser.AudioCodecs.Items[0];
			string[] names = pcm.Formats.Select(f => f.ToString()).ToArray();
			// 48 = 6 rates × 2 channel layouts × 4 bit depths. The rate changes fastest, stereo
			// comes before mono, and the bit depth runs from 32 down to 8.
			Assert.Equal(48, names.Length);
			Assert.Equal("PCM 192000 Hz, 32 bit, Stereo", names[0]);
			Assert.Equal("PCM 11025 Hz, 32 bit, Stereo", names[5]);
			Assert.Equal("PCM 192000 Hz, 32 bit, Mono", names[6]);
			Assert.Equal("PCM 192000 Hz, 24 bit, Stereo", names[12]);
			Assert.Equal("PCM 11025 Hz, 8 bit, Mono", names[47]);
			Assert.All(pcm.Formats, f => Assert.Equal(18, f.Data.Length));
		}

		[Fact]
		public void ResolvesDriverFormatsAndFallsBackToTheTag()
		{
			AudioCodecList list = MuxProcesser.AudioCodecs;
			AudioCodec adpcm = list.Items[1];
			Assert.Equal(new[] { "IMA ADPCM 44100 Hz, 4 bit, Stereo", "IMA ADPCM 22050 Hz, 4 bit, Mono" },
				adpcm.Formats.Select(f => f.ToString()).ToArray());
			// 20 bytes is the 18-byte header plus the extra bytes counted by cbSize.
			Assert.Equal(20, adpcm.Formats[0].Data.Length);
			byte[] copy = (byte[])adpcm.Formats[1].Data.Clone();
			// A copy is resolved by its contents, not by its reference to the list's own array.
			Assert.Equal("IMA ADPCM 22050 Hz, 4 bit, Mono", list.ResolveDisplayName(copy));

			byte[] pcm = (byte[])list.Items[0].Formats[0].Data.Clone();
			Assert.Equal("PCM 192000 Hz, 32 bit, Stereo", list.ResolveDisplayName(pcm));

			byte[] mp3 = new byte[18];
			BitConverter.GetBytes((ushort)0x55).CopyTo(mp3, 0);
			BitConverter.GetBytes((ushort)2).CopyTo(mp3, 2);
			BitConverter.GetBytes(44100u).CopyTo(mp3, 4);
			// A tag that no driver lists falls back to "Tag:" and the tag in decimal (0x55 shows
			// as 85). Bits per sample of 0 is left out, and 2 channels show as Stereo.
			Assert.Equal("Tag:85 44100 Hz, Stereo", list.ResolveDisplayName(mp3));
			BitConverter.GetBytes((ushort)6).CopyTo(mp3, 2);
			BitConverter.GetBytes((ushort)16).CopyTo(mp3, 14);
			// Offset 14 is wBitsPerSample. Six channels show as "6 ch", and 16 bits now appears in
			// the name.
			Assert.Equal("Tag:85 44100 Hz, 16 bit, 6 ch", list.ResolveDisplayName(mp3));
		}

		[Fact]
		public void SaveThenLoadBringsBackTheLastFormats()
		{
			AudioCodecList saved = new AudioCodecList();
			saved.Items[0].LastFormat = saved.Items[0].Formats[3].Data;
			saved.Items[2].LastFormat = saved.Items[2].Formats[1].Data;

			AudioCodecList loaded = new AudioCodecList();
			// Before Load, FindLastFormat finds nothing and returns -1.
			Assert.Equal(-1, loaded.Items[0].FindLastFormat());
			loaded.Load(saved.Save());
			Assert.Equal(3, loaded.Items[0].FindLastFormat());
			Assert.Null(loaded.Items[1].LastFormat);
			Assert.Equal(1, loaded.Items[2].FindLastFormat());
		}

		[Fact]
		public void ExtensibleFormatFollowsTheEighteenByteHeader()
		{
			Type t = typeof(WAVEFORMATEXTENSIBLE);
			// The extension fields start right after the 18-byte packed header: 18 + 2 + 4 + a
			// 16-byte SubFormat gives 40.
			Assert.Equal(18, (int)Marshal.OffsetOf(t, "wValidBitsPerSample"));
			Assert.Equal(20, (int)Marshal.OffsetOf(t, "dwChannelMask"));
			Assert.Equal(24, (int)Marshal.OffsetOf(t, "SubFormat"));
			Assert.Equal(40, Marshal.SizeOf(t));
		}
	}
}
