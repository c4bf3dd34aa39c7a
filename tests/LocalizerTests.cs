/*
 * Calls Localizer.Run with a temporary file. The /localize form writes the string table (13 lines,
 * two of which are checked), and other argument lists return false and write nothing.
 */
using System.IO;
using Common.Localize;
using Xunit;

namespace AVIMux.Tests
{
	public class LocalizerTests
	{
		[Fact]
		public void LocalizeWritesTheStringTable()
		{
			string file = Path.GetTempFileName();
			try
			{
				Assert.True(Localizer.Run(new string[] { "/localize", file }));
				string[] lines = File.ReadAllLines(file);
				Assert.Contains("String_Video=Video", lines);
				Assert.Contains("Fmt_Volume=Volume: {0}%", lines);
				Assert.Equal(13, lines.Length);
			}
			finally
			{
				File.Delete(file);
			}
		}

		[Fact]
		public void OtherArgumentsWriteNothing()
		{
			// A random name that is never created, so if the file exists afterwards, one of these
			// calls wrote it.
			string file = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			Assert.False(Localizer.Run(new string[0]));
			Assert.False(Localizer.Run(new string[] { "/other", file }));
			Assert.False(Localizer.Run(new string[] { "/localize" }));
			Assert.False(File.Exists(file));
		}
	}
}
