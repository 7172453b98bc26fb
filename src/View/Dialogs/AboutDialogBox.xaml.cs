using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using LFSRecord2.Model;

namespace LFSRecord2.View.Dialogs
{
	/// <summary>
	/// Interaction logic for AboutDialogBox.xaml
	/// </summary>
	public partial class AboutDialogBox : Window
	{
		public AboutDialogBox() {
			InitializeComponent();
		}

		private void ReadmeHyperlink_Click(object sender, RoutedEventArgs e) {
			// Open the README.txt which resides in the startup directory or if not found then go to the url
			if (File.Exists(LfsRecordController.StartupDirectory + @"\README.txt"))
				Process.Start(LfsRecordController.StartupDirectory + @"\README.txt");
			else
				Process.Start("http://www.lfs.net/LFSRecord/README.txt");
		}

		/// <summary>
		/// Process.Start hands the address to the shell, which opens it in the default browser.
		/// </summary>
		private void ForumHyperlink_Click(object sender, RoutedEventArgs e) {
			// Go to the LFS Forum Thread
			Process.Start("http://www.lfsforum.net/showthread.php?t=72001");
		}

		private void Window_Loaded(object sender, RoutedEventArgs e) {
			// Numbers come from the executable's file version, not its assembly version.
			FileVersionInfo fvInfo = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
			FullNameBox.Text = "LFS Record, version " + fvInfo.FileMajorPart + "." + fvInfo.FileMinorPart + " Beta";
			FullVersionBox.Text = "(" + fvInfo.FileMajorPart + "." + fvInfo.FileMinorPart + "." + fvInfo.FileBuildPart + "." + fvInfo.FilePrivatePart + ")";
		}
	}
}
