using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace LFSRecord2.View.Dialogs
{
	/// <summary>
	/// Interaction logic for EditPoint3DValueDialogBox.xaml: the X, Y and Z of a Point3D key (DataContext = EditPoint3DDataTemplate)
	/// </summary>
	public partial class EditPoint3DValueDialogBox : Window
	{
		/// <summary>
		/// Create a new instance of EditPoint3DValueDialogBox
		/// </summary>
		public EditPoint3DValueDialogBox()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Handles the Click event of the okButton control.
		/// </summary>
		/// <param name="sender">The source of the event.</param>
		/// <param name="e">The <see cref="System.Windows.RoutedEventArgs" /> instance containing the event data.</param>
		private void okButton_Click(object sender, RoutedEventArgs e)
		{
			double value;
			// Boxes are checked in X, Y, Z order with invariant-culture parsing, and the first one
			// that fails gets focus while the dialog stays open.
			foreach (TextBox box in new[] { xValue, yValue, zValue })
			{
				if (!double.TryParse(box.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
				{
					Keyboard.Focus(box);
					return;
				}
			}

			// Reached only when all three parse; the parsed numbers are discarded.
			DialogResult = true;
		}
	}
}
