/*
 * A small wizard window that drives a replay import through the ImportRpdFromLfs object held in
 * DataContext. On load it shows a waiting page, subscribes to the object's check, progress, error
 * and completion events, and calls CheckReplay. Each handler marshals onto the UI thread with
 * Dispatcher.Invoke, switches CurrentPage and redraws. DrawPage rebuilds PageArea and
 * NavigationArea from scratch for the current page. On the timespan page,
 * drawTimespanSelectDetails binds editors and a timeline item two-way to the chosen RInfo entry.
 * Next starts RecordReplayData for that entry; completion sets DialogResult true, and Cancel or
 * closing the window calls Cancel on the import object.
 */
namespace LFSRecord2.View.Dialogs
{
    using System;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Data;
    using System.Windows.Media;
    using System.Windows.Shapes;
    using LFSRecord2.Model;
    using LFSRecord2.Model.Replay;
    using System.Windows.Media.Media3D;
    using System.Windows.Media.Animation;
    using LFSRecord2.Properties;
    using LFSRecord2.Misc;
    using LFSRecord2.View.TimelineStructures;

    /// <summary>
    /// Interaction logic for ImportRpdFromLfsDialog.xaml
    /// </summary>
    public partial class ImportRpdFromLfsDialog : Window
    {
        #region fields
        /// <summary>
        /// RecordingError is entered from whichever page is showing when the import object raises
        /// its error event.
        /// </summary>
        private enum SetupPages { ReplayCheck, SelectTimespan, RecordingData, RecordingError}
        /// <summary>
        /// Assigned by the error handler before the redraw; DrawPage reads it only on the
        /// RecordingError page.
        /// </summary>
        private ReplayRecordingErrorEventArgs CurrentError;
        /// <summary>
        /// Created by DrawPage on the SelectTimespan page and refilled by drawTimespanSelectDetails
        /// each time the selected replay changes.
        /// </summary>
        StackPanel _recordingTimesPanel;
        /// <summary>
        /// ProgressBorder and ProgressIndicator stay null until the first progress event builds
        /// them; the progress handler uses that null to decide whether to build the bar.
        /// </summary>
        private Border ProgressBorder;
        private Rectangle ProgressIndicator;
        /// <summary>
        /// Index into importRpd.RInfo; reset to 0 on each draw of the timespan page, which matches
        /// the combo box's first item.
        /// </summary>
        private int _selectedReplayIndex;
        #endregion


        private SetupPages CurrentPage { get; set; }
        public ImportRpdFromLfsDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// DataContext must already hold an ImportRpdFromLfs when the window loads, since every
        /// handler casts it. The waiting page is drawn before subscribing.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            this.CurrentPage = SetupPages.ReplayCheck;
            DrawPage();

            ImportRpdFromLfs importRpd = (ImportRpdFromLfs)DataContext;
            importRpd.ReplayCheckCompleted += new ReplayCheckCompletedEventHandler(importRpd_ReplayCheckCompleted);
            importRpd.ReplayRecordingError += new ReplayRecordingErrorEventHandler(importRpd_ReplayRecordingError);
            importRpd.ReplayRecordingCompleted += new ReplayRecordingCompletedEventHandler(importRpd_ReplayRecordingCompleted);
            importRpd.ReplayRecordingProgress += new EventHandler<ReplayRecordingProgressEventArgs>(importRpd_ReplayRecordingProgress);
            // Started only after all four handlers are attached, so no event is raised without a
            // listener.
            importRpd.CheckReplay();
        }

