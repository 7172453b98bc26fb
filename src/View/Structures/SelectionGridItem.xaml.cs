/*
 * A selectable item for a NullFromMCIDialogBox data context, with start and end indicators the
 * user drags to mark a sub-range. Each indicator's position is a margin, Left for start and Right
 * for end, kept within 0 to ActualWidth - 3. On every move both positions go to the dialog as
 * fractions from 0 to 1. A drag begins on an indicator's mouse-down, which captures the mouse on
 * the main window and attaches move and up handlers there. Mouse-up releases the capture and
 * detaches them. Selection shows the indicators and colours the header.
 */
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows;
using System.Windows.Input;
 

namespace LFSRecord2.View.Structures
{
    /// <summary>
    /// Interaction logic for SelectionGridItem.xaml
    /// </summary>
    public partial class SelectionGridItem : UserControl
    {
        /// <summary>
        /// The setter reapplies the visuals on every assignment, even when the value does not
        /// change.
        /// </summary>
        public bool IsSelected
        {
            get { return _isSelected; }
            set {
                _isSelected = value;
                HandleIsSelected();
            }
        }
        /// <summary>
        /// When false, clicks on the item never reach the dialog's SetNewSelected.
        /// </summary>
        public bool IsSelectable = true;
        private bool _isSelected;
        /// <summary>
        /// Both drag fields are shared by the start and end drags and are overwritten whenever a
        /// drag begins.
        /// </summary>
        private Point _startPoint;
        private double _origMargin;

        public SelectionGridItem()
        {
            InitializeComponent();
        }

        private void HandleIsSelected()
        {
            if (_isSelected)
            {
                StartIndicator.Visibility = Visibility.Visible;
                EndIndicator.Visibility = Visibility.Visible;

                HeaderRect.Fill = new SolidColorBrush(Colors.CornflowerBlue);
            }
            else
            {
                StartIndicator.Visibility = Visibility.Hidden;
                EndIndicator.Visibility = Visibility.Hidden;

                HeaderRect.Fill = new SolidColorBrush(Colors.DarkGray);
            }
        }

        /// <summary>
        /// Applies the unselected look at load, because the field's default value never passes
        /// through the setter.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            HandleIsSelected();
        }

        /// <summary>
        /// Clicks on an item that is already selected, or not selectable, are ignored. Otherwise
        /// the choice is handed to the dialog.
        /// </summary>
        private void SelectionGridItem_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!IsSelectable || IsSelected) return;

            var dc = (Dialogs.NullFromMCIDialogBox)DataContext;

            dc.SetNewSelected(this);
        }



        private void StartIndicator_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Marking the event handled keeps it from bubbling up to the item's own click handler,
            // which would otherwise also try to select the item.
            e.Handled = true;

            _startPoint = e.GetPosition(this);
            _origMargin = StartIndicator.Margin.Left;

            // Capturing on the main window keeps move events arriving after the pointer leaves
            // this control.
            Application.Current.MainWindow.CaptureMouse();
            Application.Current.MainWindow.MouseMove += StartIndicator_MouseMove;
            Application.Current.MainWindow.MouseUp += StartIndicator_MouseUp;
        }

        private void StartIndicator_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Detaching the handlers stops them from piling up, and firing again, on the next
            // drag.
            Application.Current.MainWindow.ReleaseMouseCapture();

            Application.Current.MainWindow.MouseMove -= StartIndicator_MouseMove;
            Application.Current.MainWindow.MouseUp -= StartIndicator_MouseUp;
        }

        private void StartIndicator_MouseMove(object sender, MouseEventArgs e)
        {
            var curPos = e.GetPosition(this);
            // With a starting margin of 50 and a pointer moving from x=100 to x=130, the new
            // margin is 80. It is then clamped to the range 0 to ActualWidth - 3.
            var newMargin = _origMargin + (curPos.X - _startPoint.X);

            if (newMargin < 0)
            {
                newMargin = 0;
            }
            else if (newMargin > ActualWidth - 3)
            {
                newMargin = ActualWidth - 3;
            }

            StartIndicator.Margin = new Thickness(newMargin, 0, 0, 0);

            // Handle collisions
            var endIndicatorLeft = ActualWidth - EndIndicator.Margin.Right;

            // With ActualWidth 203, a new margin of 150 and an end right margin of 60, the end's
            // left edge is at 143. Because 153 > 143, the end is pushed to a right margin of 50.
            if (newMargin + 3 > endIndicatorLeft)
            {
                EndIndicator.Margin = new Thickness(0, 0, ActualWidth - newMargin - 3, 0);
            }

            // Notify the viewmodel
            var dc = (Dialogs.NullFromMCIDialogBox)DataContext;
            // Both values are sent because the end may have just been pushed. Continuing the
            // example, 150/200 gives 0.75 and 1 - 50/200 gives 0.75.
            dc.AdjustStartFrameIndex(newMargin / (ActualWidth - 3));
            dc.AdjustEndFrameIndex(1 - EndIndicator.Margin.Right / (ActualWidth - 3));
            
        }

        private void EndIndicator_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;

            _startPoint = e.GetPosition(this);
            _origMargin = EndIndicator.Margin.Right;

            Application.Current.MainWindow.CaptureMouse();
            Application.Current.MainWindow.MouseMove += EndIndicator_MouseMove;
            Application.Current.MainWindow.MouseUp += EndIndicator_MouseUp;
        }

        private void EndIndicator_MouseUp(object sender, MouseButtonEventArgs e)
        {
            Application.Current.MainWindow.ReleaseMouseCapture();

            Application.Current.MainWindow.MouseMove -= EndIndicator_MouseMove;
            Application.Current.MainWindow.MouseUp -= EndIndicator_MouseUp;
        }

        private void EndIndicator_MouseMove(object sender, MouseEventArgs e)
        {
            var curPos = e.GetPosition(this);
            // The sign is reversed because moving right shrinks the right margin.
            var newMargin = _origMargin - (curPos.X - _startPoint.X);

            if (newMargin < 0)
            {
                newMargin = 0;
            }
            else if (newMargin > ActualWidth - 3)
            {
                newMargin = ActualWidth - 3;
            }

            EndIndicator.Margin = new Thickness(0, 0, newMargin, 0);


            // Handle collisions
            var StartIndicatorRight = ActualWidth - StartIndicator.Margin.Left;

            // This mirrors the start drag: if the end crosses the start, the start is pushed left
            // so it stays 3 units before the end.
            if (newMargin + 3 > StartIndicatorRight)
            {
                StartIndicator.Margin = new Thickness(ActualWidth - newMargin - 3, 0, 0, 0);
            }

            // Notify the viewmodel
            var dc = (Dialogs.NullFromMCIDialogBox)DataContext;
            dc.AdjustStartFrameIndex(StartIndicator.Margin.Left / (ActualWidth - 3));
            dc.AdjustEndFrameIndex(1 - newMargin / (ActualWidth - 3));
        }
    }
}
