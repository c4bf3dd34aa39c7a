/*
 * Sets up logging in the application folder at startup, then shuts down at once whenever the
 * localizer's run over the arguments returns true.
 */
using System.Windows;

namespace AVIMux
{
	/// <summary>
	/// Interaction logic for App.xaml
	/// </summary>
	public partial class App : Application
	{
		private void Application_Startup(object sender, StartupEventArgs e)
		{
			Common.Debug.Log.SetDir(AVIMuxPath.AppPath);
			Common.Debug.Log.Install();

			if (Common.Localize.Localizer.Run(e.Args))
			{
				Shutdown();
				return;
			}
		}
	}
}
