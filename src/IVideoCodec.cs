using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace AVIMux
{
	/// <summary>
	/// 映像圧縮コーデック検証コンポーネントインターフェース
	/// </summary>
	[ComImport]
	[Guid("759E7909-368C-41db-8360-6C7EF52442FF")]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IVideoCodec
	{
		/// <summary>
		/// コーデックの詳細設定対応判断
		/// </summary>
		/// <returns>成功の場合Trueを返す。</returns>
		[MethodImpl(MethodImplOptions.PreserveSig)]
		bool QueryConfig();
		/// <summary>
		/// コーデックの詳細設定
		/// VCMのドライバ側の設定ダイアログを表示する。<br/>
		/// </summary>
		/// <param name="wnd">親ウィンドウのハンドル</param>
		/// <returns>成功の場合Trueを返す。</returns>
		[MethodImpl(MethodImplOptions.PreserveSig)]
		bool Config(System.IntPtr wnd);

		/// <summary>
		/// 圧縮設定状態を取得する。
		/// </summary>
		/// <param name="buf">コーデック圧縮状態を設定するバッファ、NULLの場合出力データのサイズのみ</param>
		/// <param name="buflen">圧縮状態を取得するバッファのサイズ、出力時のデータサイズ</param>
		/// <returns>成功の場合Trueを返す。</returns>
		[MethodImpl(MethodImplOptions.PreserveSig)]
		bool GetState(System.IntPtr buf, out int buflen);
		/// <summary>
		/// 圧縮状態を設定する。
		/// </summary>
		/// <param name="buf">設定するバッファ</param>
		/// <param name="buflen">バッファのサイズ</param>
		/// <returns>成功の場合Trueを返す。</returns>
		[MethodImpl(MethodImplOptions.PreserveSig)]
		bool SetState(System.IntPtr buf, int buflen);

		/// <summary>
		/// 圧縮の設定パラメータを取得する
		/// </summary>
		/// <param name="KeyFrameRate">キーフレーム挿入間隔、0でDefault</param>
		/// <param name="Quality">圧縮率、0でDefault</param>
		/// <param name="PFrames"> フレーム参照数、0でDefault</param>
		[MethodImpl(MethodImplOptions.PreserveSig)]
		bool GetParam(out int KeyFrameRate, out double Quality, out int PFrames, out int WindowSize);
		/// <summary>
		/// 圧縮の設定パラメータを設定する
		/// </summary>
		/// <param name="KeyFrameRate">キーフレーム挿入間隔、0でDefault</param>
		/// <param name="Quality">圧縮率、0でDefault</param>
		/// <param name="PFrames"> フレーム参照数、0でDefault</param>
		[MethodImpl(MethodImplOptions.PreserveSig)]
		bool SetParam(int KeyFrameRate, double Quality, int PFrames, int WindowSize);

		/// <summary>
		/// 指定されたデバイスドライバのデフォルトパラメータを取得する
		/// <seealso cref="GetParam"/>
		/// </summary>
		/// <param name="KeyFrameRate">キーフレーム挿入間隔</param>
		/// <param name="Quality">圧縮品質</param>
		/// <param name="PFrames">一時圧縮継続フレーム数</param>
		/// <param name="WindowSize">フレーム参照数</param>
		/// <param name="pCapabilities">実装機能を表すフラグ
		/// <list type="table">
		/// <item><term>CompressionCaps.CompressionCaps_CanQuality</term><description>ドライバ提供の設定ダイアログがある。帯域制御⇒品質調整</description></item>
		/// <item><term>CompressionCaps.CompressionCaps_CanCrunch</term><description>ドライバ提供の設定ダイアログがある。品質調整</description></item>
		/// <item><term>CompressionCaps.CompressionCaps_CanKeyFrame</term><description>CodecはKeyFrameを挿入できます。</description></item>
		/// <item><term>CompressionCaps.CompressionCaps_CanBFrame</term><description>CodecはImage双方向予測(BFrame)に対応できます。</description></item>
		/// <item><term>CompressionCaps.CompressionCaps_CanWindow</term><description>CodecはImage時系列予測フレーム数に対応できます。</description></item>
		/// </list>
		/// </param>
		[MethodImpl(MethodImplOptions.PreserveSig)]
		bool GetDefaultParam(
			out int KeyFrameRate, out double Quality, out int PFrames, out int WindowSize,
			out int pCapabilities);

		/// <summary>
		/// バージョン情報の詳細設定対応判断
		/// </summary>
		/// <returns>成功の場合Trueを返す。</returns>
		[MethodImpl(MethodImplOptions.PreserveSig)]
		bool QueryAbout();
		/// <summary>
		/// バージョン情報を表示する
		/// </summary>
		/// <param name="wnd">親ウィンドウのハンドル</param>
		/// <returns>成功の場合Trueを返す。</returns>
		[MethodImpl(MethodImplOptions.PreserveSig)]
		bool About(System.IntPtr wnd);
	}
}
