using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Net.Sockets;
using LFSRecord2.Misc;
using LFSRecord2.Model;
using System.Collections.ObjectModel;
using LFSRecord2.Model.Sound;
using LFSRecord2.Structures;
using System.Globalization;

namespace LFSRecord2.View.Dialogs
{
	/// <summary>
	/// Interaction logic for ProjectConfigurationDialogBox.xaml
	/// </summary>
	public partial class ProjectConfigurationDialogBox : Window
	{
		/// <summary>
		/// Kept sorted by width, then by height, with no duplicates (see insertScreenResolution).
		/// The combo box items are added in this same order.
		/// </summary>
		private List<Point> _availableResolutions = new List<Point>();

		public ProjectConfigurationDialogBox()
		{
			InitializeComponent();
		}

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			// DataContext is set right before the ShowDialog method is called, after the constructor is called.
			LfsRecordProjectSettings dataContext = (LfsRecordProjectSettings) DataContext;

			// Convert the hotkey (Virtual Key byte value) that loaded from the project file(s) to a friendlier string representation, and then set the textbox text to this.
			projectRecordStopHotkey.Text = KeyInterop.KeyFromVirtualKey(dataContext.RecordStopHotkey).ToString();

			// Recording resolution
			DevicesInfo devInfo = new DevicesInfo();
			// Only the first device flagged as primary is used. The break below stops the search
			// there.
			for (int i = 0; i < devInfo.Devices.Count; i++)
			{
				if ((devInfo.Devices[i].StateFlags & DevicesInfo.DisplayDeviceStateFlags.PrimaryDevice) != 0)
				{
					Collection<DeviceMode> modes = DevicesInfo.EnumModes(i);
					for (int j = 0; j < modes.Count; j++)
					{
						// Only 32-bit modes are listed. Sizes that repeat across modes are dropped
						// by insertScreenResolution.
						if (modes[j].DMBitsPerPel == 32)
							insertScreenResolution(new Point(modes[j].DMScreenWidth, modes[j].DMScreenHeight));
					}

					break;
				}
			}

			// If the saved recording size is not among the listed modes, the first (smallest)
			// entry is shown instead.
			bool screenResLoaded = false;
			string screenRes;
			for (int j = 0; j < _availableResolutions.Count; j++)
			{
				// This "W * H" text is rebuilt in ScreenResolutionComboBox_SelectionChanged to
				// find the size again. Both formats must stay identical.
				screenRes = _availableResolutions[j].X + " * " + _availableResolutions[j].Y;
				ScreenResolutionComboBox.Items.Add(screenRes);

				if (_availableResolutions[j].X == dataContext.RecordingWidth && _availableResolutions[j].Y == dataContext.RecordingHeight)
				{
					ScreenResolutionComboBox.Text = screenRes;
					screenResLoaded = true;
				}
			}
			if (!screenResLoaded)
				ScreenResolutionComboBox.Text = (string) ScreenResolutionComboBox.Items[0];

			// Audio devices
			WaveOutCaps deviceCaps = WaveIO.DeviceCaps(dataContext.AudioOutputDevice);
			WaveOutCaps waveOutCaps;

			// AudioOutputDevice is stored one lower than its position in AudioOutputDevices and in
			// this combo box. For example, position 0 holds device -1. The SelectedIndex below and
			// the SoundDeviceComboBox_SelectionChanged handler both rely on this offset.
			for (int i = 0; i < dataContext.AudioOutputDevices.Count; i++)
			{
				waveOutCaps = dataContext.AudioOutputDevices[i];
				SoundDeviceComboBox.Items.Add(waveOutCaps.szPname);

				// Devices are matched by name, so the sample rates shown come from the device
				// whose name equals the saved one.
				if (deviceCaps.szPname == waveOutCaps.szPname)
					populateSampleRateComboBox(dataContext, waveOutCaps);
			}
			SoundDeviceComboBox.SelectedIndex = dataContext.AudioOutputDevice + 1;
		}

		/// <summary>
		/// Rebuilds the sample rate list from the device's format flags. It selects the saved rate
		/// if the device offers it, otherwise the first entry.
		/// </summary>
		private void populateSampleRateComboBox(LfsRecordProjectSettings pSettings, WaveOutCaps caps)
		{
			SampleRateComboBox.Items.Clear();

			int selectedIndex = 0;

			// Sample rates
			List<string> sampleRatesList = WaveIO.GetSampleRatesList(caps.dwFormats);
			for (int i = 0; i < sampleRatesList.Count; i++)
			{
				SampleRateComboBox.Items.Add(sampleRatesList[i]);
				// Uses the invariant culture, the same culture that parses the text back in
				// SampleRateComboBox_SelectionChanged.
				if (sampleRatesList[i] == pSettings.SampleRate.ToString(CultureInfo.InvariantCulture))
					selectedIndex = i;
			}

			SampleRateComboBox.SelectedIndex = selectedIndex;
		}

		/// <summary>
		/// Insertion sort by width, then by height. Example: inserting 1024*600 into [800*600,
		/// 1024*768, 1280*1024] lands at index 1. Inserting 1152*864 lands at index 2.
		/// </summary>
		private void insertScreenResolution(Point sr)
		{
			// Point equality compares X and Y, so modes that differ only in other fields add the
			// size once.
			if (_availableResolutions.Contains(sr))
				return;

			bool sameWidthFound = false;

			for (int i = 0; i < _availableResolutions.Count; i++)
			{
				// Sorted by width first..
				if (sr.X < _availableResolutions[i].X)
				{
					_availableResolutions.Insert(i, sr);
					return;
				}
				else if (sr.X == _availableResolutions[i].X)
				{
					// this flag indicates we have found a _availableResolutions item with width = sr.x, this will affect the 'else-if' statement just below
					sameWidthFound = true;
				}

				// If this flag is true, we are now comparing against resolutions of the same width, so then sort by the height
				if (sameWidthFound)
				{
					if (sr.Y < _availableResolutions[i].Y)
					{
						_availableResolutions.Insert(i, sr);
						return;
					}
				}
			}

			// Wider than every entry, or the tallest of its width: append at the end.
			_availableResolutions.Add(sr);
		}

