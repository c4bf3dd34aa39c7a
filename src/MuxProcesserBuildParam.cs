using System;

namespace AVIMux
{
    /// <summary>
    /// MuxProcesser Build parameter
    /// </summary>
    public struct MuxProcesserBuildParam
    {
        /// <summary>
        /// Video codec
        /// </summary>
        public UInt32 VideoCodec;
        /// <summary>
        /// Video codec data
        /// </summary>
        public byte[] VideoCodecData;
        /// <summary>
        /// Video key frame rate
        /// </summary>
        public Int32 VideoKeyFrameRate;
        /// <summary>
        /// Carries the video quality value. BuilderParam treats 0 as the codec default.
        /// </summary>
        public double VideoQuality;
        /// <summary>
        /// Carries the video window size. BuilderParam treats 0 as the codec default.
        /// </summary>
        public Int32 VideoWindowSize;
        /// <summary>
        /// Audio ACM driver ID
        /// </summary>
        public IntPtr ACMDriverID;
        /// <summary>
        /// Audio format : WAVEFORMATEXTENSIBLE
        /// </summary>
        public byte[] AudioFormat;
    }
}
