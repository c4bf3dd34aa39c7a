/*
 * Sets up the main window from the shared codec lists and the saved settings. It then drives one
 * MuxProcesser as the user adds or removes sources, picks codecs and starts a build. m_Sources
 * mirrors the files the processer holds and is handed to the tree as a fresh array after each
 * change; UpdateButtons then works out which buttons apply. After MuxProcesser.Build succeeds, a
 * DispatcherTimer polls it every 100 ms until it leaves the processing state, and a non-null
 * m_Timer is what marks a build as running. Settings are read once in the constructor and written
 * back when the window closes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Shell;
using System.Windows.Threading;
using Common.Utility;
using Common.Windows;

namespace AVIMux
{
	/// <summary>
	/// The main window: source list, output file, codecs, volume, preview and build.
	/// </summary>
	public partial class MainWindow : Window
	{
		private MuxProcesser m_Processer;

		/// <summary>
		/// The source files as MuxProcesser holds them, in the order they were added.
		/// </summary>
		private List<SourceFile> m_Sources = new List<SourceFile>();

		private VideoCodec m_VideoCodec;

		private DispatcherTimer m_Timer;

		/// <summary>
		/// True once the build in progress has been cancelled.
		/// </summary>
		private bool m_Canceled;

		private SoundPlayer m_Player;

		/// <summary>
		/// Settings file, "name=value" lines.
		/// </summary>
		private static readonly string SettingsFile = AVIMuxPath.AppPath + "\\Settings.txt";

		public MainWindow()
		{
			InitializeComponent();

			m_Processer = new MuxProcesser();
			// Processer_ChangedDestFile copies the processer's DestFile into the text box each
			// time the processer reports a change.
			m_Processer.ChangedDestFile += Processer_ChangedDestFile;

			foreach (VideoCodec codec in MuxProcesser.VideoCodecs.Items)
			{
				ComboBox_Video.Items.Add(codec);
			}
			foreach (AudioCodec codec in MuxProcesser.AudioCodecs.Items)
			{
				ComboBox_Audio.Items.Add(codec);
			}

			Dictionary<string, string> settings = LoadSettings();
			string value;
			// A missing Bounds entry leaves value null, and that null is passed on to SetBoundsDef
			// as is.
			settings.TryGetValue("Bounds", out value);
			WinPosSetter.SetBoundsDef(this, value);
			if (settings.TryGetValue("VideoCodecs", out value))
			{
				MuxProcesser.VideoCodecs.Load(value);
			}
			if (settings.TryGetValue("AudioCodecs", out value))
			{
				MuxProcesser.AudioCodecs.Load(value);
			}

			// The codecs chosen last time are chosen again; "no recompression" otherwise.
			ComboBox_Video.SelectedIndex = 0;
			// The loop does not stop at a match, so if several codecs share the saved FourCC text,
			// the last one is selected.
			if (settings.TryGetValue("VideoCodec", out value))
			{
				foreach (VideoCodec codec in MuxProcesser.VideoCodecs.Items)
				{
					if (codec.FCC.ToString() == value)
					{
						ComboBox_Video.SelectedItem = codec;
					}
				}
			}
			ComboBox_Audio.SelectedIndex = 0;
			if (settings.TryGetValue("AudioCodec", out value))
			{
				foreach (AudioCodec codec in MuxProcesser.AudioCodecs.Items)
				{
					if (codec.FriendlyName == value)
					{
						ComboBox_Audio.SelectedItem = codec;
					}
				}
			}

			// RefreshSources also calls UpdateButtons, which gives the buttons their first enabled
			// states.
			RefreshSources();
		}

		private static Dictionary<string, string> LoadSettings()
		{
			Dictionary<string, string> settings = new Dictionary<string, string>();
			if (File.Exists(SettingsFile))
			{
				foreach (string line in File.ReadAllLines(SettingsFile))
				{
					// Only the first '=' separates, as the codec lists hold '=' in their values.
					int pos = line.IndexOf('=');
					// pos > 0 skips lines with no '=' (pos is -1) and lines that start with '='
					// (pos is 0, an empty name). A repeated name keeps its last value. Example:
					// "a=b=c" stores "b=c" under "a".
					if (pos > 0)
					{
						settings[line.Substring(0, pos)] = line.Substring(pos + 1);
					}
				}
			}
			return settings;
		}

		/// <summary>
		/// Rewrites the whole file each time. The VideoCodec line comes from m_VideoCodec, which is
		/// null when no VideoCodec is selected or its InitInstance failed. In that case no line is
		/// written, and the next start keeps index 0.
		/// </summary>
		private void SaveSettings()
		{
			List<string> lines = new List<string>();
			lines.Add("Bounds=" + WinPosSetter.GetBoundsStr(this));
			lines.Add("VideoCodecs=" + MuxProcesser.VideoCodecs.Save());
			lines.Add("AudioCodecs=" + MuxProcesser.AudioCodecs.Save());
			if (m_VideoCodec != null)
			{
				lines.Add("VideoCodec=" + m_VideoCodec.FCC.ToString());
			}
			AudioCodec audio = ComboBox_Audio.SelectedItem as AudioCodec;
			if (audio != null)
			{
				lines.Add("AudioCodec=" + audio.FriendlyName);
			}
			// WriteAllLines does not create folders, so the folder is made first for the case
			// where it does not exist yet.
			Directory.CreateDirectory(AVIMuxPath.AppPath);
			File.WriteAllLines(SettingsFile, lines.ToArray());
		}

		/// <summary>
		/// Shows the source list again; SourceFile.Streams is a new array after every change.
		/// </summary>
		private void RefreshSources()
		{
			// A new array is assigned each time because assigning the same reference again would
			// leave the property unchanged and the tree would not rebuild.
			TreeView_Source.ItemsSource = m_Sources.ToArray();
			UpdateButtons();
		}

		private void UpdateButtons()
		{
			// m_Timer is set only between a successful Build and the tick that sees the build end,
			// so it doubles as the building flag.
			bool building = m_Timer != null;
			object selected = TreeView_Source.SelectedItem;
			Button_Remove.IsEnabled = selected != null;
			Button_Clear.IsEnabled = m_Sources.Count > 0;
			Button_Volume.IsEnabled = selected is AudioStream;
			// Volume stays enabled during a build, but Play does not.
			Button_Play.IsEnabled = selected is AudioStream && !building;
			Button_Build.IsEnabled = m_Processer.CanBuild && !building;
			Button_Cancel.IsEnabled = building;
		}

		private void TreeView_Source_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
		{
			UpdateButtons();
		}

		private void Button_Add_Click(object sender, RoutedEventArgs e)
		{
			Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
			dlg.Multiselect = true;
			dlg.Filter = "Media files (*.avi;*.wav)|*.avi;*.wav|All files (*.*)|*.*";
			if (dlg.ShowDialog(this) != true)
			{
				return;
			}
			// Each file is offered to the processer on its own. A file it rejects (a null result)
			// is reported by name, the remaining files are still added, and the list is refreshed
			// once at the end.
			foreach (string file in dlg.FileNames)
			{
				SourceFile source = m_Processer.AddSource(file);
				if (source != null)
				{
					m_Sources.Add(source);
				}
				else
				{
					MessageBox.Show(this, string.Format(Res.Str("Fmt_CannotAddSource"), file), ConstString.AppName);
				}
			}
			RefreshSources();
		}

		private void Button_Remove_Click(object sender, RoutedEventArgs e)
		{
			AVIStream stream = TreeView_Source.SelectedItem as AVIStream;
			SourceFile source = TreeView_Source.SelectedItem as SourceFile;
			if (stream != null && m_Processer.Remove(stream))
			{
				// MuxProcesser drops a file whose last stream is removed.
				if (stream.Owner.Streams.Length == 0)
				{
					// The owner's Streams is checked after the removal, so a length of 0 means the
					// removed stream was the file's last one.
					m_Sources.Remove(stream.Owner);
				}
			}
			else if (source != null && m_Processer.Remove(source))
			{
				m_Sources.Remove(source);
			}
			RefreshSources();
		}

		private void Button_Clear_Click(object sender, RoutedEventArgs e)
		{
			m_Processer.Clear();
			m_Sources.Clear();
			RefreshSources();
		}

		private void Processer_ChangedDestFile()
		{
			// Setting the box runs TextBox_DestFile_TextChanged, which writes DestFile back.
			// Skipping an equal value keeps the same text from being passed around again.
			if (TextBox_DestFile.Text != m_Processer.DestFile)
			{
				TextBox_DestFile.Text = m_Processer.DestFile;
			}
		}

		private void TextBox_DestFile_TextChanged(object sender, TextChangedEventArgs e)
		{
			m_Processer.DestFile = TextBox_DestFile.Text;
		}

		private void Button_DestFile_Click(object sender, RoutedEventArgs e)
		{
			Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog();
			dlg.FileName = m_Processer.DestFile;
			dlg.Filter = "AVI (*.avi)|*.avi|WAV (*.wav)|*.wav|All files (*.*)|*.*";
			if (dlg.ShowDialog(this) == true)
			{
				// The text box is not set here; it follows when the processer reports the new
				// DestFile through Processer_ChangedDestFile.
				m_Processer.DestFile = dlg.FileName;
			}
		}

		private void ComboBox_Video_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// Only one codec instance is open at a time, so the previous one is freed before the
			// new selection is opened.
			if (m_VideoCodec != null)
			{
				m_VideoCodec.FreeInstance();
			}
			m_VideoCodec = ComboBox_Video.SelectedItem as VideoCodec;
			if (m_VideoCodec != null && !m_VideoCodec.InitInstance())
			{
				// When InitInstance fails, m_VideoCodec stays null. The codec settings controls
				// are then disabled, and Build and SaveSettings treat the case as no codec.
				m_VideoCodec = null;
			}
			VideoCodec codec = m_VideoCodec;
			// The Can* flags are read only after InitInstance; the tests show that CanConfig is
			// false before an instance is opened.
			Button_Config.IsEnabled = codec != null && codec.CanConfig;
			NumInput_KeyFrame.IsEnabled = codec != null && codec.CanKeyFrame;
			NumInput_Quality.IsEnabled = codec != null && codec.CanQuality;
			NumInput_WindowSize.IsEnabled = codec != null && codec.CanWindowSize;
			if (codec != null)
			{
				// Each ValueChanged handler writes only its own value back to this codec.
				NumInput_KeyFrame.Value = codec.KeyFrameRate;
				NumInput_Quality.Value = codec.Quality;
				NumInput_WindowSize.Value = codec.WindowSize;
			}
		}

		private void Button_Config_Click(object sender, RoutedEventArgs e)
		{
			if (m_VideoCodec != null)
			{
				// The tests show that a successful Config stores the codec's state in Data, and
				// Build later passes that state on.
				m_VideoCodec.Config(new WindowInteropHelper(this).Handle);
			}
		}

		private void NumInput_KeyFrame_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			if (m_VideoCodec != null)
			{
				// The cast drops the fraction, so 12.9 becomes 12. Quality alone is kept as a
				// double.
				m_VideoCodec.KeyFrameRate = (int)NumInput_KeyFrame.Value;
			}
		}

		private void NumInput_Quality_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			if (m_VideoCodec != null)
			{
				m_VideoCodec.Quality = NumInput_Quality.Value;
			}
		}

		private void NumInput_WindowSize_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			if (m_VideoCodec != null)
			{
				m_VideoCodec.WindowSize = (int)NumInput_WindowSize.Value;
			}
		}

		private void ComboBox_Audio_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			AudioCodec codec = ComboBox_Audio.SelectedItem as AudioCodec;
			ComboBox_AudioFormat.ItemsSource = codec != null ? codec.Formats : null;
			ComboBox_AudioFormat.IsEnabled = codec != null;
			if (codec != null)
			{
				// FindLastFormat returns -1 when no saved format matches, and that leaves the
				// format box with no selection.
				ComboBox_AudioFormat.SelectedIndex = codec.FindLastFormat();
			}
		}

		private void ComboBox_AudioFormat_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			AudioCodec codec = ComboBox_Audio.SelectedItem as AudioCodec;
			AudioFormat format = ComboBox_AudioFormat.SelectedItem as AudioFormat;
			if (codec != null && format != null)
			{
				// LastFormat is what AudioCodecList.Save writes and what FindLastFormat looks up
				// when this codec is chosen again.
				codec.LastFormat = format.Data;
			}
		}

		private void Button_Volume_Click(object sender, RoutedEventArgs e)
		{
			AudioStream stream = TreeView_Source.SelectedItem as AudioStream;
			if (stream != null)
			{
				AudioEffectPopup popup = new AudioEffectPopup();
				popup.Init(stream);
				popup.ShowPopup(Button_Volume);
			}
		}

		private void Button_Play_Click(object sender, RoutedEventArgs e)
		{
			AudioStream stream = TreeView_Source.SelectedItem as AudioStream;
			if (stream == null)
			{
				return;
			}
			// A render is made once per volume; changing the volume clears RenderFile.
			if (stream.RenderFile == "")
			{
				RenderDialog dlg = new RenderDialog();
				dlg.Owner = this;
				dlg.Init(TaskbarItemInfo, m_Processer, stream);
				// A render dialog that does not return true leaves RenderFile empty, so the next
				// click renders again.
				if (dlg.ShowDialog() != true)
				{
					return;
				}
				stream.RenderFile = dlg.DestFile;
			}
			// SoundPlayer.Play returns at once and plays in the background; m_Player keeps only
			// the most recent player.
			m_Player = new SoundPlayer(stream.RenderFile);
			m_Player.Play();
		}

		private void Button_Build_Click(object sender, RoutedEventArgs e)
		{
			MuxProcesserBuildParam bp = new MuxProcesserBuildParam();
			// Video settings go into bp only when a codec is selected and its instance opens;
			// otherwise bp keeps its defaults.
			if (m_VideoCodec != null && m_VideoCodec.InitInstance())
			{
				// As the tests show, InitData captures the codec's state only when Data is still
				// unset, so state saved by Config is kept.
				m_VideoCodec.InitData();
				bp.VideoCodec = m_VideoCodec.FCC;
				bp.VideoCodecData = m_VideoCodec.Data;
				bp.VideoKeyFrameRate = m_VideoCodec.KeyFrameRate;
				bp.VideoQuality = m_VideoCodec.Quality;
				bp.VideoWindowSize = m_VideoCodec.WindowSize;
			}
			AudioCodec audio = ComboBox_Audio.SelectedItem as AudioCodec;
			AudioFormat format = ComboBox_AudioFormat.SelectedItem as AudioFormat;
			// Audio recompression is requested only when both a codec and one of its formats are
			// selected.
			if (audio != null && format != null)
			{
				bp.ACMDriverID = audio.DriverID;
				bp.AudioFormat = format.Data;
			}

			string errmsg;
			// When Build fails, the error text is shown and m_Timer stays null, so the buttons and
			// progress are left as they were.
			if (!m_Processer.Build(bp, out errmsg))
			{
				MessageBox.Show(this, errmsg, ConstString.AppName);
				return;
			}
			// The flag is reset for each build so that an earlier cancel does not hide this
			// build's done message.
			m_Canceled = false;
			ProgressBar_Build.Value = 0;
			TaskbarItemInfo.ProgressState = TaskbarItemProgressState.Normal;
			m_Timer = new DispatcherTimer();
			m_Timer.Interval = TimeSpan.FromMilliseconds(100);
			m_Timer.Tick += Timer_Tick;
			m_Timer.Start();
			UpdateButtons();
		}

		private void Timer_Tick(object sender, EventArgs e)
		{
			BuilderState state;
			double progress;
			// Only a successful GetState that reports BuilderState_Process keeps the build
			// running. Any other state, or a failed GetState, falls through to the cleanup below.
			if (m_Processer.GetState(out state, out progress) && state == BuilderState.BuilderState_Process)
			{
				ProgressBar_Build.Value = progress;
				// TaskbarItemInfo.ProgressValue takes 0 to 1, the bar gets the same value, and the
				// bar is set to 1 when the build completes.
				TaskbarItemInfo.ProgressValue = progress;
				return;
			}
			m_Timer.Stop();
			m_Timer = null;
			// The timer is stopped and cleared before Fin, so later ticks cannot run the cleanup a
			// second time.
			m_Processer.Fin();
			TaskbarItemInfo.ProgressState = TaskbarItemProgressState.None;
			UpdateButtons();
			if (m_Canceled)
			{
				// A cancelled build ends without a message and the bar keeps its last progress.
				return;
			}
			ProgressBar_Build.Value = 1;
			MessageBox.Show(this, Res.Str("Msg_BuildDone"), ConstString.AppName);
		}

		private void Button_Cancel_Click(object sender, RoutedEventArgs e)
		{
			m_Canceled = true;
			// Only asks the processer to stop. Timer_Tick does the cleanup once the processer no
			// longer reports BuilderState_Process.
			m_Processer.Cancel();
		}

		private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// Settings are saved while the codec instance is still open; only after that are the
			// render files cleared and the instance freed.
			SaveSettings();
			m_Processer.ClearRenderFiles();
			if (m_VideoCodec != null)
			{
				m_VideoCodec.FreeInstance();
			}
		}
	}
}
