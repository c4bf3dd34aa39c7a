/*
 * Renders one audio stream on a worker thread while showing progress. Init must run before the
 * window loads, because Window_Loaded starts the worker that uses the processer and stream. The
 * worker polls the build state and marshals progress and completion to the UI thread. A volatile
 * flag carries cancellation from the Close button or window closing. DialogResult ends up true
 * only when a destination path survives.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shell;

namespace AVIMux
{
	/// <summary>
	/// RenderDialog.xaml 的交互逻辑
	/// </summary>
	public partial class RenderDialog : Window
	{
		private MuxProcesser m_Processer;

		private AudioStream m_Stream;

		private System.Threading.Thread m_Thread;

		/// <summary>
		/// This flag is written on the UI thread and read in the worker's polling loop, so it is
		/// volatile.
		/// </summary>
		private volatile bool m_Canceled;

		/// <summary>
		/// Build sets this on the worker thread. Failure or cancellation empties it, and DoneBuild
		/// chooses the result from whether it is empty.
		/// </summary>
		private string m_DestFile;

		public string DestFile
		{
			get
			{
				return m_DestFile;
			}
		}

		public RenderDialog()
		{
			InitializeComponent();
		}

		public void Init(TaskbarItemInfo tii, MuxProcesser processer, AudioStream stream)
		{
			this.TaskbarItemInfo = tii;

			m_Processer = processer;

			m_Stream = stream;

			m_DestFile = "";
		}

		private void ProcessBuild()
		{
			string errmsg;
			if (m_Processer.Build(m_Stream, out errmsg, out m_DestFile))
			{
				for (;;)
				{
					BuilderState bstate;
					double percentage;
					// Polling stops on cancellation, on a failed state query, or once the state
					// leaves Process.
					if (m_Canceled || !m_Processer.GetState(out bstate, out percentage)
						|| bstate != BuilderState.BuilderState_Process)
					{
						break;
					}
					// Invoke blocks the worker until the UI thread has applied the value.
					Dispatcher.Invoke(new SetProgressProc(SetProgress), percentage);
					System.Threading.Thread.Sleep(1);
				}
			}
			else
			{
				m_DestFile = "";
			}
			// Cancel must come before Fin. A cancelled render is partial, so its path is dropped.
			if (m_Canceled)
			{
				m_Processer.Cancel();
				m_DestFile = "";
			}
			m_Processer.Fin();

			Dispatcher.Invoke(new System.Threading.ThreadStart(DoneBuild));
		}

		/// <summary>
		/// This runs on the UI thread. Clearing m_Thread releases the wait loop in Window_Closing.
		/// </summary>
		private void DoneBuild()
		{
			m_Thread = null;

			// 如果正好没有设定DialogResult，设定之。
			if (null == DialogResult)
			{
				if ("" != m_DestFile)
				{
					DialogResult = true;
				}
				else
				{
					DialogResult = false;
				}
			}
		}

		private delegate void SetProgressProc(double value);

		private void SetProgress(double value)
		{
			ProgressBar_Render.Value = value;
			TaskbarItemInfo.ProgressValue = value;
		}

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			m_Thread = new System.Threading.Thread(ProcessBuild);
			m_Thread.Start();
			TaskbarItemInfo.ProgressState = System.Windows.Shell.TaskbarItemProgressState.Normal;
		}

		private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			IsEnabled = false;
			m_Canceled = true;
			// Messages are pumped while joining because the worker's Dispatcher.Invoke calls need
			// the UI thread. A plain blocking Join would leave both threads waiting on each other.
			while (null != m_Thread)
			{
				Common.Windows.DoEvents.Process();
				m_Thread.Join(1);
			}
			TaskbarItemInfo.ProgressState = System.Windows.Shell.TaskbarItemProgressState.None;
		}

		private void Button_Close_Click(object sender, RoutedEventArgs e)
		{
			Button_Close.IsEnabled = false;
			// Only the flag is set here. The worker then cancels, and DoneBuild sets DialogResult
			// to false.
			m_Canceled = true;
		}
	}
}
