/*
 * Code-behind for the main window, turning menu commands into calls on the static
 * LfsRecordController and its current project. The constructor sets up the controller, gives the
 * viewport its own view model, binds the recent-projects menu to a file history kept in user
 * settings, and follows InSim connection changes to enable the connect and disconnect items. New,
 * Open, opening from the history, and closing the window all first pass through
 * ConfirmSaveChanges, which may save through SaveProject. Opening and saving add the file to the
 * history only when they succeed, and each history change is written straight back to settings.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using InSimDotNet;
using InSimDotNet.Packets;
using LFSRecord2.Events;
using LFSRecord2.Model;
using LFSRecord2.Model.Sound;
using LFSRecord2.Properties;
using LFSRecord2.Structures;
using LFSRecord2.View.Dialogs;
using LFSRecord2.ViewModel;
using Microsoft.Practices.Composite.Presentation.Events;
using Microsoft.Win32;

namespace LFSRecord2
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// One filter shared by the open and save dialogs, so both list only project files.
        /// </summary>
        private const string ProjectFileFilter = "LFSRecord project (*.lfsrec)|*.lfsrec";

        /// <summary>
        /// Seeded from the persisted list; FileHistory_CollectionChanged writes every later change
        /// back.
        /// </summary>
        private readonly FileHistoryCollection _fileHistory = new FileHistoryCollection(Settings.Default.RecentProjects);

        public MainWindow()
        {
            // OnReplayError is handed to the controller as its callback for replay load failures.
            LfsRecordController.setupElements(OnReplayError);
            LfsRecordController.setupListeners();

            InitializeComponent();

            // The viewport gets its own view model, which Window_Closing disposes.
            ViewportViewControl.DataContext = new ViewportViewModel();

            RecentProjectsMenuItem.ItemsSource = _fileHistory;
            _fileHistory.OpenFile += FileHistory_OpenFile;
            _fileHistory.CollectionChanged += FileHistory_CollectionChanged;

            // With ThreadOption.UIThread the handler runs on the UI thread, so it may touch the
            // menu items whichever thread publishes.
            ServicesFactory.EventService.GetEvent<InSimConnectionChangedEvent>().Subscribe(OnInSimConnectionChanged, ThreadOption.UIThread);
        }

        /// <summary>
        /// BeginInvoke queues the message box on the UI thread without blocking the receive thread
        /// while the user reads it.
        /// </summary>
        private void OnReplayError(ReplayError error)
        {
            //called from InSim's receive thread
            Dispatcher.BeginInvoke(new System.Action(() => MessageBox.Show(this, "LFS could not load the replay (" + error + ").", "Replay Error", MessageBoxButton.OK, MessageBoxImage.Hand)));
        }

        /// <summary>
        /// Exactly one of the two items is enabled at a time.
        /// </summary>
        private void OnInSimConnectionChanged(bool connected)
        {
            ConnectMenuItem.IsEnabled = !connected;
            DisconnectMenuItem.IsEnabled = connected;
        }

        /// <summary>
        /// Offers to save an edited project; false when the user cancels
        /// </summary>
        private bool ConfirmSaveChanges()
        {
            // An unedited project passes without asking.
            if (!LfsRecordController.project.Edited) return true;
            MessageBoxResult result = MessageBox.Show(this, "Save the changes to " + LfsRecordController.project.ProjectName + "?", "LFS Record", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            // True for No (discard), or for Yes when the save succeeds. Cancel, closing the box,
            // or a cancelled or failed save all give false. For example, Yes followed by
            // cancelling the save dialog returns false, and the caller aborts.
            return result == MessageBoxResult.No || (result == MessageBoxResult.Yes && SaveProject(false));
        }

        private bool OpenProject(string projectFilePath)
        {
            // The history is updated only after a successful load.
            if (!LfsRecordController.loadProject(projectFilePath)) return false;
            _fileHistory.Add(new FileHistoryInfo(projectFilePath));
            return true;
        }

        /// <summary>
        /// askPath is true for Save As. Otherwise the dialog appears only when the project has no
        /// file path yet.
        /// </summary>
        private bool SaveProject(bool askPath)
        {
            string projectFilePath = LfsRecordController.project.ProjectFilePath;
            if (askPath || string.IsNullOrEmpty(projectFilePath))
            {
                // The project name is offered as the file name.
                SaveFileDialog sfd = new SaveFileDialog() { Filter = ProjectFileFilter, FileName = LfsRecordController.project.ProjectName };
                // ShowDialog returns bool?, so both false and null count as a cancel.
                if (sfd.ShowDialog(this) != true) return false;
                projectFilePath = sfd.FileName;
            }
            // As with opening, the history entry is added only on success.
            if (!LfsRecordController.saveProject(projectFilePath)) return false;
            _fileHistory.Add(new FileHistoryInfo(projectFilePath));
            return true;
        }

        private void FileHistory_OpenFile(object sender, FileHistoryEventArgs e)
        {
            // && short-circuits: if the user cancels the save prompt, no open is attempted and
            // IsOpened stays false.
            e.IsOpened = ConfirmSaveChanges() && OpenProject(e.File.FileName);
        }

        private void FileHistory_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // The whole list is stored and saved on every add, remove or reorder.
            Settings.Default.RecentProjects = _fileHistory.ToStringCollection();
            Settings.Default.Save();
        }

        private void NewMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (!ConfirmSaveChanges()) return;
            // The old project is disposed before the default composition replaces it. Publishing
            // frame 0 with UpdateCurrentValues then moves subscribers, such as the timeline
            // playhead, to the start.
            LfsRecordController.disposeProject();
            LfsRecordController.defaultComposition("New Project");
            ServicesFactory.EventService.GetEvent<FrameIndexChangedEvent>().Publish(new FrameIndexChangedEventArgs() { Sender = null, NewFrameIndex = 0, UpdateCurrentValues = true });
        }

        private void OpenMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (!ConfirmSaveChanges()) return;
            OpenFileDialog ofd = new OpenFileDialog() { Filter = ProjectFileFilter };
            // Cancelling the file dialog leaves the current project as it is.
            if (ofd.ShowDialog(this) == true) OpenProject(ofd.FileName);
        }

        private void SaveMenuItem_Click(object sender, RoutedEventArgs e)
        {
            SaveProject(false);
        }

        private void SaveAsMenuItem_Click(object sender, RoutedEventArgs e)
        {
            SaveProject(true);
        }

        private void ExitMenuItem_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void UndoMenuItem_Click(object sender, RoutedEventArgs e)
        {
            LfsRecordController.ApplyUndo();
        }

        private void RedoMenuItem_Click(object sender, RoutedEventArgs e)
        {
            LfsRecordController.ApplyRedo();
        }

        private void ProjectSettingsMenuItem_Click(object sender, RoutedEventArgs e)
        {
            LfsRecordProject project = LfsRecordController.project;
            AudioMixer mixer = LfsRecordController.Mixer;
            // The dialog edits this copy, so a cancelled dialog leaves the project untouched.
            // Output devices are enumerated afresh each time the dialog opens.
            LfsRecordProjectSettings settings = new LfsRecordProjectSettings()
            {
                ProjectName = project.ProjectName, ProjectFilePath = project.ProjectFilePath, ProjectLength = project.ProjectLength, FPS = project.FPS,
                InSimIP = project.InSimIP, InSimPort = project.InSimPort, InSimAdminPassword = project.InSimAdminPassword,
                RecordFullScreenOverride = project.RecordFullScreenOverride, RecordStopHotkey = project.RecordStopHotkey,
                RecordingWidth = project.RecordingWidth, RecordingHeight = project.RecordingHeight, RecordHide2D = project.RecordHide2D,
                Move3DAxesInvert = project.Move3DAxesInvert,
                AudioOutputDevices = new Collection<WaveOutCaps>(WaveIO.EnumOutDevices()), AudioOutputDevice = mixer.CurrentWaveOutDevice, SampleRate = mixer.SampleRate
            };
            ProjectConfigurationDialogBox dialog = new ProjectConfigurationDialogBox() { Owner = this, DataContext = settings };
            if (dialog.ShowDialog() != true) return;

            project.ProjectName = settings.ProjectName;
            project.ProjectLength = settings.ProjectLength;
            project.FPS = settings.FPS;
            project.InSimIP = settings.InSimIP;
            project.InSimPort = settings.InSimPort;
            project.InSimAdminPassword = settings.InSimAdminPassword;
            project.RecordFullScreenOverride = settings.RecordFullScreenOverride;
            project.RecordStopHotkey = settings.RecordStopHotkey;
            project.RecordingWidth = settings.RecordingWidth;
            project.RecordingHeight = settings.RecordingHeight;
            project.RecordHide2D = settings.RecordHide2D;
            project.Move3DAxesInvert = settings.Move3DAxesInvert;
            // The mixer is reset only when the device or sample rate changed, keeping its channel
            // count and word length. Any playback is stopped before its output is reset.
            if (settings.AudioOutputDevice != mixer.CurrentWaveOutDevice || settings.SampleRate != mixer.SampleRate)
            {
                if (LfsRecordController.PlaybackState != PlaybackStates.Stopped) LfsRecordController.StopPlayback();
                mixer.ResetIO(settings.AudioOutputDevice, mixer.NumChannels, mixer.WordLength, settings.SampleRate);
            }
            // Marked edited even if nothing changed, so the next ConfirmSaveChanges will ask.
            project.Edited = true;
        }

        private void LoadTrackMenuItem_Click(object sender, RoutedEventArgs e)
        {
            LoadTrackDialogDataTemplate data = new LoadTrackDialogDataTemplate();
            LoadTrackDialogBox dialog = new LoadTrackDialogBox() { Owner = this, DataContext = data };
            // Published only when the dialog is confirmed and a track was actually chosen.
            if (dialog.ShowDialog() == true && data.SelectedTrack != null)
            {
                ServicesFactory.EventService.GetEvent<TrackChangedEvent>().Publish(data.SelectedTrack);
            }
        }

        private void ImportMenuItem_SubmenuOpened(object sender, RoutedEventArgs e)
        {
            // Re-evaluated each time the submenu opens. The null check guards the IsConnected
            // read.
            ImportReplayDataMenuItem.IsEnabled = LfsRecordController.project.HasReplay() && LfsRecordController.insim != null && LfsRecordController.insim.IsConnected;
        }

        private void ImportMediaMenuItem_Click(object sender, RoutedEventArgs e)
        {
            MainWindowViewModel.ShowImportMediaDialog();
        }

        private void ImportReplayDataMenuItem_Click(object sender, RoutedEventArgs e)
        {
            MainWindowViewModel.ShowImportReplayDataFromLFSDialog();
        }

        private void ConnectMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Only InSimException is reported to the user here; any other exception propagates.
            try
            {
                LfsRecordController.connectInSim();
            }
            catch (InSimException ex)
            {
                MessageBox.Show(this, ex.Message, "InSim Error", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        private void DisconnectMenuItem_Click(object sender, RoutedEventArgs e)
        {
            LfsRecordController.disconnectInSim();
        }

        private void PlayMenuItem_Click(object sender, RoutedEventArgs e)
        {
            LfsRecordController.StartPlayback();
        }

        private void StopMenuItem_Click(object sender, RoutedEventArgs e)
        {
            LfsRecordController.StopPlayback();
        }

        private void RecordMenuItem_Click(object sender, RoutedEventArgs e)
        {
            LfsRecordController.StartRecord();
        }

        private void PauseMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // The item's checked state at click time is passed as the on or off value. The four
            // toggles below work the same way.
            LfsRecordController.PauseLFS(((MenuItem)sender).IsChecked);
        }

        private void FreezeMenuItem_Click(object sender, RoutedEventArgs e)
        {
            LfsRecordController.FreezeLFS(((MenuItem)sender).IsChecked);
        }

        private void ShiftUMenuItem_Click(object sender, RoutedEventArgs e)
        {
            LfsRecordController.SetShiftU(((MenuItem)sender).IsChecked);
        }

        private void FullScreenMenuItem_Click(object sender, RoutedEventArgs e)
        {
            LfsRecordController.SetFullScreen(((MenuItem)sender).IsChecked);
        }

        private void Display2DMenuItem_Click(object sender, RoutedEventArgs e)
        {
            LfsRecordController.Set2DDisplay(((MenuItem)sender).IsChecked);
        }

        private void MainMenuMenuItem_Click(object sender, RoutedEventArgs e)
        {
            LfsRecordController.SetLFSMainMenu();
        }

        private void AboutMenuItem_Click(object sender, RoutedEventArgs e)
        {
            new AboutDialogBox() { Owner = this }.ShowDialog();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Cancelling the save prompt cancels the close.
            if (!ConfirmSaveChanges())
            {
                e.Cancel = true;
                return;
            }

            ((ViewportViewModel)ViewportViewControl.DataContext).Dispose();
            // The cleanup below runs only once closing is certain: viewport, InSim connection,
            // then the keyboard listener.
            ViewportViewControl.Dispose();
            LfsRecordController.disconnectInSim();
            // The listener may be absent. Setting it to null after disposing stops later code from
            // using a disposed listener.
            if (LfsRecordController.KListener != null)
            {
                LfsRecordController.KListener.Dispose();
                LfsRecordController.KListener = null;
            }
        }
    }
}
