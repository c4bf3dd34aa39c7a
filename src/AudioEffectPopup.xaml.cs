/*
 * Shows a popup that edits an audio stream's volume as a percentage. Init loads the current value,
 * and ShowPopup wraps the control in a drop-shadow popup and returns whether the user confirmed.
 * Return and the OK button write the value back, while Escape and Cancel only close. Init must run
 * before the OK path, which writes to the stream it set.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Common.Utility;
using Microsoft.Windows.Themes;
using Common.Windows;

namespace AVIMux
{
	/// <summary>
	/// AudioEffectPopup.xaml 的互動邏輯
	/// </summary>
	public partial class AudioEffectPopup : UserControl
	{
		private AudioStream m_Stream;
		/// <summary>
		/// Reset on every ShowPopup and set only by the OK path, so closing any other way returns
		/// false.
		/// </summary>
		private bool m_Done;
		/// <summary>
		/// Assigned only for the duration of ShowPopup; the button and key handlers close the popup
		/// through it.
		/// </summary>
		private SimplePopup m_popup;

		public AudioEffectPopup()
		{
			this.InitializeComponent();
		}

		public void Init(AudioStream stream)
		{
			m_Stream = stream;
			try
			{
				// Volume is held as a fraction, so 0.85 shows as 85; if reading it throws, the
				// field falls back to 100.
				NumInput_Volume.Value = Math.Round(100 * m_Stream.Volume);
			}
			catch
			{
				NumInput_Volume.Value = 100;
			}
		}

		public bool ShowPopup(UIElement ui)
		{
			m_Done = false;
			m_popup = new SimplePopup();
			m_popup.PlacementTarget = ui;
			m_popup.PopupAnimation = PopupAnimation.Slide;
			// Shifts the popup left by its own width less the target's width so their right edges
			// line up; a 200-wide popup on an 80-wide target gets -120.
			m_popup.HorizontalOffset = - Width + ui.RenderSize.Width;
			SystemDropShadowChrome bg = new SystemDropShadowChrome();
			// The right and bottom margin leaves room for the drop shadow.
			bg.Margin = new Thickness(0, 0, 6, 6);
			m_popup.Child = bg;
			bg.Child = this;
			m_popup.Show();
			m_popup = null;
			return m_Done;
		}

		private void Button_OK_Click(object sender, RoutedEventArgs e)
		{
			// Converts the percentage back to a fraction, so 75 is stored as 0.75.
			m_Stream.Volume = (float)(NumInput_Volume.Value / 100);
			m_Done = true;
			m_popup.IsOpen = false;
		}

		private void Button_Cancel_Click(object sender, RoutedEventArgs e)
		{
			m_popup.IsOpen = false;
		}

		private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			switch (e.Key)
			{
				case Key.Return:
					e.Handled = true;
					// The OK handler ignores its arguments, so passing nulls is enough.
					Button_OK_Click(null, null);
					break;
				case Key.Escape:
					e.Handled = true;
					m_popup.IsOpen = false;
					break;
			}
		}
	}
}
