using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace AVIMux
{
    /// <summary>
    /// Builderインターフェース
    /// </summary>
    [ComImport]
    [Guid("B1580E0A-149D-4b50-A387-71FC99CC7DAA")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IBuilder
    {
        /// <summary>
        /// 初期化及び動作開始
        /// </summary>
        /// <param name="param">初期化パラメータ</param>
        /// <returns>動作中エラーの場合GS_E_INUSE、</returns>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        uint Init(ref BuilderParam param);
        /// <summary>
        /// 動作状態を取得
        /// </summary>
        /// <param name="state">処理状態</param>
        /// <param name="progress">処理割合</param>
        /// <returns>初期化している場合はTrue</returns>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        bool GetState([Out]out BuilderState state, [Out]out double progress);
        /// <summary>
        /// 動作終了
        /// </summary>
        void Cancel();
        /// <summary>
        /// 処理終了待機
        /// </summary>
        /// <param name="timeout"></param>
        void WaitFor(uint timeout);
    }
}