		private void ScreenResolutionComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			LfsRecordProjectSettings dataContext = (LfsRecordProjectSettings) DataContext;

			for (int i = 0; i < _availableResolutions.Count; i++)
			{
				string str = _availableResolutions[i].X + " * " + _availableResolutions[i].Y;
				// Compares against the same "W * H" text the items were created with.
				if (str == e.AddedItems[0].ToString())
				{
					dataContext.RecordingWidth = (ushort) _availableResolutions[i].X;
					dataContext.RecordingHeight = (ushort) _availableResolutions[i].Y;
					return;
				}
			}
		}

		private void SoundDeviceComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// No selection, skip past the handling here
			if (e.AddedItems.Count == 0)
				return;

			LfsRecordProjectSettings dataContext = (LfsRecordProjectSettings) DataContext;

			for (int i = 0; i < dataContext.AudioOutputDevices.Count; i++)
			{
				WaveOutCaps deviceCap = dataContext.AudioOutputDevices[i];

				if (deviceCap.szPname == e.AddedItems[0].ToString())
				{
					// Undo the offset of one between list position and stored device number.
					dataContext.AudioOutputDevice = i - 1;

					// Reloads the rates for the new device. This resets the selection to the saved
					// rate, or to the first rate if the device lacks it.
					populateSampleRateComboBox(dataContext, deviceCap);
				}
			}
		}

		private void SampleRateComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// No selection, skip past the handling here
			if (e.AddedItems.Count == 0)
				return;

			LfsRecordProjectSettings dataContext = (LfsRecordProjectSettings) DataContext;
			// The items are invariant-culture strings, so they must be parsed with the same
			// culture.
			uint newSampleRate = uint.Parse((string) e.AddedItems[0], CultureInfo.InvariantCulture);

			if (newSampleRate != dataContext.SampleRate)
				dataContext.SampleRate = newSampleRate;
		}

		// CANCEL BUTTON
		private void cancelButton_Click(object sender, RoutedEventArgs e)
		{
			// Clicking the close button (X) returns a "cancelled" message, so you can't click validate and then close without saving the project
			DialogResult = false;
		}

		// SAVE BUTTON
		private void okButton_Click(object sender, RoutedEventArgs e)
		{
			// Walks the whole logical tree and moves keyboard focus to the first element with a
			// binding error. The dialog stays open until that error is cleared.
			if (!IsValid(this))
				return;

			DialogResult = true;
		}

		// http://stackoverflow.com/a/1137856
		private bool IsValid(DependencyObject node)
		{
			// Check if dependency object was passed
			if (node != null)
			{
				// Check if dependency object has an error
				if (Validation.GetHasError(node))
				{
					if (node is IInputElement)
						Keyboard.Focus(node as IInputElement);

					return false;
				}
			}

			// Validate all the bindings on the children
			foreach (object subnode in LogicalTreeHelper.GetChildren(node))
			{
				// Depth-first search that stops at the first invalid descendant.
				if (subnode is DependencyObject)
				{
					if (!IsValid((DependencyObject) subnode))
						return false;
				}
			}

			return true;
		}

		private void projectRecordStopHotkey_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			// Skips the actual textbox handling from occuring on this event, otherwise lower case chars would show (like "a" when pressing the A key)
			e.Handled = true;

			// When Alt is involved, WPF reports Key.System and puts the real key in SystemKey.
			// Such presses are ignored and leave the stored hotkey unchanged.
			if (e.SystemKey != Key.None)
				return;

			// Convert Key to Virtual Key
			int virtualKey = KeyInterop.VirtualKeyFromKey(e.Key);

			// Store Virtual Key in project settings
			LfsRecordProjectSettings dataContext = (LfsRecordProjectSettings) DataContext;
			// Virtual key codes range from 0 to 255, so they fit in a byte.
			dataContext.RecordStopHotkey = (byte) virtualKey;

			// Shown in the same Key-name form that Window_Loaded produces from the stored value.
			projectRecordStopHotkey.Text = e.Key.ToString();
		}

		private void projectFPSTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
		{
			byte result = 0;
			// Text that is not a whole number from 0 to 255 leaves both labels as they were.
			if (Byte.TryParse(((TextBox) sender).Text, out result))
			{
				// True when 100 is not a multiple of the rate. For example, 30 gives 3.333 and
				// shows the first warning, while 25 gives 4 and shows none.
				if ((100.0 / result % 1) > 0)
				{
					FPSWarningLabel.Visibility = System.Windows.Visibility.Visible;
					FPSWarningLabel2.Visibility = System.Windows.Visibility.Hidden;
				}
				else if (result == 100)
				{
					FPSWarningLabel.Visibility = System.Windows.Visibility.Hidden;
					FPSWarningLabel2.Visibility = System.Windows.Visibility.Visible;
				}
				else
				{
					FPSWarningLabel.Visibility = System.Windows.Visibility.Hidden;
					FPSWarningLabel2.Visibility = System.Windows.Visibility.Hidden;
				}
			}
		}
	}
}