        /// <summary>
        /// Dispatcher.Invoke blocks the raising thread until the page switch and redraw have run on
        /// the UI thread.
        /// </summary>
        void importRpd_ReplayRecordingError(object sender, ReplayRecordingErrorEventArgs e)
        {
            // may be raised from the InSim thread
            Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
                        delegate
                        {
                            CurrentPage = SetupPages.RecordingError;
                            CurrentError = e;
                            DrawPage();
                        }
                    ));
        }

        /// <summary>
        /// DrawPage then reads importRpd.RInfo, and drawTimespanSelectDetails indexes it at 0, so
        /// this page needs the check to have produced at least one entry.
        /// </summary>
        void importRpd_ReplayCheckCompleted(object sender, ReplayCheckCompletedEventArgs e)
        {
            Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
                        delegate
                        {
                            CurrentPage = SetupPages.SelectTimespan;
                            DrawPage();
                        }
                    ));
        }
        void importRpd_ReplayRecordingProgress(object sender, ReplayRecordingProgressEventArgs e)
        {
            // CurrentPage is read on the raising thread before marshalling, so progress reported
            // while any other page is shown is dropped.
            if (CurrentPage != SetupPages.RecordingData)
                return;
            
            Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
                        delegate
                        {
                            // The first progress event replaces the seeking text with a label and
                            // an empty bar; NavigationArea, with its Cancel button, is left as it
                            // is.
                            if (ProgressBorder == null)
                            {
                                PageArea.Children.Clear();

                                TextBlock text = new TextBlock();
                                text.Text = "Recording replay data ...";
                                text.TextWrapping = TextWrapping.Wrap;
                                text.Margin = new Thickness(10, 10, 10, 10);
                                PageArea.Children.Add(text);

                                ProgressBorder = new Border();
                                ProgressBorder.BorderThickness = new Thickness( 2 );
                                ProgressBorder.Margin = new Thickness(2);
                                ProgressBorder.Padding = new Thickness(2);
                                ProgressBorder.BorderBrush = new SolidColorBrush(Color.FromArgb(255, 141, 141, 141));
                                PageArea.Children.Add(ProgressBorder);

                                ProgressIndicator = new Rectangle();
                                ProgressIndicator.HorizontalAlignment = HorizontalAlignment.Left;
                                // Starts at 1 pixel; the line at the end of this handler sets the
                                // real width.
                                ProgressIndicator.Width = 1;
                                ProgressIndicator.Height = 20;
                                ProgressIndicator.Fill = new SolidColorBrush(Colors.Blue);
                                ProgressBorder.Child = ProgressIndicator;
                            }

                            // e.Progress is used as a fraction of the border's width: 0.25 with an
                            // ActualWidth of 400 gives a 100-pixel bar. On the call that creates
                            // the border it has not been laid out yet, so ActualWidth is still 0
                            // and the bar only grows from the next event.
                            ProgressIndicator.Width = e.Progress * ProgressBorder.ActualWidth;
                        }));
        }

        /// <summary>
        /// Setting DialogResult closes the window when it was shown with ShowDialog, which runs
        /// Window_Closing.
        /// </summary>
        void importRpd_ReplayRecordingCompleted(object sender, ReplayRecordingCompletedEventArgs e)
        {
            Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
                        delegate
                        {
                            DialogResult = true;
                        }
                    ));
        }

        /// <summary>
        /// Runs on every close path: completion, the Cancel button and the window's own close box.
        /// Removing new delegate instances works because removal matches on target and method, and
        /// detaching keeps late events from reaching a closed window.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            ImportRpdFromLfs importRpd = (ImportRpdFromLfs)DataContext;
            importRpd.ReplayCheckCompleted -= new ReplayCheckCompletedEventHandler(importRpd_ReplayCheckCompleted);
            importRpd.ReplayRecordingError -= new ReplayRecordingErrorEventHandler(importRpd_ReplayRecordingError);
            importRpd.ReplayRecordingCompleted -= new ReplayRecordingCompletedEventHandler(importRpd_ReplayRecordingCompleted);
            importRpd.ReplayRecordingProgress -= new EventHandler<ReplayRecordingProgressEventArgs>(importRpd_ReplayRecordingProgress);
            // The Cancel button also calls Cancel before closing, so on that path it runs twice.
            importRpd.Cancel();
        }
 
        /// <summary>
        /// Main draw routine
        /// </summary>
        private void DrawPage()
        {
           
            // Each call discards everything in both areas, including controls and handlers built
            // by an earlier page, and builds the current page anew.
            ImportRpdFromLfs importRpd = (ImportRpdFromLfs)DataContext;

            PageArea.Children.Clear();
            NavigationArea.Children.Clear();

            switch (CurrentPage)
            {
                case SetupPages.ReplayCheck:                
                    TextBlock text = new TextBlock();
                    text.Text = "Getting replay information from LFS ... please wait";
                    text.TextWrapping = TextWrapping.Wrap;
                    text.Margin = new Thickness(10,10,10,10);                    
                    PageArea.Children.Add(text);
                    break;
                // Lists every RInfo entry by name, selects the first, then builds the details for
                // index 0.
                case SetupPages.SelectTimespan:
                    Grid replaySelectGrid = new Grid();
                    text = new TextBlock();
                    text.Text = "Select Replay :";
                    text.TextWrapping = TextWrapping.Wrap;
                    text.HorizontalAlignment = HorizontalAlignment.Left;
                    text.Margin = new Thickness(10, 10, 0.0d, 0);
                    replaySelectGrid.Children.Add(text);

                    ComboBox rSelect = new ComboBox();
                    rSelect.Width = 210;
                    rSelect.Height = 22;
                    rSelect.HorizontalAlignment = HorizontalAlignment.Left;
                    rSelect.Margin = new Thickness(100, 7.0d, 0, 0);
                    foreach (ImportRpdSectionInfo i in importRpd.RInfo)
                        rSelect.Items.Add(i.ReplayName);
                    // Set before SelectionChanged is attached, so this initial selection does not
                    // trigger a second details redraw.
                    rSelect.SelectedIndex = 0;
                    rSelect.SelectionChanged += new SelectionChangedEventHandler(rSelect_SelectionChanged);
                    replaySelectGrid.Children.Add(rSelect);


                    PageArea.Children.Add(replaySelectGrid);
                    

                    // Rebuilt on each draw of this page; drawTimespanSelectDetails clears and
                    // refills only this panel, so the combo box survives a replay change.
                    _recordingTimesPanel = new StackPanel();
                    _recordingTimesPanel.Orientation = Orientation.Vertical;
                    _recordingTimesPanel.Margin = new Thickness(0.0d, 10.0d, 0.0d, 0.0d);
                    PageArea.Children.Add(_recordingTimesPanel);
                    

                    _selectedReplayIndex = 0;
                    drawTimespanSelectDetails();

                    Button nextButton = new Button();
                    nextButton.Content = "Next";
                    nextButton.Width = 54;
                    nextButton.Height = 22;
                    nextButton.HorizontalAlignment = HorizontalAlignment.Right;
                    nextButton.Margin = new Thickness(0.0d, 0.0d, 10d, 0.0d);
                    nextButton.Click += new RoutedEventHandler(ButtonNext_Click);
                    NavigationArea.Children.Add(nextButton);
                    break;
                // This text stays until the first progress event replaces PageArea's contents.
                case SetupPages.RecordingData:
                    text = new TextBlock();
                    text.Text = "Seeking in replay ... please wait";
                    text.TextWrapping = TextWrapping.Wrap;
                    text.Margin = new Thickness(10, 10, 10, 10);
                    PageArea.Children.Add(text);
                    break;
                case SetupPages.RecordingError:
                    text = new TextBlock();
                    // Shows both the message and the RipError value from the stored event args;
                    // this page gets no Next button, only Cancel.
                    text.Text = "An error has occurred :\n\n" + CurrentError.ErrorMessage + " (" + CurrentError.RipError + ")\n\nClick Cancel to close this dialog. Then you can try again.";
                    text.TextWrapping = TextWrapping.Wrap;
                    text.Margin = new Thickness(10, 10, 10, 10);
                    PageArea.Children.Add(text);
                    break;
            }

            // Every page gets a Cancel button; only SelectTimespan also gets Next.
            Button cancelButton = new Button();
            cancelButton.Content = "Cancel";
            cancelButton.Width = 54;
            cancelButton.Height = 22;
            cancelButton.HorizontalAlignment = HorizontalAlignment.Left;
            cancelButton.Margin = new Thickness(10d, 0.0d, 0.0d, 0.0d);
            cancelButton.Click += new RoutedEventHandler(buttonCancel_Click);
            NavigationArea.Children.Add(cancelButton);


        }

        /// <summary>
        /// Maps the chosen name back to an index by linear search. With duplicate replay names the
        /// first match wins, so a later entry with the same name can't be selected.
        /// </summary>
        void rSelect_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            e.Handled = true;
            // AddedItems is empty when the selection is cleared; nothing is redrawn then.
            if (e.AddedItems.Count < 1)
                return;

            String replayName = (string)e.AddedItems[0];
            ImportRpdFromLfs importRpd = (ImportRpdFromLfs)DataContext;
            for (int i = 0; i < importRpd.RInfo.Count; i++)
            {
                if (importRpd.RInfo[i].ReplayName == replayName)
                {
                    _selectedReplayIndex = i;
                    drawTimespanSelectDetails();
                    break;
                }
            }
            
        }

        /// <summary>
        /// Builds the details for RInfo[_selectedReplayIndex]: a project start/end summary, two
        /// timestamp editors and a timeline item, each bound two-way to the entry's RecordStartTime
        /// and RecordEndTime so edits are written back to that entry.
        /// </summary>
        private void drawTimespanSelectDetails()
        {
            ImportRpdFromLfs importRpd = (ImportRpdFromLfs)DataContext;
            ImportRpdSectionInfo selectedReplay = importRpd.RInfo[_selectedReplayIndex];
            _recordingTimesPanel.Children.Clear();

            TextBlock info = new TextBlock();
            // Frame numbers are seconds times the project FPS, passed through Math.Round, which
            // rounds halves to even: a start of 12.5 s at 25 fps is 312.5 and shows as 312.
            info.Text = "Project start / end time : " +
                LFSRecord2.Misc.TimeHelper.Seconds2TimeStamp(selectedReplay.ProjectStartTime)
                + " (" + Math.Round( selectedReplay.ProjectStartTime * LfsRecordController.project.FPS ) + ") / " +
                 LFSRecord2.Misc.TimeHelper.Seconds2TimeStamp(selectedReplay.ProjectEndTime) +
                 " (" + Math.Round(selectedReplay.ProjectEndTime * LfsRecordController.project.FPS) + ")";
            info.Margin = new Thickness(10, 1, 10, 1);
            _recordingTimesPanel.Children.Add(info);


            Grid startTimeGrid = new Grid();
            startTimeGrid.Height = 40;
            _recordingTimesPanel.Children.Add(startTimeGrid);
            TextBlock label = new TextBlock();
            label.Text = "Recording start time :";            
            label.Margin = new Thickness(10, 3, 0, 0);
            startTimeGrid.Children.Add(label);

            // both time fields in one StackPanel: DoubleValueEditControl tabs between its StackPanel siblings
            StackPanel timesPanel = new StackPanel();
            timesPanel.Orientation = Orientation.Vertical;
            startTimeGrid.Children.Add(timesPanel);

            DoubleValueEditControl rstime = new DoubleValueEditControl();
            rstime.DisplayType = ValueEditControlDisplayTypes.Timestamp;
            rstime.ValueName = "RecordStartTime";
            rstime.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;            
            rstime.Height = 18.0d;
            Binding rstimeBinding = new Binding("RecordStartTime");
            rstimeBinding.Mode = BindingMode.TwoWay;
            rstimeBinding.Source = selectedReplay;
            rstime.SetBinding(DoubleValueEditControl.ValueProperty, rstimeBinding);
            rstime.Margin = new Thickness(130, 3, 0, 0);
            rstime.writeLabelValue();
            timesPanel.Children.Add(rstime);

            label = new TextBlock();
            label.Text = "Recording end time :";
            // A 21-pixel top margin lines this label up with the second editor, which sits below
            // the first one's 3-pixel margin and 18-pixel height.
            label.Margin = new Thickness(10, 21, 0, 0);
            startTimeGrid.Children.Add(label);
            
            rstime = new DoubleValueEditControl();
            rstime.DisplayType = ValueEditControlDisplayTypes.Timestamp;
            rstime.ValueName = "RecordEndTime";
            rstime.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;            
            rstime.Height = 18.0d;
            rstimeBinding = new Binding("RecordEndTime");
            rstimeBinding.Mode = BindingMode.TwoWay;
            rstimeBinding.Source = selectedReplay;
            rstime.SetBinding(DoubleValueEditControl.ValueProperty, rstimeBinding);
            // No top margin, so in timesPanel it stacks directly under the first editor, at 21
            // pixels.
            rstime.Margin = new Thickness(130, 0, 0, 0);
            rstime.writeLabelValue();
            timesPanel.Children.Add(rstime);
            
            
            Grid selectionGrid = new Grid();
            selectionGrid.UseLayoutRounding = true;
            selectionGrid.Background = new SolidColorBrush( Colors.White );

            // Shows the whole ReplayLength, with the project's start and end as the suggested
            // span. The recording span is bound two-way, so moving it changes RecordStartTime and
            // RecordEndTime on the same entry.
            TimeSelectionGridItem timespan = new TimeSelectionGridItem();
            timespan.IsSelected = true;
            timespan.Margin = new Thickness(10, 10, 10, 2);
            timespan.HeaderText.Text = selectedReplay.ReplayName;

            rstimeBinding = new Binding("RecordStartTime");
            rstimeBinding.Mode = BindingMode.TwoWay;
            rstimeBinding.Source = selectedReplay;
            timespan.SetBinding(TimeSelectionGridItem.StartTimeProperty, rstimeBinding);

            rstimeBinding = new Binding("RecordEndTime");
            rstimeBinding.Mode = BindingMode.TwoWay;
            rstimeBinding.Source = selectedReplay;
            timespan.SetBinding(TimeSelectionGridItem.EndTimeProperty, rstimeBinding);

            timespan.SuggestedStartTime = selectedReplay.ProjectStartTime;
            timespan.SuggestedEndTime = selectedReplay.ProjectEndTime;
            timespan.TotalTime = selectedReplay.ReplayLength;

            _recordingTimesPanel.Children.Add(timespan);
        }



        /// <summary>
        /// Only SelectTimespan does anything here, and the Next button is built only on that page.
        /// </summary>
        private void ButtonNext_Click(object sender, RoutedEventArgs e)
        {
            ImportRpdFromLfs importRpd = (ImportRpdFromLfs)DataContext;

            switch (CurrentPage)
            {
                case SetupPages.ReplayCheck:
                    break;
                case SetupPages.SelectTimespan:
                    // Recording starts before CurrentPage becomes RecordingData, so the progress
                    // handler drops any progress event raised in between.
                    importRpd.RecordReplayData(_selectedReplayIndex);
                    CurrentPage = SetupPages.RecordingData;
                    DrawPage();
                    break;
                case SetupPages.RecordingData:
                    break;
            }
        }

        /// <summary>
        /// Cancels the import, clears both areas and sets DialogResult false, which closes the
        /// window and leads into Window_Closing.
        /// </summary>
        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            ImportRpdFromLfs importRpd = (ImportRpdFromLfs)DataContext;
            importRpd.Cancel();

            switch (CurrentPage)
            {
                case SetupPages.ReplayCheck:
                    break;
                case SetupPages.SelectTimespan:
                    break;
                case SetupPages.RecordingData:
                    break;
            }

            PageArea.Children.Clear();
            NavigationArea.Children.Clear();
            DialogResult = false;
        }
    }
}
