using System.Windows.Threading;

namespace Common.Windows
{
	/// <summary>
	/// Lets the dispatcher process its pending work while the caller waits.
	/// </summary>
	public class DoEvents
	{
		/// <summary>
		/// Processes the current dispatcher's pending work once and returns.
		/// </summary>
		public static void Process()
		{
			DispatcherFrame frame = new DispatcherFrame();
			Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background,
				new DispatcherOperationCallback(delegate(object f)
				{
					((DispatcherFrame)f).Continue = false;
					return null;
				}), frame);
			Dispatcher.PushFrame(frame);
		}
	}
}
