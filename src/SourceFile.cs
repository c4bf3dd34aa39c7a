/*
 * Represents one input media file and the video and audio streams found in it. Init opens a native
 * reader for the file, turns each reported video or audio media type into a VideoStream or
 * AudioStream with its length and index, and picks an icon from the mix found. MuxProcesser later
 * removes streams and checks membership through Remove and Contained.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Media;

namespace AVIMux
{
    public class SourceFile
    {
        private string m_FileName;
        private List<AVIStream> m_Streams;
        private ImageSource m_Image;


        public string FileName
        {
            get
            {
                return m_FileName;
            }
        }
        public AVIStream[] Streams
        {
            get { 
                // Returns a copy, so callers can enumerate the result while streams are removed
                // from the list.
                return m_Streams.ToArray();
            }
        }

        public SourceFile()
        {
            m_Streams = new List<AVIStream>();
        }

        /// <summary>
        /// Returns false when the reader cannot be created or the file has no video or audio
        /// stream; FileName is set either way, and Icon stays null on failure.
        /// </summary>
        public bool Init(string FileName)
        {
            m_FileName = FileName;

            IFileInfoReader r;
            if (AVIMuxCore.FileInfoReader_Create(FileName, out r) != 0)
            {
                return false;
            }
            try
            {
                uint mediatypeindex = 0;
                int videostreamcount = 0;
                int audiostreamcount = 0;
                IntPtr pMediaType;
                // Media types are read by index until the reader returns a null pointer. Types
                // that are neither video nor audio are skipped but still advance the index, so
                // each stream keeps the reader's own index, as in video 0, other 1, audio 2.
                while ((pMediaType = r.QueryMediaType(mediatypeindex)) != IntPtr.Zero)
                {
                    AMMediaType mt = (AMMediaType)Marshal.PtrToStructure(pMediaType, typeof(AMMediaType));
                    long length = r.QueryMediaLength(mediatypeindex);
                    if (mt.majortype == DSGUID.MEDIATYPE_Video)
                    {
                        m_Streams.Add(new VideoStream(this, mt, length, mediatypeindex));
                        ++videostreamcount;
                    }
                    else if (mt.majortype == DSGUID.MEDIATYPE_Audio)
                    {
                        m_Streams.Add(new AudioStream(this, mt, length, mediatypeindex));
                        ++audiostreamcount;
                    }                    
                    ++mediatypeindex;
                }
                if (m_Streams.Count > 0)
                {
                    // The icon shows video and audio, video only, or audio only.
                    if (videostreamcount > 0)
                    {
                        if (audiostreamcount > 0)
                        {
                            m_Image = Common.Utility.Res.Image("Image_FileVideoAudio");
                        }
                        else
                        {
                            m_Image = Common.Utility.Res.Image("Image_FileVideo");
                        }
                    }
                    else
                    {
                        m_Image = Common.Utility.Res.Image("Image_FileAudio");
                    }
                    return true;
                }
                else
                {
                    return false;
                }
            }
            finally 
            {
                // Releases the reader on each return inside the try and on exceptions.
                Marshal.ReleaseComObject(r);
                r = null;
            }
        }
        public bool Remove(AVIStream stream)
        {
            return m_Streams.Remove(stream);
        }

        public bool Contained(AVIStream stream)
        {
            return m_Streams.Contains(stream);
        }

        public ImageSource Icon
        {
            get { return m_Image; }
        }

        public override string ToString()
        {
            return m_FileName;
        }
    }
}
