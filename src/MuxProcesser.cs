/*
 * Keeps the list of source files chosen for muxing, derives the output path from them, and turns
 * them into the unmanaged parameter block that a native builder object takes. Sources are added
 * through AddSource and pruned through the Remove overloads. Each such change can rewrite
 * DestFile, which raises ChangedDestFile. Either Build overload then marshals file names and
 * stream descriptors into CoTaskMem buffers, creates a builder into the shared m_Builder field and
 * calls Init. GetState, Cancel and Fin act on whichever builder was created last, and most methods
 * lock on the instance to guard the list and the builder field.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace AVIMux
{
    public class MuxProcesser
    {
        /// <summary>
        /// Ordered sources: index i here becomes SrcFileIndex i in the parameters Build sends to
        /// the builder, so the order must stay fixed while one Build marshals it.
        /// </summary>
        private List<SourceFile> m_SourceList = new List<SourceFile>();
        private string m_DestFile;
        /// <summary>
        /// Builder created by the latest Build call; it stays set after Build returns so progress
        /// can be polled, and Fin releases it.
        /// </summary>
        private IBuilder m_Builder;
        
        public string DestFile
        {
            get
            {
                return m_DestFile;
            }
            set
            {
                // Only a real change is stored and announced, so handlers do not fire when
                // AddSource or ModifyDestFile compute the same path again.
                if (m_DestFile != value)
                {
                    m_DestFile = value;
                    if (ChangedDestFile != null)
                    {
                        ChangedDestFile();
                    }
                }
            }
        }
        /// <summary>
        /// True once at least one source was added; it does not check the stream mix that Build
        /// rejects.
        /// </summary>
        public bool CanBuild
        {
            get
            {
                return m_SourceList.Count > 0;
            }
        }
        public static AudioCodecList AudioCodecs
        {
            get
            {
                return m_AudioCodecList;
            }
        }
        public static VideoCodecList VideoCodecs
        {
            get
            {
                return m_VideoCodecList;
            }
        }

        /// <summary>
        /// Raised with no arguments after DestFile takes a new value; handlers read DestFile to get
        /// it.
        /// </summary>
        public event ThreadStart ChangedDestFile;

        public MuxProcesser()
        {
            m_DestFile = "";
        }

        /// <summary>
        /// Forces the extension to match the content: .avi if any source still holds a video
        /// stream, .wav otherwise. For example, with only audio left, D:\out\a_mux.mp3 becomes
        /// D:\out\a_mux.wav; the comparison ignores case, so .AVI is left as it is.
        /// </summary>
        private void ModifyDestFile()
        {
            bool bVideo = false;
            for (int i = 0; i < m_SourceList.Count; ++i)
            {
                foreach (AVIStream stream in m_SourceList[i].Streams)
                {
                    if (stream is VideoStream)
                    {
                        bVideo = true;
                        // Leaves only the inner loop; the flag is already set, so later sources
                        // cannot change the result.
                        break;
                    }
                }
            }
            if (bVideo)
            {
                if (string.Compare(Path.GetExtension(m_DestFile), ".avi", true) != 0)
                {
                    // Assigned through the property, not the field, so ChangedDestFile is raised.
                    DestFile = Path.GetDirectoryName(m_DestFile) + "\\" + Path.GetFileNameWithoutExtension(m_DestFile) + ".avi";
                }
            }
            else
            {
                if (string.Compare(Path.GetExtension(m_DestFile), ".wav", true) != 0)
                {
                    DestFile = Path.GetDirectoryName(m_DestFile) + "\\" + Path.GetFileNameWithoutExtension(m_DestFile) + ".wav";
                }
            }
        }

        /// <summary>
        /// Returns null both when the name is already listed (compared ignoring case) and when Init
        /// finds no usable video or audio stream, so callers cannot tell the two cases apart from
        /// the result.
        /// </summary>
        public SourceFile AddSource(string FileName)
        {
            lock (this)
            {
                foreach (SourceFile sf in m_SourceList)
                {
                    if (string.Compare(sf.FileName, FileName, true) == 0)
                    {
                        return null;
                    }
                }
                SourceFile srcfile = new SourceFile();
                if (srcfile.Init(FileName))
                {
                    // Only the first source names the output: its base name plus _mux and its
                    // extension, placed in the current output folder if one was set. For example,
                    // D:\v\clip.mp4 with no destination gives D:\v\clip_mux.mp4, which
                    // ModifyDestFile then turns into clip_mux.avi if the file has video.
                    if (m_SourceList.Count == 0)
                    {
                        if (m_DestFile == "")
                        {
                            DestFile = Path.GetDirectoryName(FileName) + "\\" + Path.GetFileNameWithoutExtension(FileName) + "_mux" + Path.GetExtension(FileName);
                        }
                        else
                        {
                            DestFile = Path.GetDirectoryName(m_DestFile) + "\\" + Path.GetFileNameWithoutExtension(FileName) + "_mux" + Path.GetExtension(FileName);
                        }
                    }
                    m_SourceList.Add(srcfile);
                    // Runs after the add so the new source's streams count toward the extension
                    // choice.
                    ModifyDestFile();
                    return srcfile;
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Empties the list only; DestFile keeps its last value.
        /// </summary>
        public void Clear()
        {
            lock (this)
            {
                m_SourceList.Clear();
            }
        }

        /// <summary>
        /// Removes the stream from the first source that holds it and drops that source if it has
        /// no streams left; the method returns at once, so the list is not enumerated again after
        /// it changed.
        /// </summary>
        public bool Remove(AVIStream stream)
        {
            lock (this)
            {
                foreach (SourceFile srcfile in m_SourceList)
                {
                    if (srcfile.Remove(stream))
                    {
                        if (srcfile.Streams.Length == 0)
                        {
                            m_SourceList.Remove(srcfile);
                        }
                        ModifyDestFile();
                        return true;
                    }
                }
                return false;
            }
        }

        public bool Remove(SourceFile srcfile)
        {
            lock (this)
            {
                if (m_SourceList.Remove(srcfile))
                {
                    ModifyDestFile();
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Marshals every source and stream into one BuilderParam and starts the native builder.
        /// Returns false with errmsg set when there is more than one video stream, when two or more
        /// audio streams come without an audio format, when a single audio stream has a volume
        /// other than 1.0 without an audio format, or when builder creation or Init fails.
        /// </summary>
        public bool Build(MuxProcesserBuildParam bp, out string errmsg)
        {
            errmsg = "";

            // Every unmanaged block allocated below is recorded here and freed in finally, on
            // success, on validation failure and on exceptions alike, so the buffers live only
            // until Build returns.
            List<IntPtr> heaplist = new List<IntPtr>();
            try
            {
                int videostreamcount = 0;
                int audiostreamcount = 0;
                bool volumeedited = false;
                int pointer_size = Marshal.SizeOf(typeof(IntPtr));
                BuilderParam p = new BuilderParam();
                // Array of string pointers, one per source, filled by the Marshal.Copy after the
                // loop.
                p.SrcFiles = Marshal.AllocCoTaskMem(pointer_size * m_SourceList.Count);
                heaplist.Add(p.SrcFiles);
                p.SrcFileCount = (uint)m_SourceList.Count;
                IntPtr[] szpointer = new IntPtr[m_SourceList.Count];
                List<SrcStream> srclist = new List<SrcStream>();
                for (int i = 0; i < m_SourceList.Count; ++i)
                {
                    szpointer[i] = Marshal.StringToCoTaskMemUni(m_SourceList[i].FileName);
                    heaplist.Add(szpointer[i]);
                    AVIStream[] streams = m_SourceList[i].Streams;
                    foreach (AVIStream stream in streams)
                    {
                        SrcStream ss = new SrcStream();
                        // Index into SrcFiles, so each stream refers back to the source that owns
                        // it.
                        ss.SrcFileIndex = (uint)i;
                        ss.StreamIndex = stream.Index;
                        if (stream is VideoStream)
                        {
                            // The output can carry one video stream: a second one anywhere in the
                            // list ends Build.
                            if (videostreamcount > 0)
                            {
                                errmsg = Common.Utility.Res.Str("Msg_MoreVideoStream");
                                return false;
                            }
                            ++videostreamcount;
                        }
                        else if (stream is AudioStream)
                        {
                            ++audiostreamcount;
                            ss.AudioVolume = ((AudioStream)stream).Volume;
                            // A volume other than 1.0 is recorded because the checks below then
                            // demand an audio format even for a single audio stream.
                            if (ss.AudioVolume != 1.0F)
                            {
                                volumeedited = true;
                            }
                        }
                        srclist.Add(ss);
                    }
                }
                Marshal.Copy(szpointer, 0, p.SrcFiles, m_SourceList.Count);
                p.SrcStreamCount = (uint)srclist.Count;
                // For example, with three streams and a struct that marshals to 24 bytes, the
                // block is 72 bytes and stream 2 starts at offset 48.
                int ss_size = Marshal.SizeOf(new SrcStream());
                p.SrcStreams = Marshal.AllocCoTaskMem(ss_size * srclist.Count);
                heaplist.Add(p.SrcStreams);
                for (int i = 0; i < srclist.Count; ++i)
                {
                    // Each SrcStream is written at its own offset in one block.
                    Marshal.StructureToPtr(srclist[i], p.SrcStreams + i * ss_size, false);
                }

                p.DestFile = Marshal.StringToCoTaskMemUni(m_DestFile);
                heaplist.Add(p.DestFile);

                // Video codec settings are passed only when a codec is chosen and a video stream
                // exists; a zero codec leaves these fields unset.
                if (bp.VideoCodec != 0 && videostreamcount > 0)
                {
                    p.VideoCodec = bp.VideoCodec;
                    if (bp.VideoCodecData != null)
                    {
                        p.VideoCodecData = Marshal.AllocCoTaskMem(bp.VideoCodecData.Length);
                        heaplist.Add(p.VideoCodecData);
                        Marshal.Copy(bp.VideoCodecData, 0, p.VideoCodecData, bp.VideoCodecData.Length);
                        p.VideoCodecDataLen = (uint)bp.VideoCodecData.Length;
                    }
                    p.VideoKeyFrameRate = bp.VideoKeyFrameRate;
                    p.VideoQuality = bp.VideoQuality;
                    p.VideoWindowSize = bp.VideoWindowSize;
                }

                // Several audio streams always need a target format, and a single stream may go
                // without one only when its volume is untouched. A format given with no audio
                // streams is not passed on.
                if (bp.AudioFormat == null && audiostreamcount > 1)
                {
                    errmsg = Common.Utility.Res.Str("Msg_NeedAudioCodec");
                    return false;
                }
                else if (bp.AudioFormat == null && audiostreamcount == 1 && volumeedited)
                {
                    errmsg = Common.Utility.Res.Str("Msg_NeedAudioCodecWhenUseEffect");
                    return false;
                }
                else if (bp.AudioFormat != null && audiostreamcount > 0)
                {
                    p.AudioFormat = Marshal.AllocCoTaskMem(bp.AudioFormat.Length);
                    heaplist.Add(p.AudioFormat);
                    Marshal.Copy(bp.AudioFormat, 0, p.AudioFormat, bp.AudioFormat.Length);
                    p.ACMDriverID = bp.ACMDriverID;
                }

                // Creation and Init run under the lock, so GetState and Cancel, which take the
                // same lock, cannot see m_Builder between the two calls.
                lock (this)
                {
                    uint ret = AVIMuxCore.Builder_Create(out m_Builder);
                    if (ret != 0)
                    {
                        errmsg = "Builder_Create " + string.Format(Common.Utility.Res.Str("Fmt_ErrorCode"), ret);
                        return false;
                    }
                    ret = m_Builder.Init(ref p);
                    if (ret != 0)
                    {
                        errmsg = "Builder.Init " + string.Format(Common.Utility.Res.Str("Fmt_ErrorCode"), ret);
                        return false;
                    }
                }
                return true;
            }
            finally
            {
                foreach (IntPtr p in heaplist)
                {
                    Marshal.FreeCoTaskMem(p);
                }
            }
        }

        /// <summary>
        /// Renders one audio stream on its own into the file named by the stream's
        /// RequestRenderFile and hands that path back through DestFile. Returns false with an empty
        /// errmsg if no listed source contains the stream.
        /// </summary>
        public bool Build(AudioStream stream, out string errmsg, out string DestFile)
        {
            errmsg = "";
            DestFile = "";
            SourceFile src = null;
            long maxlength = 0;
            lock (this)
            {
                foreach (SourceFile sf in m_SourceList)
                {
                    if (sf.Contained(stream))
                    {
                        src = sf;
                        break;
                    }
                }
                if (src == null)
                {
                    return false;
                }
                // MaxLength is the longest video stream if one exists, otherwise the longest
                // stream overall. For example, streams in the order audio 100, audio 300, video
                // 200 give 100, then 300, then 200: the first video stream resets the value, and
                // audio streams after it no longer count.
                int videostreamcount = 0;
                foreach (SourceFile sf in m_SourceList)
                {
                    foreach (AVIStream s in sf.Streams)
                    {
                        if (s is VideoStream)
                        {
                            if (videostreamcount == 0)
                            {
                                maxlength = s.Length;
                            }
                            else if(maxlength < s.Length)
                            {
                                maxlength = s.Length;
                            }
                            ++videostreamcount;
                        }
                        else
                        {
                            if (videostreamcount == 0 && maxlength < s.Length)
                            {
                                maxlength = s.Length;
                            }
                        }
                    }
                }
            }

            // Follows the same buffer rules as the other Build: one source entry and one
            // SrcStream, all freed when the method returns.
            List<IntPtr> heaplist = new List<IntPtr>();
            try
            {
                int pointer_size = Marshal.SizeOf(typeof(IntPtr));
                BuilderParam p = new BuilderParam();
                p.MaxLength = maxlength;
                // SrcFiles holds a single pointer, so SrcFileIndex below is 0.
                p.SrcFiles = Marshal.AllocCoTaskMem(pointer_size);
                heaplist.Add(p.SrcFiles);
                p.SrcFileCount = 1;
                IntPtr sz_src = Marshal.StringToCoTaskMemUni(src.FileName);
                heaplist.Add(sz_src);
                Marshal.Copy(new IntPtr[] { sz_src }, 0, p.SrcFiles, 1);

                SrcStream ss = new SrcStream();
                ss.SrcFileIndex = 0;
                ss.StreamIndex = stream.Index;
                ss.AudioVolume = stream.Volume;
                p.SrcStreamCount = 1;
                p.SrcStreams = Marshal.AllocCoTaskMem(Marshal.SizeOf(ss));
                heaplist.Add(p.SrcStreams);
                Marshal.StructureToPtr(ss, p.SrcStreams, false);

                DestFile = stream.RequestRenderFile();
                // Creates the render file's folder before the builder is given the path.
                Directory.CreateDirectory(Path.GetDirectoryName(DestFile));
                p.DestFile = Marshal.StringToCoTaskMemUni(DestFile);
                heaplist.Add(p.DestFile);
                
                lock (this)
                {
                    uint ret = AVIMuxCore.Builder_Create(out m_Builder);
                    if (ret != 0)
                    {
                        errmsg = "Builder_Create " + string.Format(Common.Utility.Res.Str("Fmt_ErrorCode"), ret);
                        return false;
                    }
                    ret = m_Builder.Init(ref p);
                    if (ret != 0)
                    {
                        errmsg = "Builder.Init " + string.Format(Common.Utility.Res.Str("Fmt_ErrorCode"), ret);
                        return false;
                    }
                }
                return true;
            }
            finally
            {
                foreach (IntPtr p in heaplist)
                {
                    Marshal.FreeCoTaskMem(p);
                }
            }

        }

        /// <summary>
        /// Waits on the current builder with the largest timeout value, then releases the COM
        /// object and clears the field, after which GetState returns false.
        /// </summary>
        public void Fin()
        {
            if (m_Builder != null)
            {
                m_Builder.WaitFor(uint.MaxValue);
                Marshal.ReleaseComObject(m_Builder);
                m_Builder = null;
            }
        }

        /// <summary>
        /// Returns false with BuilderState_Init and zero progress when no builder is set, whether
        /// none was built yet or Fin has released it.
        /// </summary>
        public bool GetState(out BuilderState state, out double progress)
        {
            lock (this)
            {
                if (m_Builder != null)
                {
                    m_Builder.GetState(out state, out progress);
                    return true;
                }
                else
                {
                    state = BuilderState.BuilderState_Init;
                    progress = 0;
                    return false;
                }
            }
        }

        /// <summary>
        /// Forwards to the current builder and does nothing when none is set.
        /// </summary>
        public void Cancel()
        {
            lock (this)
            {
                if (m_Builder != null)
                {
                    m_Builder.Cancel();
                }
            }
        }

        /// <summary>
        /// Deletes each file in the tmp folder under the application path. A file that cannot be
        /// deleted is skipped, and a missing or unreadable folder is ignored.
        /// </summary>
        public void ClearRenderFiles()
        {
            try
            {
                string[] files = Directory.GetFiles(AVIMuxPath.AppPath + "\\tmp");
                foreach (string file in files)
                {
                    try
                    {
                        File.Delete(file);
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Shared by all instances through the static AudioCodecs and VideoCodecs properties.
        /// </summary>
        private static AudioCodecList m_AudioCodecList = new AudioCodecList();
        private static VideoCodecList m_VideoCodecList = new VideoCodecList();
    }
}
