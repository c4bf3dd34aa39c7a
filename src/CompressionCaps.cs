namespace AVIMux
{
    /// <summary>
    /// ビデオコーデック 対応可否
    /// </summary>
    public enum CompressionCaps : int
    {
        /// <summary>
        /// 詳細設定あり
        /// </summary>
        CompressionCaps_CanQuality = 0x00000001,
        /// <summary>
        /// 比率設定あり
        /// </summary>
        CompressionCaps_CanCrunch = 0x00000002,
        /// <summary>
        /// キーフレーム挿入設定あり
        /// </summary>
        CompressionCaps_CanKeyFrame = 0x00000004,
        /// <summary>
        /// B-Frame対応
        /// </summary>
        CompressionCaps_CanBFrame = 0x00000008,
        /// <summary>
        /// フレーム参照数対応
        /// </summary>
        CompressionCaps_CanWindow = 0x00000010
    }
}
