/*
 * Builds a per-user data folder path under local application data from the entry assembly's
 * company and product names, computed once when the class is first used.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Text;

namespace AVIMux
{
	class AVIMuxPath
	{
		static private string GetAppPath()
		{
			FileVersionInfo info = FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly().Location);
			string corp = info.CompanyName;
			string app = info.ProductName;

			StringBuilder sb = new StringBuilder();
			sb.Append(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
			sb.Append("\\");
			// An empty or missing company name drops that folder level, giving
			// LocalApplicationData\Product instead of LocalApplicationData\Company\Product.
			if (corp != null && corp != "")
			{
				sb.Append(corp);
				sb.Append("\\");
			}
			sb.Append(app);

			return sb.ToString();
		}

		static public readonly string AppPath = GetAppPath();
	}
}
