using System;
using System.Globalization;
using System.Resources;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Common.Utility
{
	/// <summary>
	/// The program's strings and images.
	/// </summary>
	public class Res
	{
		/// <summary>
		/// The string table, Strings.resx.
		/// </summary>
		internal static readonly ResourceManager Table = new ResourceManager("AVIMux.Strings", typeof(Res).Assembly);

		/// <summary>
		/// Gets the string of that name for the current UI culture.
		/// </summary>
		/// <param name="name">Name of the string</param>
		/// <returns>The string, or null when the table has no such name.</returns>
		public static string Str(string name)
		{
			return Table.GetString(name, CultureInfo.CurrentUICulture);
		}

		/// <summary>
		/// Gets the image of that name, built in from Images\name.png.
		/// </summary>
		/// <param name="name">Name of the image</param>
		public static ImageSource Image(string name)
		{
			return new BitmapImage(new Uri("pack://application:,,,/Images/" + name + ".png"));
		}
	}
}
