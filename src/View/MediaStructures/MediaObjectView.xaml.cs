/*
 * Displays one media item (replay data or audio) with its load status and summary info, and lets
 * the user select, drag, rename, relocate, reload, delete or import media through mouse handlers
 * and a context menu. On load, the control binds its FileStatus dependency property one-way to the
 * same property on the MediaBase in its DataContext, so a status change redraws the info grid. A
 * left press records a start point, and the preview mouse-move handler compares it against the
 * system drag thresholds before starting a drag-drop with a "type|path" text payload. Renaming
 * shows an inline text box and subscribes to its key presses and to mouse downs anywhere in the
 * main window. The commit and cancel paths all end in HideInputBox, which removes those
 * subscriptions.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Input;
using LFSRecord2.Model;
using LFSRecord2.Model.Media;
using LFSRecord2.ViewModel;
using Microsoft.Win32;
using LFSRecord2.Misc;
using System.ComponentModel;
using LFSRecord2.Events;

namespace LFSRecord2.View.MediaStructures {
	/// <summary>
	/// Interaction logic for MediaObjectView.xaml
	/// </summary>
	public partial class MediaObjectView : UserControl {
		/// <summary>
		/// Position of the last left-button press, taken with GetPosition(null); the drag threshold
		/// test measures from this point.
		/// </summary>
		Point _startPoint;

		#region Dependency Properties

		#region FileStatus

		/// <summary>
		/// Registered with a change callback so the control redraws when the bound status changes.
		/// Its value comes from the one-way binding set up in UserControl_Loaded.
		/// </summary>
		public static readonly DependencyProperty FileStatusProperty =
			DependencyProperty.Register(
				"FileStatus",
				typeof(MediaFileStatus),
				typeof(MediaObjectView),
				new FrameworkPropertyMetadata(
					new PropertyChangedCallback(MediaObjectView.OnFileStatusChanged)));
		public MediaFileStatus FileStatus {
			get { return (MediaFileStatus)GetValue(FileStatusProperty); }
			set { SetValue(FileStatusProperty, value); }
		}
		/// <summary>
		/// Also fires for the first value delivered when the binding is attached, as long as that
		/// value differs from the current one.
		/// </summary>
		private static void OnFileStatusChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
			((MediaObjectView)d).DrawMediaInfoGrid();
		}
		#endregion

		#endregion

		#region Commands
		/// <summary>
		/// Backing fields for lazily created commands: each getter builds its RelayCommand on first
		/// access and returns that same instance afterwards.
		/// </summary>
		RelayCommand _deleteSelectedCommand;
		RelayCommand _reloadMediaCommand;
		RelayCommand _renameMediaCommand;
		RelayCommand _locateFileCommand;
		RelayCommand _importMediaCommand;
		RelayCommand _importRDFromLFSCommand;
		#endregion

		/// <summary>
		/// Set only around the blocking DoDragDrop call, so mouse moves during a drag do not start
		/// another drag.
		/// </summary>
		public bool IsDragging { get; set; }

		public MediaObjectView() {
			this.InitializeComponent();
		}

		/// <summary>
		/// The DataContext is cast to MediaBase, so a media object must already be set when the
		/// control loads. The context menu is built here because its commands are bound to this
		/// instance.
		/// </summary>
		private void UserControl_Loaded(object sender, RoutedEventArgs e) {
			this.SetupContextMenu();
			MediaBase mb = (MediaBase)this.DataContext;
			Binding fileStatusBinding = new Binding("FileStatus");
			fileStatusBinding.Mode = BindingMode.OneWay;
			fileStatusBinding.Source = mb;
			this.SetBinding(FileStatusProperty, fileStatusBinding);

			// Draws even when the bound status equals the property's default value, because in
			// that case no change callback fires.
			this.DrawMediaInfoGrid();
			// The tunnelling preview event lets the drag check run even when a child element
			// handles the move.
			this.PreviewMouseMove += new MouseEventHandler(MediaObjectView_PreviewMouseMove);
		}

		/// <summary>
		/// Rebuilds the info grid from scratch: it clears the children, then adds one TextBlock
		/// chosen first by load status and then by media type.
		/// </summary>
		private void DrawMediaInfoGrid() {
			this.MediaInfoGrid.Children.Clear();
			TextBlock tb;

			MediaBase mediaBase = (MediaBase)this.DataContext;

			#region FileStatus == Not Loaded
			// Any status other than Loaded shows a red name bar with a short message and returns
			// early. The type-specific text below reads loaded data (RData, AudioStream).
			if (this.FileStatus != MediaFileStatus.Loaded) {
				//replacement red grid
				this.MediaNameGrid.Background = Brushes.Red;
				tb = new TextBlock();
				tb.FontSize = 9;
				tb.Margin = new Thickness(2, 0, 2, 0);
				switch (this.FileStatus) {
					case MediaFileStatus.None:
						tb.Text = "No source";
						break;
					case MediaFileStatus.NotFound:
						tb.Text = "File Not Found";
						break;
					case MediaFileStatus.NotLoaded:
						tb.Text = "Error";
						// The tooltip shows the detailed load error text held by the media object.
						tb.ToolTip = mediaBase.FileErrorString;
						break;
				}
				this.MediaInfoGrid.Children.Add(tb);
				return;
			}
			#endregion

			// Loaded items get a dark grey name bar (RGB 85,85,85), which replaces any red left
			// from an earlier error state.
			this.MediaNameGrid.Background = new SolidColorBrush(Color.FromRgb(85, 85, 85));

			#region Media Type Specific
			switch (mediaBase.MediaType) {
				case MediaTypes.ReplayData:
					MediaReplayData md = (MediaReplayData)mediaBase;
					tb = new TextBlock();
					tb.FontSize = 9;
					tb.Margin = new Thickness(2, 0, 2, 0);
					// Three lines: the record start and end times formatted by TimeHelper, then
					// the player count.
					tb.Text = "Start : " + TimeHelper.Seconds2TimeStamp(md.RData.RecordStartTime) + "\nEnd : " + TimeHelper.Seconds2TimeStamp(md.RData.RecordEndTime) + "\nNum ply : " + md.RData.Players.Count;
					this.MediaInfoGrid.Children.Add(tb);
					break;
				case MediaTypes.Audio:
					MediaAudio ma = (MediaAudio)mediaBase;
					tb = new TextBlock();
					tb.FontSize = 9;
					tb.Margin = new Thickness(2, 0, 2, 0);
					// Shows the upper-cased audio type name, then "Mono" for one channel and
					// "Stereo" for any other count, then for example "44100Hz, 16 bits", then the
					// formatted duration.
					tb.Text = ma.AudioStream.AudioType.ToString().ToUpperInvariant() + " - " + (ma.AudioStream.Format.nChannels == 1 ? "Mono" : "Stereo") + "\n" + ma.AudioStream.Format.nSamplesPerSec + "Hz, " + ma.AudioStream.Format.wBitsPerSample + " bits\n" + TimeHelper.Seconds2TimeStamp(ma.AudioStream.Duration);
					this.MediaInfoGrid.Children.Add(tb);
					break;
				default:
					break;
			}
			#endregion
		}

		/// <summary>
		/// Handled so the press does not bubble further. Pressing an unselected item selects it,
		/// clearing other selections unless left Shift is held. Pressing an already selected item
		/// keeps the whole selection, so a multi-item selection survives the start of a drag.
		/// </summary>
		void Media_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
			e.Handled = true;
			MediaBase mb = (MediaBase)this.DataContext;
			if (!mb.IsSelected) {				
				if (!Keyboard.IsKeyDown(Key.LeftShift)) {
					LfsRecordController.project.DeselectAllMedia();
				}
				mb.IsSelected = true;
			}

			// The start point is recorded only while the left button is down.
			if (Mouse.LeftButton == MouseButtonState.Pressed) {
				_startPoint = e.GetPosition(null);
			}
		}

		/// <summary>
		/// Uses the same selection rule as the left button, so right-clicking an unselected item
		/// makes it the target of the context menu. No drag start point is recorded.
		/// </summary>
		void Media_MouseRightButtonDown(object sender, MouseButtonEventArgs e) {
			e.Handled = true;
			MediaBase mb = (MediaBase)this.DataContext;
			if (!mb.IsSelected) {				
				if (!Keyboard.IsKeyDown(Key.LeftShift)) {
					LfsRecordController.project.DeselectAllMedia();
				}
				mb.IsSelected = true;
			}
		}

		void MediaObjectView_PreviewMouseMove(object sender, MouseEventArgs e) {
			if (e.LeftButton == MouseButtonState.Pressed && this.IsDragging == false) {
				Point position = e.GetPosition(null);
				// The drag starts once the pointer moves past the minimum distance on either axis.
				// For example, with a threshold of 4, moving from x=10 to x=15 starts it, but
				// moving to x=13 does not.
				if (Math.Abs(position.X - this._startPoint.X) > SystemParameters.MinimumHorizontalDragDistance || Math.Abs(position.Y - this._startPoint.Y) > SystemParameters.MinimumVerticalDragDistance) {
					StartDrag(e);
				}
			}
		}

		void StartDrag(MouseEventArgs e) {
			// No drag while the rename box is visible, so selecting text inside the box does not
			// drag the item.
			if (this.MediaRenameBox.Visibility == Visibility.Visible)
				return;

			MediaBase mb = (MediaBase)this.DataContext;
			DataObject data;
			// The payload is plain text made of the type name, a pipe and the file path. Media of
			// any other type cannot be dragged.
			if (mb.MediaType == MediaTypes.Audio) {
				data = new DataObject(DataFormats.Text, "MediaAudio|" + mb.FilePath);
			}
			else if (mb.MediaType == MediaTypes.ReplayData) {
				data = new DataObject(DataFormats.Text, "MediaReplayData|" + mb.FilePath);
			}
			else {
				return;
			}
			this.IsDragging = true;
			// DoDragDrop blocks until the drop completes or is cancelled, so IsDragging is reset
			// only after that.
			DragDrop.DoDragDrop(this, data, DragDropEffects.Move);
			this.IsDragging = false;
		}

		#region Setup Context Menu
		/// <summary>
		/// Builds the menu in code in three groups split by separators: Rename, Locate File and
		/// Reload; Delete Selected; and an Import submenu with media-file and LFS replay-data
		/// entries.
		/// </summary>
		public void SetupContextMenu() {
			ContextMenu cm = new ContextMenu();

			MenuItem mi = new MenuItem();
			mi.Name = "Rename";
			mi.Header = "Rename";
			mi.Command = this.RenameMediaCommand;
			cm.Items.Add(mi);

			mi = new MenuItem();
			mi.Name = "LocateFile";
			mi.Header = "Locate File";
			mi.Command = this.LocateFileCommand;
			cm.Items.Add(mi);

			mi = new MenuItem();
			mi.Name = "Reload";
			mi.Header = "Reload";
			mi.Command = this.ReloadMediaCommand;
			cm.Items.Add(mi);

			cm.Items.Add(new Separator());

			mi = new MenuItem();
			mi.Name = "DeleteSelected";
			mi.Header = "Delete Selected";
			mi.Command = this.DeleteSelectedCommand;
			cm.Items.Add(mi);

			cm.Items.Add(new Separator());

			mi = new MenuItem();
			mi.Name = "Import";
			mi.Header = "Import";
			MenuItem miInSub;
			miInSub = new MenuItem();
			miInSub.Name = "ImportMediaFile";
			miInSub.Header = "Import Media File";
			miInSub.Command = this.ImportMediaCommand;
			mi.Items.Add(miInSub);
			miInSub = new MenuItem();
			miInSub.Name = "ImportRDLfs";
			miInSub.Header = "Replay Data From LFS";
			// This command has a can-execute check, so the entry is disabled unless a replay
			// exists and an InSim connection is open.
			miInSub.Command = this.ImportRDFromLFSCommand;
			mi.Items.Add(miInSub);
			cm.Items.Add(mi);

			this.ContextMenu = cm;
		}

		#region DeleteSelectedCommand

		public ICommand DeleteSelectedCommand {
			get {
				if (_deleteSelectedCommand == null) {
					_deleteSelectedCommand = new RelayCommand((param) => DeleteSelectedCommandExecute());
				}
				return _deleteSelectedCommand;
			}
		}

		/// <summary>
		/// Deletes every selected media object in the project, not only this one, then marks the
		/// project edited.
		/// </summary>
		private static void DeleteSelectedCommandExecute() {
			LfsRecordController.project.DeleteSelectedMediaObjects();
			LfsRecordController.project.Edited = true;
		}
		#endregion

		#region ReloadMediaCommand

		public ICommand ReloadMediaCommand {
			get {
				if (_reloadMediaCommand == null) {
					_reloadMediaCommand = new RelayCommand(param => this.ReloadMediaCommandExecute());
				}
				return _reloadMediaCommand;
			}
		}

		private void ReloadMediaCommandExecute() {
			// Hide the open menu(for some reason it stays open...
			this.ContextMenu.IsOpen = false;

			// A wait cursor is shown during the reload. The frame index event then republishes the
			// current frame with UpdateCurrentValues set, so listeners recompute their values from
			// the reloaded data.
			Mouse.OverrideCursor = Cursors.Wait;
			MediaBase mediaBase = (MediaBase)this.DataContext;
			LfsRecordController.project.ReloadMediaObject(mediaBase);
			ServicesFactory.EventService.GetEvent<FrameIndexChangedEvent>().Publish(new FrameIndexChangedEventArgs() { Sender = this, NewFrameIndex = LfsRecordController.FrameIndex, UpdateCurrentValues = true });
			Mouse.OverrideCursor = null;
		}
		#endregion

		#region RenameMediaCommand
		public ICommand RenameMediaCommand {
			get {
				if (_renameMediaCommand == null) {
					_renameMediaCommand = new RelayCommand(param => this.RenameMediaCommandExecute());
				}
				return _renameMediaCommand;
			}
		}

		/// <summary>
		/// Swaps the name label for the rename box, prefilled with the file name without its
		/// extension and fully selected. Return or a click outside the box commits the rename, and
		/// Escape cancels it.
		/// </summary>
		private void RenameMediaCommandExecute() {
			this.MediaNameLabel.Visibility = Visibility.Collapsed;
			MediaBase mediaBase = (MediaBase)this.DataContext;
			this.MediaRenameBox.Text = Path.GetFileNameWithoutExtension(mediaBase.FilePath);
			this.MediaRenameBox.Visibility = Visibility.Visible;
			this.MediaRenameBox.SelectAll();
			this.MediaRenameBox.Focus();

			// if the return key is pressed rename
			this.MediaRenameBox.KeyDown += new KeyEventHandler(MediaRenameBox_KeyDown);

			// if the mouse is clicked anywhere but the box check for item still being selected with location over it else rename
			Application.Current.MainWindow.PreviewMouseDown += new MouseButtonEventHandler(Global_MouseDown);
			LfsRecordController.project.Edited = true;
		}
		#endregion

		#region LocateFileCommand
		public ICommand LocateFileCommand {
			get {
				if (_locateFileCommand == null) {
					_locateFileCommand = new RelayCommand(param => this.LocateFileCommandExecute());
				}
				return _locateFileCommand;
			}
		}

		/// <summary>
		/// Opens a file dialog at the current file's folder, filtered by media type. On confirm,
		/// the object takes the new path, the project renames its references from the old path, and
		/// the object is reloaded from the new file.
		/// </summary>
		private void LocateFileCommandExecute() {
			MediaBase mediaBase = (MediaBase)this.DataContext;
			OpenFileDialog ofd = new OpenFileDialog();
			ofd.InitialDirectory = Path.GetDirectoryName(mediaBase.FilePath);
			ofd.FileName = Path.GetFileName(mediaBase.FilePath);
			if (mediaBase.MediaType == MediaTypes.ReplayData) {
				ofd.Filter = "LFS Replay Data|*.lfsrd";
			}
			else if (mediaBase.MediaType == MediaTypes.Audio) {
				ofd.Filter = "Audio Files|*.wav;*.aif";
			}
			else {
				ofd.Filter = "All Files|*.*";
			}
			ofd.CheckFileExists = true;
			ofd.CheckPathExists = true;
			if (ofd.ShowDialog() == true) {
				Mouse.OverrideCursor = Cursors.Wait;
				// The old path is captured before the assignment because RenameMedia needs both
				// paths.
				String oldName = mediaBase.FilePath;
				mediaBase.FilePath = ofd.FileName;
				LfsRecordController.project.RenameMedia(oldName, mediaBase.FilePath);
				LfsRecordController.project.ReloadMediaObject(mediaBase);
				LfsRecordController.project.Edited = true;
				Mouse.OverrideCursor = null;
				LfsRecordController.project.Edited = true;
			}
		}
		#endregion

		#region ImportMediaCommand
		/// <summary>
		/// Private; used only by the context menu built above. Both import commands delegate to
		/// static MainWindowViewModel dialogs.
		/// </summary>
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
		#endregion

		#region ImportRDFromLFSCommand
		private ICommand ImportRDFromLFSCommand {
			get {
				if (_importRDFromLFSCommand == null) {
					_importRDFromLFSCommand = new RelayCommand(param => ImportRDFromLFSCommandExecute(), param => ImportRDFromLFSCommandCanExecute());
				}
				return _importRDFromLFSCommand;
			}
		}

		private static void ImportRDFromLFSCommandExecute() {
			MainWindowViewModel.ShowImportReplayDataFromLFSDialog();
		}

		private static Boolean ImportRDFromLFSCommandCanExecute() {
			// The null check on insim comes before IsConnected, so short-circuit evaluation never
			// reads IsConnected on a null connection.
			return (LfsRecordController.project.HasReplay() && LfsRecordController.insim != null && LfsRecordController.insim.IsConnected);
		}
		#endregion
		#endregion

		/// <summary>
		/// Return commits the rename: the text is trimmed, and empty text or text over 60
		/// characters is ignored while the box stays open. A typed extension that matches the
		/// current one is stripped, and the file is renamed within the same directory. Example: for
		/// "C:\a\lap.wav", typing "lap2.wav" gives "C:\a\lap2.wav".
		/// </summary>
		void MediaRenameBox_KeyDown(object sender, KeyEventArgs e) {
			MediaBase mb = (MediaBase)this.DataContext;
			if (e.Key == Key.Return) {
				e.Handled = true;
				this.MediaRenameBox.Text = this.MediaRenameBox.Text.Trim();
				if (this.MediaRenameBox.Text.Length == 0 || this.MediaRenameBox.Text.Length > 60) {
					return;
				}
				String dir = Path.GetDirectoryName(mb.FilePath);
				String ext = Path.GetExtension(mb.FilePath);
				try {
					if (Path.GetExtension(this.MediaRenameBox.Text) == ext) {
						this.MediaRenameBox.Text = Path.GetFileNameWithoutExtension(this.MediaRenameBox.Text);
					}
					string oldPath = mb.FilePath;
					mb.RenameFile(dir + @"\" + this.MediaRenameBox.Text + ext);
					// Project references are updated only when RenameFile actually changed the
					// path.
					if (oldPath != mb.FilePath) {
						LfsRecordController.project.RenameMedia(oldPath, mb.FilePath);
					}
					LfsRecordController.project.Edited = true;
					ServicesFactory.EventService.GetEvent<FrameIndexChangedEvent>().Publish(new FrameIndexChangedEventArgs() { Sender = this, NewFrameIndex = LfsRecordController.FrameIndex, UpdateCurrentValues = true });
				}
				catch (Exception ex) {
					MessageBox.Show(Application.Current.MainWindow, ex.Message, "Rename Error", MessageBoxButton.OK, MessageBoxImage.Error);
				}

				HideInputBox();
				return;
			}
			else if (e.Key == Key.Tab) {
				e.Handled = true;
			}
			else if (e.Key == Key.Escape) {
				e.Handled = true;
				HideInputBox();
			}
		}

		void HideInputBox() {
			HideInputBox(true);
		}
		/// <summary>
		/// The handlers are removed using new delegate instances. This works because delegates for
		/// the same method and target compare equal. By default, focus moves to the main window so
		/// the hidden box no longer holds keyboard focus.
		/// </summary>
		void HideInputBox(Boolean focusTurnAway) {
			// remove subscriptions
			Application.Current.MainWindow.PreviewMouseDown -= new MouseButtonEventHandler(Global_MouseDown);
			this.MediaRenameBox.KeyDown -= new KeyEventHandler(MediaRenameBox_KeyDown);
			this.MediaRenameBox.Visibility = Visibility.Hidden;
			if (focusTurnAway) {
				Application.Current.MainWindow.Focus();
			}
			this.MediaNameLabel.Visibility = Visibility.Visible;
		}

		void Global_MouseDown(object sender, MouseButtonEventArgs e) {
			MediaBase mb = (MediaBase)this.DataContext;
			// Runs for any mouse down in the main window while renaming. A click whose original
			// source is the text box's internal TextBoxView is ignored, so clicking inside the box
			// keeps editing. Any other click commits trimmed text of 1 to 59 characters, the same
			// way Return does, and hides the box whatever the length.
			if (e.OriginalSource.GetType().ToString() != "System.Windows.Controls.TextBoxView") {
				this.MediaRenameBox.Text = this.MediaRenameBox.Text.Trim();
				if (this.MediaRenameBox.Text.Length > 0 && this.MediaRenameBox.Text.Length < 60) {
					String dir = Path.GetDirectoryName(mb.FilePath);
					String ext = Path.GetExtension(mb.FilePath);
					if (Path.GetExtension(this.MediaRenameBox.Text) == ext) {
						this.MediaRenameBox.Text = Path.GetFileNameWithoutExtension(this.MediaRenameBox.Text);
					}
					try {
						String oldName = mb.FilePath;
						mb.RenameFile(dir + @"\" + this.MediaRenameBox.Text + ext);
						if (oldName != mb.FilePath) {
							LfsRecordController.project.RenameMedia(oldName, mb.FilePath);
						}
						LfsRecordController.project.Edited = true;
						ServicesFactory.EventService.GetEvent<FrameIndexChangedEvent>().Publish(new FrameIndexChangedEventArgs() { Sender = this, NewFrameIndex = LfsRecordController.FrameIndex, UpdateCurrentValues = true });
					}
					catch (Exception ex) {
						MessageBox.Show(Application.Current.MainWindow, ex.Message, "Rename Error", MessageBoxButton.OK, MessageBoxImage.Error);
					}
				}
				HideInputBox();
			}
		}
	}
}
