/*
 * Describes one stream of a source file: its owning file, media type, length in ticks, index and
 * display text. The base constructor gives the stored media type a format block in its own COM
 * task memory, and the finalizer frees it. VideoStream fills the display text for VideoInfo
 * formats from the codec name, or else from the four-character code.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace AVIMux
{
    // https://learn.microsoft.com/ja-jp/windows/win32/directshow/am-mediatype
    // https://learn.microsoft.com/ja-jp/windows/win32/directshow/audio-subtype-guids
    // https://learn.microsoft.com/ja-jp/windows/win32/directshow/video-subtype-guids

    public abstract class AVIStream
    {
        protected SourceFile m_Owner;
        public SourceFile Owner
        { get { return m_Owner; } }

        protected AMMediaType m_MediaType;
        public AMMediaType MediaType
        { get { return m_MediaType; } }

        protected string m_Detail = null;
        public string Detail
        { get { return m_Detail; } }

        protected long m_Length;
        public long Length
        { get { return m_Length; } }

        protected uint m_Index;
        public uint Index
        { get { return m_Index; } }

        public abstract System.Windows.Media.ImageSource Icon { get; }

        public AVIStream(SourceFile owner, AMMediaType mt, long length, uint index)
        {
            this.m_Owner = owner;

            m_MediaType = mt;
            // With a zero cbFormat no block is allocated, and the pointer is zeroed so the
            // finalizer frees nothing.
            if (mt.cbFormat > 0)
            {
                // 結構重要
                // AMMediaTypeをコピーするときにFormatの部分もコピーする必要がある。
                m_MediaType.pbFormat = Marshal.AllocCoTaskMem((int)m_MediaType.cbFormat);
                byte[] data = new byte[m_MediaType.cbFormat];
                Marshal.Copy(mt.pbFormat, data, 0, (int)m_MediaType.cbFormat);
                Marshal.Copy(data, 0, m_MediaType.pbFormat, (Int32)m_MediaType.cbFormat);
            }
            else
            {
                m_MediaType.pbFormat = IntPtr.Zero;
            }

            m_Length = length;
            m_Index = index;

            // Subclasses overwrite this, so any stream they don't describe shows an empty string
            // from ToString.
            m_Detail = "";
        }
        /// <summary>
        /// Frees only the block allocated in the constructor; a zero pointer means none was
        /// allocated.
        /// </summary>
        ~AVIStream()
        {
            if (m_MediaType.pbFormat != IntPtr.Zero)
            {
                Marshal.FreeCoTaskMem(m_MediaType.pbFormat);
            }
        }

        public override string ToString()
        {
            return m_Detail;
        }

        /// <summary>
        /// Converts the tick count to hh:mm:ss, dropping fractions of a second; hours are not
        /// wrapped at 24. Example: 37,230 seconds gives 10 hours, 1,230 seconds rest, 20 minutes,
        /// 30 seconds, so "10:20:30".
        /// </summary>
        public string GetLengthStr()
        {
            long hours = m_Length / TimeSpan.TicksPerHour;
            long rest = m_Length - hours * TimeSpan.TicksPerHour;
            long minutes = rest / TimeSpan.TicksPerMinute;
            long seconds = (rest - minutes * TimeSpan.TicksPerMinute) / TimeSpan.TicksPerSecond;
            return string.Format("{0:00}:{1:00}:{2:00}", hours, minutes, seconds);
        }
    }

    public class VideoStream : AVIStream
    {
		public VideoStream(SourceFile owner, AMMediaType mt, long length, uint index) : base(owner, mt, length, index)
		{
            // Other format types leave the detail empty.
            if (m_MediaType.formattype == DSGUID.FORMAT_VideoInfo)
            {
                // Takes the first four bytes of the subtype GUID as a little-endian code, used for
                // the codec name lookup below.
                uint fcc = BitConverter.ToUInt32(m_MediaType.subtype.ToByteArray(), 0);
                string dispName = MuxProcesser.VideoCodecs.ResolveDisplayName(fcc);
                if (dispName != "")
                {
                    m_Detail = Common.Utility.Res.Str("String_Video") + " " + string.Format(Common.Utility.Res.Str("Fmt_LengthFmt"), new object[] {
                    GetLengthStr(), dispName
                    });
                }
                else
                {
                    // With no known name, the same four bytes are shown as ASCII characters
                    // instead.
                    m_Detail = Common.Utility.Res.Str("String_Video") + " " + string.Format(Common.Utility.Res.Str("Fmt_LengthFCC"), new object[] {
						GetLengthStr(),
						System.Text.Encoding.ASCII.GetString(BitConverter.GetBytes(fcc), 0, 4)
					});
				}
			}

		}

        public override System.Windows.Media.ImageSource Icon
        {
            get
            {
                return Common.Utility.Res.Image("Image_Video");
            }
        }
    }


}
