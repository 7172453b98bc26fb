/*
 * Accepts the dialog only when the frame thinning text parses as an integer of zero or more.
 * Otherwise keyboard focus returns to that field and the window stays open.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace LFSRecord2.View.Dialogs
{
	/// <summary>
	/// Interaction logic for RDToNullDialogBox.xaml
	/// </summary>
	public partial class RDToNullDialogBox : Window
	{
		public RDToNullDialogBox()
		{
			InitializeComponent();
		}

		private void OKButton_Click(object sender, RoutedEventArgs e)
		{		
			int frameThinning = 0;
			
			if (!Int32.TryParse(this.FrameThinningValue.Text, out frameThinning) || frameThinning < 0)
			{
				Keyboard.Focus(this.FrameThinningValue);
			}
			else DialogResult = true;
		}
	}
}
