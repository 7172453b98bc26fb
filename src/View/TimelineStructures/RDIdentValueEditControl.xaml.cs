/*
 * Edit control for a replay data source, shown as "file : player" or "None". The label is
 * refreshed from the Value dependency property's change callback, so bound and direct assignments
 * both update it. Clicking the label builds a fresh context menu from the project's replay data
 * media. Each loaded file gets a submenu of its players, and the current source is checked.
 * Picking a player stores a new RDIdent in Value and then raises RDIdentValueChanged with the old
 * and new sources.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using LFSRecord2.Events;
using LFSRecord2.Model;
using LFSRecord2.Model.Media;

namespace LFSRecord2.View.TimelineStructures
{
    /// <summary>
    /// Shows a replay data source (a replay data file of the media bin and one of its players)
    /// and lets the user choose another one from a menu
    /// </summary>
    public partial class RDIdentValueEditControl : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// The callback fires on every change to Value, including changes made through bindings,
        /// and redraws the label.
        /// </summary>
        public static DependencyProperty ValueProperty =
            DependencyProperty.Register("Value", typeof(RDIdent), typeof(RDIdentValueEditControl),
                new FrameworkPropertyMetadata(new PropertyChangedCallback(handleValueChange)));

        public RDIdent Value
        {
            get { return (RDIdent)GetValue(ValueProperty); }
            set
            {
                SetValue(ValueProperty, value);
                // Only the CLR setter raises PropertyChanged; bindings that call SetValue directly
                // skip this line.
                OnPropertyChanged(ValueName);
            }
        }

        public string ValueName = "";

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            // The handler is copied first, so an unsubscribe between the null check and the call
            // cannot cause a null call.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Raised after the user chose another data source
        /// </summary>
        public event EventHandler<RDIdentValueChangedEventArgs> RDIdentValueChanged;

        protected virtual void OnRDIdentValueChanged(RDIdentValueChangedEventArgs e)
        {
            EventHandler<RDIdentValueChangedEventArgs> handler = RDIdentValueChanged;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        public RDIdentValueEditControl()
        {
            InitializeComponent();
        }

        private static void handleValueChange(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((RDIdentValueEditControl)d).writeLabelValue();
        }

        public void writeLabelValue()
        {
            RDIdent value = Value;
            // A missing source and an empty path both show "None".
            if (value == null || value.ReplayFilePath.Length == 0)
            {
                ValueLabel.Text = "None";
            }
            else
            {
                // For example, path "D:\replays\race1.mrd" and player "Driver1" show "race1 :
                // Driver1".
                ValueLabel.Text = Path.GetFileNameWithoutExtension(value.ReplayFilePath) + " : " + value.PlayerName;
            }
        }

        private void ValueLabel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Handled stops the click from bubbling to parent elements.
            e.Handled = true;

            ContextMenu menu = new ContextMenu();
            foreach (MediaBase media in LfsRecordController.project.MediaObjects)
            {
                // Only replay data media are listed.
                if (media.MediaType != MediaTypes.ReplayData)
                {
                    continue;
                }

                MenuItem fileItem = new MenuItem();
                fileItem.Header = new TextBlock { Text = Path.GetFileName(media.FilePath) };
                MediaReplayData replayData = (MediaReplayData)media;
                // Files that are not loaded appear disabled, with no player list, since their
                // players are unknown.
                if (replayData.FileStatus != MediaFileStatus.Loaded)
                {
                    fileItem.IsEnabled = false;
                }
                else
                {
                    for (int i = 0; i < replayData.RData.Players.Count; i++)
                    {
                        MenuItem playerItem = new MenuItem();
                        // a TextBlock, so underscores in player names are not taken as access keys
                        playerItem.Header = new TextBlock { Text = replayData.RData.Players[i].PlayerName };
                        // The index is kept beside the name; the check mark below compares path
                        // and index.
                        playerItem.Tag = new RDIdent(media.FilePath, replayData.RData.Players[i].PlayerName, i);
                        playerItem.IsChecked = Value != null && Value.ReplayFilePath == media.FilePath && Value.PlayerIndex == i;
                        playerItem.Click += PlayerItem_Click;
                        fileItem.Items.Add(playerItem);
                    }
                }
                menu.Items.Add(fileItem);
            }

            // A disabled placeholder keeps the menu from opening empty.
            if (menu.Items.Count == 0)
            {
                menu.Items.Add(new MenuItem { Header = "No replay data in the media bin", IsEnabled = false });
            }

            // The menu is opened by code, below this control, instead of through a ContextMenu
            // property.
            menu.PlacementTarget = this;
            menu.Placement = PlacementMode.Bottom;
            menu.IsOpen = true;
        }

        private void PlayerItem_Click(object sender, RoutedEventArgs e)
        {
            RDIdent oldValue = Value;
            RDIdent newValue = (RDIdent)((MenuItem)sender).Tag;
            if (oldValue == newValue)
            {
                return;
            }

            // Value is set before the event, so handlers already see the new source; the label
            // refreshes through the property callback.
            Value = newValue;
            OnRDIdentValueChanged(new RDIdentValueChangedEventArgs(oldValue, newValue));
        }
    }
}
