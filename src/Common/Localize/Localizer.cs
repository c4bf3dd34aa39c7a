using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Common.Utility;

namespace Common.Localize
{
	/// <summary>
	/// Writes the string table out for translators.
	/// </summary>
	public class Localizer
	{
		/// <summary>
		/// With the arguments "/localize FILE", writes every entry of the string table to FILE as
		/// "name=value" lines in UTF-8.
		/// </summary>
		/// <param name="args">Command line arguments</param>
		/// <returns>True when the arguments were handled; any other arguments write nothing.</returns>
		public static bool Run(string[] args)
		{
			if (args.Length != 2 || string.Compare(args[0], "/localize", true) != 0)
			{
				return false;
			}

			List<string> lines = new List<string>();
			foreach (DictionaryEntry entry in Res.Table.GetResourceSet(CultureInfo.CurrentUICulture, true, true))
			{
				lines.Add(entry.Key + "=" + entry.Value);
			}
			lines.Sort(StringComparer.Ordinal);
			File.WriteAllLines(args[1], lines.ToArray(), new UTF8Encoding(false));
			return true;
		}
	}
}
