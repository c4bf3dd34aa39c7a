using System;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

namespace Common.Windows
{
	/// <summary>
	/// A popup that is shown modally: Show returns only once the popup has closed.
	/// A click outside the popup closes it.
	/// </summary>
	public class SimplePopup : Popup
	{
		/// <summary>
		/// Opens the popup and processes messages until it closes.
		/// </summary>
		public void Show()
		{
			DispatcherFrame frame = new DispatcherFrame();
			EventHandler closed = delegate { frame.Continue = false; };
			Closed += closed;
			StaysOpen = false;
			IsOpen = true;
			Dispatcher.PushFrame(frame);
			Closed -= closed;
		}
	}
}
