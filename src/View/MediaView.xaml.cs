/*
 * Shows the project's media objects and gives the control a context menu with an Import submenu of
 * two items. The UserControl_Loaded handler builds the menu and binds the list. Each item's
 * command is created lazily and then reused, and both open MainWindowViewModel dialogs when
 * executed. A left click on the grid deselects all project media.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LFSRecord2.Model;
using LFSRecord2.ViewModel;

namespace LFSRecord2.View
{
	/// <summary>
	/// Interaction logic for MediaView.xaml
	/// </summary>
	public partial class MediaView : UserControl
	{
		private RelayCommand _importMediaCommand;
		private RelayCommand _importRDFromLFSCommand;


		public MediaView() {
			InitializeComponent();
		}

		// UserControl Events
		private void UserControl_Loaded(object sender, RoutedEventArgs e) {
			// Setup global context menu for this control
			setupContextMenu();

			// List the project's media
			MediaItemsControl.ItemsSource = LfsRecordController.project.MediaObjects;
		}

		/// <summary>
		/// Marking the event handled stops later routed handlers from seeing the click before all
		/// media are deselected.
		/// </summary>
		private void MediaGrid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
			// Deselect all media
			e.Handled = true;
			LfsRecordController.project.DeselectAllMedia();
		}

		// MediaView Control Methods
		private void setupContextMenu() {
			// Context Menu
			ContextMenu menu = new ContextMenu();

			// Involves a media file in general
			MenuItem item = new MenuItem {Name = "Import", Header = "Import"};
			MenuItem media = new MenuItem {Name = "ImportMediaFile", Header = "Import Media File" };
			MenuItem replayDataLfs = new MenuItem { Name = "ImportRDLfs", Header = "Replay Data From LFS" };

			// Reading the command properties creates them on first use; later reads return the
			// same instances.
			media.Command = ImportMediaCommand;
			replayDataLfs.Command = ImportRDFromLFSCommand;

			item.Items.Add(media);
			item.Items.Add(replayDataLfs);

			menu.Items.Add(item);

			this.ContextMenu = menu;
		}

		#region Context Menu Commands
		private ICommand ImportMediaCommand {
			get {
				if (_importMediaCommand == null) {
					_importMediaCommand = new RelayCommand(param => ImportMediaCommandExecute());
				}
				return _importMediaCommand;
			}
		}

		private static void ImportMediaCommandExecute() {
			MainWindowViewModel.ShowImportMediaDialog();
		}

		private ICommand ImportRDFromLFSCommand {
			get {
				if (_importRDFromLFSCommand == null) {
					// The second lambda is the can-execute check, so the replay-data item is
					// available only while ImportRDFromLFSCommandCanExecute returns true.
					_importRDFromLFSCommand = new RelayCommand(param => ImportRDFromLFSCommandExecute(), param => ImportRDFromLFSCommandCanExecute());
				}
				return _importRDFromLFSCommand;
			}
		}

		private static void ImportRDFromLFSCommandExecute() {
			MainWindowViewModel.ShowImportReplayDataFromLFSDialog();
		}

		private static bool ImportRDFromLFSCommandCanExecute() {
			// insim is checked for null before IsConnected is read, and && stops at the first
			// false, so a missing connection yields false rather than an exception.
			return LfsRecordController.project.HasReplay() && LfsRecordController.insim != null && LfsRecordController.insim.IsConnected;
		}
		#endregion
	}
}
