/*
 * Represents an audio stream that can be rendered. It keeps a format description, read once from
 * the media type, and a volume, and joins both into the detail text. Changing the volume rebuilds
 * that text, clears the render file name and raises change notifications. RequestRenderFile picks
 * a free temporary wav path whose name carries the volume percentage.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using System.Windows.Media;
using System.ComponentModel;

namespace AVIMux
{
	/// <summary>
	/// 音频流类
	/// </summary>
	public class AudioStream : AVIStream, INotifyPropertyChanged
	{
		private string m_FormatStr;

		public AudioStream(SourceFile owner, AMMediaType mt, long length, uint index)
			: base(owner, mt, length, index)
		{
			// Only a WaveFormatEx block is copied out and named by the audio codecs. Any other
			// format type leaves the format part of the detail empty.
			if (m_MediaType.formattype == DSGUID.FORMAT_WaveFormatEx)
			{
				byte[] fmt = new byte[m_MediaType.cbFormat];
				Marshal.Copy(m_MediaType.pbFormat, fmt, 0, fmt.Length);

				m_FormatStr = string.Format(Common.Utility.Res.Str("Fmt_LengthFmt"),
					GetLengthStr(),
					MuxProcesser.AudioCodecs.ResolveDisplayName(fmt));
			}
			else
			{
				m_FormatStr = "";
			}

			// Volume must be set before UpdateDetail, which reads it. A volume of 1.0 shows as
			// 100%.
			m_Volume = 1.0F;
			UpdateDetail();

			m_RenderFile = "";
		}

		private void Notify(string propname)
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(propname));
			}
		}

		private float m_Volume;

		public float Volume
		{
			get
			{
				return m_Volume;
			}
			set
			{
				if (m_Volume != value)
				{
					m_Volume = value;
					UpdateDetail();

					// A render file made earlier no longer matches the new volume, so its name is
					// cleared.
					m_RenderFile = "";

					Notify("Volume");
				}
			}
		}

		private string m_RenderFile;

		public string RenderFile
		{
			get
			{
				return m_RenderFile;
			}

			set
			{
				m_RenderFile = value;
			}
		}

		private void UpdateDetail()
		{
			// The percentage is rounded here, but RequestRenderFile truncates it. For example, 0.5
			// gives 50 in both places.
			m_Detail = Common.Utility.Res.Str("String_Audio")
				+ " " + m_FormatStr
				+ " " + string.Format(Common.Utility.Res.Str("Fmt_Volume"), (int)Math.Round(m_Volume * 100));
			Notify("Detail");
		}

		/// <summary>
		/// 取得渲染文件名
		/// </summary>
		public string RequestRenderFile()
		{
			// The loop has no upper bound. It returns the first candidate that is absent or can be
			// deleted, so a volume of 0.5 tries render_vol50.wav, then render_vol50(1).wav, and so
			// on. Only IOException moves on to the next name; any other exception propagates.
			for (int i = 0; ; i++)
			{
				string path = 0 == i ?
					AVIMuxPath.AppPath + string.Format(@"\tmp\render_vol{0}.wav", (int)(m_Volume * 100)) :
					AVIMuxPath.AppPath + string.Format(@"\tmp\render_vol{0}({1}).wav", (int)(m_Volume * 100), i);

				if (!File.Exists(path))
				{
					return path;
				}

				try
				{
					File.Delete(path);
					return path;
				}
				catch (IOException)
				{
					// 可能会被占用，继续探索其它的可能性。
					continue;
				}
			}
		}

		public override ImageSource Icon
		{
			get
			{
				return Common.Utility.Res.Image("Image_Audio");
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;
	}
}
