/*
 * A three-page wizard window that builds Null layers from recorded car data. The user picks a
 * replay section and timespan, the data template records while a progress bar is shown, and then
 * the user chooses which players' streams to use. DrawPage rebuilds the page and navigation areas
 * from CurrentPage on each call, so a page change is always done by setting CurrentPage and then
 * calling DrawPage. Every handler casts DataContext to NullFromMCIDialogDataTemplate, so that must
 * be set before the window loads. The recording callbacks go through Dispatcher.Invoke, so they
 * can update the controls from any thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Controls;

using LFSRecord2.Structures;
using LFSRecord2.View.Structures;
using LFSRecord2.Model;
using Microsoft.Win32;
using LFSRecord2.Misc;

namespace LFSRecord2.View.Dialogs
{
    public partial class NullFromMCIDialogBox : Window
    {
        /// <summary>
        /// Pages in wizard order. Next moves from SelectTimespan to RecordingData, and the
        /// completion callback moves from RecordingData to SelectPlayers.
        /// </summary>
        private enum SetupPages
        {
            SelectTimespan,
            RecordingData,
            SelectPlayers
        }

        /// <summary>
        /// Decides which page DrawPage builds, what the Next button does, and whether closing the
        /// window has to cancel a recording.
        /// </summary>
        private SetupPages CurrentPage { get; set; }

        /// <summary>
        /// These controls are made by DrawPage and kept as fields so SetNewSelected, the Adjust
        /// methods and the selection handler can update them later. Each one is only set once the
        /// page that creates it has been drawn.
        /// </summary>
        private TextBlock SelectionName;
        private TextBlock SelectionStartIndexBlock;
        private TextBlock SelectionEndIndexBlock;
        private Grid SelectionGrid;
        /// <summary>
        /// Stays null until the first progress callback builds the progress bar; later callbacks
        /// reuse the same bar.
        /// </summary>
        private Border ProgressBorder;
        private System.Windows.Shapes.Rectangle ProgressIndicator;
        private ListBox MCISelectBox;
        private TextBox ThinningValueBox;
        /// <summary>
        /// Holds Next on the timespan page and OK on the player page, and is replaced by a new
        /// button on each redraw. MCISelectBox_SelectionChanged toggles whichever button is
        /// current.
        /// </summary>
        private Button ButtonNext;

        public NullFromMCIDialogBox()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            NullFromMCIDialogDataTemplate recordWindowDataTemplate = (NullFromMCIDialogDataTemplate)this.DataContext;

            // The wizard always opens on the timespan page.
            CurrentPage = SetupPages.SelectTimespan;

            DrawPage();
        }

        /// <summary>
        /// Builds only the controls for CurrentPage and then always adds Cancel. The timespan page
        /// lays out one star-sized column per section, so the sections share the border in
        /// proportion to their frame counts.
        /// </summary>
        private void DrawPage()
        {
            NullFromMCIDialogDataTemplate recordWindowDataTemplate = (NullFromMCIDialogDataTemplate)this.DataContext;

            // Clearing first stops repeated calls from stacking the previous page's controls under
            // the new ones.
            this.PageArea.Children.Clear();
            this.NavigationArea.Children.Clear();

            if (CurrentPage == SetupPages.SelectTimespan)
            {
                TextBlock pageText = new TextBlock();
                // The wording only mentions choosing a replay when there is more than one section.
                if(recordWindowDataTemplate.AvailableReplaySections.Count == 1)
                    pageText.Text = "Select the timespan to record car data from :";
                else
                    pageText.Text = "Select the replay and timespan to record car data from :";

                pageText.Margin = new Thickness(10, 10, 10, 5);

                this.PageArea.Children.Add(pageText);

                // Create some labels for displaying selected item information
                SelectionName = new TextBlock();
                // Reads index 0, so at least one section must be available. This text is
                // overwritten below once the first section with a non-empty name is found.
                SelectionName.Text = "Selected Replay : " + recordWindowDataTemplate.AvailableReplaySections[0].ReplayName;
                SelectionName.Margin = new Thickness(10, 5, 10, 1);
                PageArea.Children.Add(SelectionName);

                SelectionStartIndexBlock = new TextBlock();
                SelectionStartIndexBlock.Margin = new Thickness(10, 1, 10, 1);
                PageArea.Children.Add(SelectionStartIndexBlock);

                SelectionEndIndexBlock = new TextBlock();
                SelectionEndIndexBlock.Margin = new Thickness(10, 1, 10, 1);
                PageArea.Children.Add(SelectionEndIndexBlock);

                // Create a border to view the grid
                Border selectionProportionalBorder = new Border();

                selectionProportionalBorder.Margin = new Thickness(10, 10, 10, 2);
                selectionProportionalBorder.Height = 75;

                selectionProportionalBorder.BorderThickness = new Thickness(1);
                selectionProportionalBorder.BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 141, 141, 141));

                SelectionGrid = new Grid();
                SelectionGrid.UseLayoutRounding = true; // otherwise there's an elusive white line at the bottom
                SelectionGrid.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White);
                
                ColumnDefinition gridCol;
                
                // Despite its name, this total counts frames, not time. For example, sections of
                // 300 and 100 frames give star widths of 0.75 and 0.25, so the first column takes
                // three quarters of the border.
                double totalReplayTime = 0;

                for (int i = 0; i < recordWindowDataTemplate.AvailableReplaySections.Count; i++)
                {
                    totalReplayTime += recordWindowDataTemplate.AvailableReplaySections[i].NumFrames;
                }

                for (int i = 0; i < recordWindowDataTemplate.AvailableReplaySections.Count; i++)
                {
                    gridCol = new ColumnDefinition();

                    gridCol.Width = new GridLength(recordWindowDataTemplate.AvailableReplaySections[i].NumFrames / totalReplayTime, GridUnitType.Star);

                    SelectionGrid.ColumnDefinitions.Add(gridCol);
                }

                SelectionGridItem currentGridItem;

                double replayStartTime = 0.0, replayEndTime = 00;

                // Set once the first named section has been selected. Every later item then skips
                // the whole block below.
                bool bFirstSelectableItem = false;

                for (int i = 0; i < recordWindowDataTemplate.AvailableReplaySections.Count; i++)
                {
                    currentGridItem = new SelectionGridItem();
                    currentGridItem.DataContext = this;

                    currentGridItem.HeaderText.Text = recordWindowDataTemplate.AvailableReplaySections[i].ReplayName;
                    // A one-based position that SetNewSelected parses back to an index by
                    // subtracting 1, so this text must stay a plain number.
                    currentGridItem.IDCharacter.Text = "" + (i + 1);

                    // Make all the item blocks, select the first with text in it though
                    if (!bFirstSelectableItem)
                    {
                        // Only unnamed sections that come before the first named one are marked
                        // unselectable. Unnamed sections after it keep their default
                        // selectability.
                        if (recordWindowDataTemplate.AvailableReplaySections[i].ReplayName.Length > 0)
                        {
                            // The first named section becomes the template's selection, and its
                            // name becomes the template's ReplayName.
                            recordWindowDataTemplate.SelectedReplaySectionIndex = i;
                            recordWindowDataTemplate.ReplayName = recordWindowDataTemplate.AvailableReplaySections[i].ReplayName;
                            SelectionName.Text = "Selected Replay : " + recordWindowDataTemplate.ReplayName;

                            currentGridItem.IsSelected = true;

                            bFirstSelectableItem = true;

                            // Uses the first ReplayControl layer in the project. Its
                            // Properties[1], read at the record start frame, gives the value
                            // passed to seconds2TimeStamp. If there is no such layer, the
                            // displayed time stays 0.
                            foreach (CompLayerBase layerBase in LFSRecordController.project.Layers)
                            {
                                if (layerBase.LayerType == CompLayerTypes.ReplayControl)
                                {
                                    replayStartTime = (double)layerBase.Properties[1].GetValueAtTime((double)recordWindowDataTemplate.AvailableReplaySections[i].RecordStartFrameIndex);
                                    break;
                                }
                            }

                            SelectionStartIndexBlock.Text = "Replay Start Time (project frame) : "
                                                            + TimeHelper.seconds2TimeStamp(replayStartTime)
                                                            + " ("
                                                            + recordWindowDataTemplate.AvailableReplaySections[i].RecordStartFrameIndex
                                                            + ")";

                            // The same lookup is repeated for the record end frame.
                            foreach (CompLayerBase layerBase in LFSRecordController.project.Layers)
                            {
                                if (layerBase.LayerType == CompLayerTypes.ReplayControl)
                                {
                                    replayEndTime = (double)layerBase.Properties[1].GetValueAtTime((double)recordWindowDataTemplate.AvailableReplaySections[i].RecordEndFrameIndex);
                                    break;
                                }
                            }

                            SelectionEndIndexBlock.Text = "Replay End Time (project frame) : "
                                                            + TimeHelper.seconds2TimeStamp(replayEndTime)
                                                            + " ("
                                                            + recordWindowDataTemplate.AvailableReplaySections[i].RecordEndFrameIndex
                                                            + ")";
                        }
                        else
                        {
                            currentGridItem.IsSelectable = false;
                        }
                    }

                    // Grid child i goes in column i and belongs to section i. SetNewSelected and
                    // both Adjust methods rely on this pairing when they index
                    // AvailableReplaySections with a child's position.
                    Grid.SetColumn(currentGridItem, i);
                    SelectionGrid.Children.Add(currentGridItem);
                }
                
                selectionProportionalBorder.Child = SelectionGrid;
                PageArea.Children.Add(selectionProportionalBorder);

                // Create some labels for our setup controls
                TextBlock infoText = new TextBlock();

                infoText.VerticalAlignment = VerticalAlignment.Top;
                infoText.HorizontalAlignment = HorizontalAlignment.Center;
                infoText.Text = "(This graphic represents your project)";
                infoText.FontSize = 10;

                this.PageArea.Children.Add(infoText);


                ButtonNext = new Button();
                ButtonNext.Content = "Next";
                ButtonNext.Width = 54;
                ButtonNext.Height = 22;
                ButtonNext.HorizontalAlignment = HorizontalAlignment.Right;
                ButtonNext.Margin = new Thickness(0, 0, 10, 0);
                // On this page Next starts the recording, as handled in buttonNext_Click.
                ButtonNext.Click += new RoutedEventHandler(buttonNext_Click);
                this.NavigationArea.Children.Add(ButtonNext);
            }
            else
                if (CurrentPage == SetupPages.RecordingData)
                {
                    TextBlock pageText = new TextBlock();
                    pageText.Text = "Seeking in replay ... please wait";
                    pageText.TextWrapping = TextWrapping.Wrap;
                    pageText.Margin = new Thickness(10, 10, 10, 10);

                    this.PageArea.Children.Add(pageText);
                }
                else
                    if (CurrentPage == SetupPages.SelectPlayers)
                    {
                        TextBlock pageText = new TextBlock();
                        pageText.Text = "Select from which players' car data you would like to create Null layers :";
                        pageText.TextWrapping = TextWrapping.Wrap;
                        pageText.Margin = new Thickness(10);

                        this.PageArea.Children.Add(pageText);

                        Grid MCIStreamGrid = new Grid();
                        // The list fills the remaining width, and the button column has a fixed
                        // width of 100.
                        MCIStreamGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                        MCIStreamGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100) });

                        MCISelectBox = new ListBox();
                        MCISelectBox.Height = 135;
                        MCISelectBox.Margin = new Thickness(10, 0, 5, 0);
                        // Multiple mode makes each click toggle an item.
                        // MCISelectBox_SelectionChanged mirrors every toggle into
                        // SelectedMCIStreams.
                        MCISelectBox.SelectionMode = SelectionMode.Multiple;
                        // The selection handler casts each item to String, so AvailableMCIStreams
                        // must hold strings.
                        MCISelectBox.ItemsSource = recordWindowDataTemplate.AvailableMCIStreams;
                        MCISelectBox.SelectionChanged += new SelectionChangedEventHandler(MCISelectBox_SelectionChanged);

                        Grid.SetColumn(MCISelectBox, 0);
                        MCIStreamGrid.Children.Add(MCISelectBox);

                        StackPanel MCIButtonControlsPanel = new StackPanel();
                        MCIButtonControlsPanel.Orientation = Orientation.Vertical;

                        Grid.SetColumn(MCIButtonControlsPanel, 1);
                        MCIStreamGrid.Children.Add(MCIButtonControlsPanel);

                        PageArea.Children.Add(MCIStreamGrid);

                        Button selectAllButton = new Button();
                        selectAllButton.Content = "Select All";
                        selectAllButton.HorizontalAlignment = HorizontalAlignment.Left;
                        selectAllButton.Width = 70;
                        selectAllButton.Height = 22;
                        selectAllButton.Margin = new Thickness(10, 4, 2, 2);
                        selectAllButton.Click += new RoutedEventHandler(buttonSelectAll_Click);
                        MCIButtonControlsPanel.Children.Add(selectAllButton);

                        Button selectNoneButton = new Button();
                        selectNoneButton.Content = "Select None";
                        selectNoneButton.HorizontalAlignment = HorizontalAlignment.Left;
                        selectNoneButton.Width = 70;
                        selectNoneButton.Height = 22;
                        selectNoneButton.Margin = new Thickness(10, 2, 2, 2);
                        selectNoneButton.Click += new RoutedEventHandler(buttonSelectNone_Click);
                        MCIButtonControlsPanel.Children.Add(selectNoneButton);

                        TextBlock thinningLabel = new TextBlock();
                        thinningLabel.HorizontalAlignment = HorizontalAlignment.Left;
                        thinningLabel.VerticalAlignment = VerticalAlignment.Bottom;
                        thinningLabel.Margin = new Thickness(10, 38, 5, 2);
                        thinningLabel.Text = "Thinning Factor";

                        MCIButtonControlsPanel.Children.Add(thinningLabel);

                        ThinningValueBox = new TextBox();
                        ThinningValueBox.HorizontalAlignment = HorizontalAlignment.Left;
                        ThinningValueBox.VerticalAlignment = VerticalAlignment.Bottom;
                        ThinningValueBox.Margin = new Thickness(10, 2, 5, 2);
                        ThinningValueBox.Width = 25;
                        ThinningValueBox.ToolTip = "0 : create a keyframe on every frame\n1 : create a keyframe on every other frame\netc...";

                        // TextBox.Text binds two-way by default and writes back when the box loses
                        // focus, so an edited value reaches ThinningValue without any extra code.
                        Binding thinningValueBind = new Binding("ThinningValue") { Source = recordWindowDataTemplate };
                        ThinningValueBox.SetBinding(TextBox.TextProperty, thinningValueBind);

                        MCIButtonControlsPanel.Children.Add(ThinningValueBox);

                        ButtonNext = new Button();
                        ButtonNext.Content = "OK";
                        ButtonNext.Width = 54;
                        ButtonNext.Height = 22;
                        ButtonNext.HorizontalAlignment = HorizontalAlignment.Right;
                        ButtonNext.Margin = new Thickness(0, 0, 10, 0);
                        ButtonNext.Click += new RoutedEventHandler(buttonNext_Click);
                        // OK starts disabled even if SelectedMCIStreams already has entries. Only
                        // a later selection change enables it.
                        ButtonNext.IsEnabled = false;
                        this.NavigationArea.Children.Add(ButtonNext);
                    }

            // Add a cancel button always
            Button ButtonCancel = new Button();
            ButtonCancel.Content = "Cancel";
            ButtonCancel.Width = 54;
            ButtonCancel.Height = 22;
            ButtonCancel.HorizontalAlignment = HorizontalAlignment.Left;
            ButtonCancel.Margin = new Thickness(10, 0, 0, 0);
            ButtonCancel.Click += new RoutedEventHandler(buttonCancel_Click);
            this.NavigationArea.Children.Add(ButtonCancel);
        }

        /// <summary>
        /// Turns the item's one-based ID into an index and marks only that grid child as selected,
        /// deselecting all the others. It stores the index and replay name in the template and
        /// refreshes both time labels from that section's record frames. For example, an item with
        /// ID "2" selects child 1 and AvailableReplaySections[1].
        /// </summary>
        public void SetNewSelected(SelectionGridItem selectionItem)
        {
            NullFromMCIDialogDataTemplate recordWindowDataTemplate = (NullFromMCIDialogDataTemplate)this.DataContext;

            double replayStartTime = 0.0, replayEndTime = 0.0;
            // int.Parse throws if the ID text is not a number.
            int itemIndex = int.Parse(selectionItem.IDCharacter.Text) - 1;

            for (int i = 0; i < SelectionGrid.Children.Count; i++)
            {
                if (i == itemIndex)
                {
                    recordWindowDataTemplate.SelectedReplaySectionIndex = i;
                    ((SelectionGridItem)SelectionGrid.Children[i]).IsSelected = true;
                    SelectionName.Text = "Selected Replay : " + recordWindowDataTemplate.AvailableReplaySections[i].ReplayName;

                    recordWindowDataTemplate.ReplayName = recordWindowDataTemplate.AvailableReplaySections[i].ReplayName;

                    // One pass reads both the start and end times from the same ReplayControl
                    // layer. If there is no such layer, both stay 0.
                    foreach (CompLayerBase layerBase in LFSRecordController.project.Layers)
                    {
                        if (layerBase.LayerType == CompLayerTypes.ReplayControl)
                        {
                            replayStartTime = (double)layerBase.Properties[1].GetValueAtTime((double)recordWindowDataTemplate.AvailableReplaySections[i].RecordStartFrameIndex);
                            replayEndTime = (double)layerBase.Properties[1].GetValueAtTime((double)recordWindowDataTemplate.AvailableReplaySections[i].RecordEndFrameIndex);

                            break;
                        }
                    }

                    SelectionStartIndexBlock.Text = "Replay Start Time (project frame) : "
                                                    + TimeHelper.seconds2TimeStamp(replayStartTime)
                                                    + " ("
                                                    + recordWindowDataTemplate.AvailableReplaySections[i].RecordStartFrameIndex
                                                    + ")";

                    SelectionEndIndexBlock.Text = "Replay End Time (project frame) : "
                                                    + TimeHelper.seconds2TimeStamp(replayEndTime)
                                                    + " ("
                                                    + recordWindowDataTemplate.AvailableReplaySections[i].RecordEndFrameIndex
                                                    + ")";
                }
                else
                {
                    ((SelectionGridItem)SelectionGrid.Children[i]).IsSelected = false;
                }
            }
        }

        /// <summary>
        /// Maps percent linearly onto the selected section's frame range and stores the result as
        /// the record start frame. For example, StartFrameIndex 100, EndFrameIndex 500 and percent
        /// 0.25 give 100 + 400 × 0.25 = 200. The cast to int truncates the result. Percent is used
        /// as given, so 0 gives the section start and 1 gives its end. Nothing changes if no grid
        /// item is selected.
        /// </summary>
        public void AdjustStartFrameIndex(double percent)
        {
            NullFromMCIDialogDataTemplate recordWindowDataTemplate = (NullFromMCIDialogDataTemplate)this.DataContext;

            double replayLayerTime = 0.0;

            for (int i = 0; i < SelectionGrid.Children.Count; i++)
            {
                if (((SelectionGridItem)SelectionGrid.Children[i]).IsSelected)
                {
                    recordWindowDataTemplate.AvailableReplaySections[i].RecordStartFrameIndex = (int)(recordWindowDataTemplate.AvailableReplaySections[i].StartFrameIndex
                                                                                                      + ((recordWindowDataTemplate.AvailableReplaySections[i].EndFrameIndex
                                                                                                      - recordWindowDataTemplate.AvailableReplaySections[i].StartFrameIndex)
                                                                                                      * percent));

                    foreach (CompLayerBase layerBase in LFSRecordController.project.Layers)
                    {
                        if (layerBase.LayerType == CompLayerTypes.ReplayControl)
                        {
                            replayLayerTime = (double)layerBase.Properties[1].GetValueAtTime((double)recordWindowDataTemplate.AvailableReplaySections[i].RecordStartFrameIndex);
                            break;
                        }
                    }

                    SelectionStartIndexBlock.Text = "Replay Start Time (project frame) : "
                                                    + TimeHelper.seconds2TimeStamp(replayLayerTime)
                                                    + " ("
                                                    + recordWindowDataTemplate.AvailableReplaySections[i].RecordStartFrameIndex
                                                    + ")";

                    // Only the first selected item is adjusted.
                    break;
                }
            }
        }

        /// <summary>
        /// Works like AdjustStartFrameIndex but sets the record end frame, using the same
        /// section-wide range. Start and end are set independently of each other.
        /// </summary>
        public void AdjustEndFrameIndex(double percent)
        {
            NullFromMCIDialogDataTemplate recordWindowDataTemplate = (NullFromMCIDialogDataTemplate)this.DataContext;

            double replayLayerTime = 0.0;

            for (int i = 0; i < SelectionGrid.Children.Count; i++)
            {
                if (((SelectionGridItem)SelectionGrid.Children[i]).IsSelected)
                {
                    recordWindowDataTemplate.AvailableReplaySections[i].RecordEndFrameIndex = (int)(recordWindowDataTemplate.AvailableReplaySections[i].StartFrameIndex
                                                                                                    + ((recordWindowDataTemplate.AvailableReplaySections[i].EndFrameIndex
                                                                                                     - recordWindowDataTemplate.AvailableReplaySections[i].StartFrameIndex)
                                                                                                     * percent));

                    foreach (CompLayerBase layerBase in LFSRecordController.project.Layers)
                    {
                        if (layerBase.LayerType == CompLayerTypes.ReplayControl)
                        {
                            replayLayerTime = (double)layerBase.Properties[1].GetValueAtTime((double)recordWindowDataTemplate.AvailableReplaySections[i].RecordEndFrameIndex);
                            break;
                        }
                    }

                    SelectionEndIndexBlock.Text = "Replay End Time (project frame) : "
                                                    + TimeHelper.seconds2TimeStamp(replayLayerTime)
                                                    + " ("
                                                    + recordWindowDataTemplate.AvailableReplaySections[i].RecordEndFrameIndex
                                                    + ")";
                    // Only the first selected item is adjusted.
                    break;
                }
            }
        }

        #region ClickEvents
        private void buttonSelectNone_Click(object sender, RoutedEventArgs e)
        {
            // UnselectAll raises SelectionChanged, which empties SelectedMCIStreams and disables
            // OK.
            MCISelectBox.UnselectAll();
        }

        private void buttonSelectAll_Click(object sender, RoutedEventArgs e)
        {
            // SelectAll raises SelectionChanged, which adds every stream and enables OK when the
            // list is not empty.
            MCISelectBox.SelectAll();
        }

        /// <summary>
        /// Keeps SelectedMCIStreams in step with the list box. The Contains checks mean a name is
        /// never added twice and never removed when it is absent.
        /// </summary>
        private void MCISelectBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            NullFromMCIDialogDataTemplate recordWindowDataTemplate = (NullFromMCIDialogDataTemplate)this.DataContext;

            foreach (String mciPlayerName in e.AddedItems)
            {
                if (!recordWindowDataTemplate.SelectedMCIStreams.Contains(mciPlayerName))
                {
                    recordWindowDataTemplate.SelectedMCIStreams.Add(mciPlayerName);
                }
            }

            foreach (String mciPlayerName in e.RemovedItems)
            {
                if (recordWindowDataTemplate.SelectedMCIStreams.Contains(mciPlayerName))
                {
                    recordWindowDataTemplate.SelectedMCIStreams.Remove(mciPlayerName);
                }
            }

            // OK is enabled only while at least one stream is selected.
            this.ButtonNext.IsEnabled = recordWindowDataTemplate.SelectedMCIStreams.Count > 0 ? true : false;
        }

        /// <summary>
        /// On the timespan page this starts recording and switches to the waiting page. On the
        /// player page it sets DialogResult to true, which closes the dialog.
        /// </summary>
        private void buttonNext_Click(object sender, RoutedEventArgs e)
        {
            NullFromMCIDialogDataTemplate recordWindowDataTemplate = (NullFromMCIDialogDataTemplate)this.DataContext;

            if (CurrentPage == SetupPages.SelectTimespan)
            {
                // Start recording
                recordWindowDataTemplate.StartMCIRecording(MCIRecordingProgressChanged, MCIRecordingComplete, MCIRecordError);

                CurrentPage = SetupPages.RecordingData;
                DrawPage();
            }
            else
                if (CurrentPage == SetupPages.SelectPlayers)
                {
                    this.DialogResult = true;
                }
        }
        
        /// <summary>
        /// The switch does nothing on any page. Setting DialogResult to false closes the dialog.
        /// </summary>
        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            NullFromMCIDialogDataTemplate recordWindowDataTemplate = (NullFromMCIDialogDataTemplate)this.DataContext;

            switch (CurrentPage)
            {
                case SetupPages.SelectTimespan:
                    break;
                case SetupPages.RecordingData:
                    break;
                case SetupPages.SelectPlayers:
                    break;
            }

            this.PageArea.Children.Clear();
            this.NavigationArea.Children.Clear();

            this.DialogResult = false;
        }

        /// <summary>
        /// Only the RecordingData page needs cleanup on close: a recording still running there is
        /// cancelled. The other pages need nothing.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            NullFromMCIDialogDataTemplate recordWindowDataTemplate = (NullFromMCIDialogDataTemplate)this.DataContext;

            switch (CurrentPage)
            {
                case SetupPages.SelectTimespan:
                    break;
                case SetupPages.RecordingData:
                    recordWindowDataTemplate.CancelMCIRecording();
                    break;
                case SetupPages.SelectPlayers:
                    break;
                default:
                    break;
            }
        }
        #endregion

        #region Recording Events
        /// <summary>
        /// Draws the progress bar as the fraction complete times the border's width. For example,
        /// 0.5 with a border 300 units wide gives a bar 150 wide. The call that builds the border
        /// runs before layout, when ActualWidth is still 0, so the bar only grows from later calls.
        /// </summary>
        public void MCIRecordingProgressChanged(double complete)
        {
            // Update user interface
            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal,
                                   (Action)(() =>
                                   {
                                       // Built only once, on the first progress callback; this
                                       // replaces the "Seeking" text.
                                       if (ProgressBorder == null)
                                       {
                                           this.PageArea.Children.Clear();

                                           TextBlock pageText = new TextBlock();
                                           pageText.Text = "Recording MCI data from replay ...";
                                           pageText.TextWrapping = TextWrapping.Wrap;
                                           pageText.Margin = new Thickness(10, 10, 10, 10);
                                           
                                           this.PageArea.Children.Add(pageText);

                                           ProgressBorder = new Border();
                                           ProgressBorder.BorderThickness = new Thickness(2);
                                           ProgressBorder.Margin = new Thickness(2);
                                           ProgressBorder.Padding = new Thickness(2);
                                           ProgressBorder.BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 141, 141, 141));
                                           this.PageArea.Children.Add(ProgressBorder);

                                           ProgressIndicator = new System.Windows.Shapes.Rectangle();
                                           ProgressIndicator.HorizontalAlignment = HorizontalAlignment.Left;
                                           ProgressIndicator.Width = 1;
                                           ProgressIndicator.Height = 20;
                                           ProgressIndicator.Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Blue);
                                           ProgressBorder.Child = ProgressIndicator;
                                       }

                                       ProgressIndicator.Width = complete * ProgressBorder.ActualWidth;

                                   }));
        }

        public void MCIRecordingComplete()
        {
            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal,
                                   (Action)(() =>
                                   {
                                       CurrentPage = SetupPages.SelectPlayers;
                                       // DrawPage clears the progress bar and builds the player
                                       // selection page.
                                       DrawPage();
                                   }));
        }

        /// <summary>
        /// Replaces the page content with the error but leaves CurrentPage at RecordingData.
        /// Closing the window therefore still calls CancelMCIRecording, and the Cancel button stays
        /// in the navigation area.
        /// </summary>
        public void MCIRecordError(Spark.Packets.ReplayError ripError)
        {
            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal,
                       (Action)(() =>
                       {
                           this.PageArea.Children.Clear();

                           TextBlock pageText = new TextBlock();
                           pageText.TextWrapping = TextWrapping.Wrap;
                           pageText.TextAlignment = TextAlignment.Center;
                           pageText.HorizontalAlignment = HorizontalAlignment.Center;
                           pageText.Margin = new Thickness(0, 45, 0, 0);

                           // String concatenation prints the ReplayError value's enum name.
                           pageText.Text = "There was an error with the replay :\n\n" + ripError;

                           this.PageArea.Children.Add(pageText);
                       }));
        }
        #endregion
    }
}
