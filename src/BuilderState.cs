namespace AVIMux
{
    /// <summary>
    /// IBuilderの状態
    /// </summary>
    public enum BuilderState : uint
    {
        /// <summary>
        /// 初期状態
        /// </summary>
        BuilderState_Init = 0,
        /// <summary>
        /// 処理中
        /// </summary>
        BuilderState_Process = 1,
        /// <summary>
        /// 終了状態
        /// </summary>
        BuilderState_Terminated = 2,
    }
}
