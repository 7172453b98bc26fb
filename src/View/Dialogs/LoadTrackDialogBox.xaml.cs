using System.Windows;
using System.Windows.Controls;

namespace LFSRecord2.View.Dialogs
{
	/// <summary>
	/// Interaction logic for LoadTrackDialogBox.xaml
	/// </summary>
	public partial class LoadTrackDialogBox : Window
	{
		public LoadTrackDialogBox() {
			InitializeComponent();
		}

		private void cancelButton_Click(object sender, RoutedEventArgs e) {
			// Setting DialogResult closes the window and makes ShowDialog return false.
			DialogResult = false;
		}

		private void okButton_Click(object sender, RoutedEventArgs e) {
			// Don't accept the dialog box if there is invalid data
			if (!IsValid(this)) return;

			// Closes the dialog and makes ShowDialog return true.
			DialogResult = true;
		}

		// No validation rules are attached, so the window is always valid
		private static bool IsValid(DependencyObject node) {
			return true;
		}
	}
}
