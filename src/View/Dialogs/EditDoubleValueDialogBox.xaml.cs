using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace LFSRecord2.View.Dialogs
{
	/// <summary>
	/// Interaction logic for EditDoubleValueDialogBox.xaml
	/// </summary>
	public partial class EditDoubleValueDialogBox : Window
	{
		/// <summary>
		/// Create a new instance of EditDoubleValueDialogBox
		/// </summary>
		public EditDoubleValueDialogBox()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Handles the Click event of the cancelButton control.
		/// </summary>
		/// <param name="sender">The source of the event.</param>
		/// <param name="e">The <see cref="System.Windows.RoutedEventArgs" /> instance containing the event data.</param>
		private void cancelButton_Click(object sender, RoutedEventArgs e)
		{
			// Clicking the close button (X) returns a "cancelled" message, so you can't click validate and then close without saving the project
			DialogResult = false;
		}

		/// <summary>
		/// Handles the Click event of the okButton control.
		/// </summary>
		/// <param name="sender">The source of the event.</param>
		/// <param name="e">The <see cref="System.Windows.RoutedEventArgs" /> instance containing the event data.</param>
		private void okButton_Click(object sender, RoutedEventArgs e)
		{
			double value = 0d;
			// Parsing uses the invariant culture and NumberStyles.Float whatever the user's
			// locale: "1.5" and " -2e3 " pass, while "1,5" and "1,000" fail.
			if (!double.TryParse(doubleValue.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
			{
				// On bad input the dialog stays open, focus goes back to the box and UpdateSource
				// is not reached.
				Keyboard.Focus(doubleValue);
				return;
			}

			// The text is pushed to the bound source only after it parses; the cancel path never
			// calls this.
			doubleValue.GetBindingExpression(TextBox.TextProperty).UpdateSource();
			DialogResult = true;
		}
	}
}
