namespace Common.Utility
{
	/// <summary>
	/// Shared constants.
	/// </summary>
	public class Util
	{
		/// <summary>
		/// Format tag of uncompressed PCM audio.
		/// </summary>
		public const ushort WAVE_FORMAT_PCM = 1;
	}
}
