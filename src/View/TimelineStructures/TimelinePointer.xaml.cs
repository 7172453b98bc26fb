using System.Windows;
using System.Windows.Controls;


namespace LFSRecord2.View.TimelineStructures
{
	/// <summary>
	/// Interaction logic for TimelinePointer.xaml
	/// </summary>
	public partial class TimelinePointer : UserControl
	{
		/// <summary>
		/// Only loads the XAML layout. The control has no other code-behind.
		/// </summary>
		public TimelinePointer() {
			InitializeComponent();
		}
	}
}
