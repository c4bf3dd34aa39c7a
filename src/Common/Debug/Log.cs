using System;
using System.IO;

namespace Common.Debug
{
	/// <summary>
	/// Writes unhandled exceptions to a log file.
	/// </summary>
	public class Log
	{
		private static string m_Dir;

		/// <summary>
		/// Sets the folder of the log file; it is created when a log is written.
		/// </summary>
		/// <param name="dir">Folder of the log file</param>
		public static void SetDir(string dir)
		{
			m_Dir = dir;
		}

		/// <summary>
		/// From now on, an unhandled exception is appended to the log file with its time.
		/// </summary>
		public static void Install()
		{
			AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
		}

		private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			Directory.CreateDirectory(m_Dir);
			File.AppendAllText(Path.Combine(m_Dir, "error.log"),
				DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + e.ExceptionObject + Environment.NewLine);
		}
	}
}
