/*
 * Draws one replay's time line on a canvas and lets the user drag the start and end of the span to
 * record. Every setter that changes a time ends in redraw, whether through a dependency property
 * callback or a plain property setter. redraw turns seconds into canvas positions with one scale.
 * The mouse handlers turn positions back into seconds and write StartTime or EndTime, which
 * redraws again. IsSelected only shows or hides the indicators and recolours the header, and
 * hidden indicators take no mouse input, so dragging works only while IsSelected is true.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

using LFSRecord2.Misc;

namespace LFSRecord2.View.Dialogs
{
    /// <summary>
    /// A replay's time line with the time span to record (StartTime to EndTime, dragged by its two indicators)
    /// and the time span the project uses (SuggestedStartTime to SuggestedEndTime). All times are replay times in seconds.
    /// </summary>
    public partial class TimeSelectionGridItem : UserControl
    {
        /// <summary>
        /// StartTime and EndTime are dependency properties so they can be bound; WPF runs
        /// handleTimeChange when a value changes, and that redraws.
        /// </summary>
        public static readonly DependencyProperty StartTimeProperty =
            DependencyProperty.Register("StartTime", typeof(double), typeof(TimeSelectionGridItem),
                new FrameworkPropertyMetadata(0.0d, new PropertyChangedCallback(handleTimeChange)));

        public static readonly DependencyProperty EndTimeProperty =
            DependencyProperty.Register("EndTime", typeof(double), typeof(TimeSelectionGridItem),
                new FrameworkPropertyMetadata(0.0d, new PropertyChangedCallback(handleTimeChange)));

        private bool _isSelected;
        private double _suggestedStartTime;
        private double _suggestedEndTime;
        private double _totalTime;

        public double StartTime
        {
            get { return (double)GetValue(StartTimeProperty); }
            set { SetValue(StartTimeProperty, value); }
        }

        public double EndTime
        {
            get { return (double)GetValue(EndTimeProperty); }
            set { SetValue(EndTimeProperty, value); }
        }

        /// <summary>
        /// Shows the indicators, so the time span can be dragged
        /// </summary>
        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                _isSelected = value;
                // Hidden still keeps the indicators' space in the layout but takes them out of hit
                // testing.
                StartIndicator.Visibility = value ? Visibility.Visible : Visibility.Hidden;
                EndIndicator.Visibility = value ? Visibility.Visible : Visibility.Hidden;
                HeaderRect.Fill = new SolidColorBrush(value ? Colors.CornflowerBlue : Colors.DarkGray);
            }
        }

        public double SuggestedStartTime
        {
            get { return _suggestedStartTime; }
            set
            {
                _suggestedStartTime = value;
                redraw();
            }
        }

        public double SuggestedEndTime
        {
            get { return _suggestedEndTime; }
            set
            {
                _suggestedEndTime = value;
                redraw();
            }
        }

        /// <summary>
        /// Length of the replay
        /// </summary>
        public double TotalTime
        {
            get { return _totalTime; }
            set
            {
                _totalTime = value;
                // TotalTime also updates the shown length text before it redraws.
                TotalTimeText.Text = TimeHelper.Seconds2TimeStamp(value);
                redraw();
            }
        }

        public TimeSelectionGridItem()
        {
            InitializeComponent();
        }

        private static void handleTimeChange(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((TimeSelectionGridItem)d).redraw();
        }

        /// <summary>
        /// Time the width of the time line stands for: the replay length, or more if a span reaches beyond it
        /// </summary>
        private double timeLineLength()
        {
            // Example: a 300 s replay with EndTime 200 and SuggestedEndTime 350 gives a 350 s
            // line, so a span that reaches past the replay end still fits.
            return Math.Max(_totalTime, Math.Max(EndTime, _suggestedEndTime));
        }

        private void redraw()
        {
            // The usable width is 3 less than the canvas. Before layout ActualWidth is 0, so
            // nothing is drawn, and TimeCanvas_SizeChanged draws once the size is known. A zero
            // length returns too, which keeps the scale from dividing by zero.
            double width = TimeCanvas.ActualWidth - 3;
            double length = timeLineLength();
            if (width <= 0 || length <= 0)
            {
                return;
            }

            // Example: a 603 wide canvas and a 300 s line give scale 2, so a suggested span of 50
            // to 250 s starts at 100 and is 500 - 100 + 3 = 403 wide.
            double scale = width / length;
            double left = Math.Max(0, _suggestedStartTime) * scale;
            Canvas.SetLeft(SuggestedRect, left);
            SuggestedRect.Width = Math.Max(0, _suggestedEndTime * scale - left) + 3;

            // Negative times are clamped to 0. A span whose end lies before its start still gets
            // width 3, the same amount every rectangle gets added to its span.
            left = Math.Max(0, StartTime) * scale;
            double right = Math.Max(0, EndTime) * scale;
            Canvas.SetLeft(StartIndicator, left);
            Canvas.SetLeft(EndIndicator, right);
            Canvas.SetLeft(SelectionRect, left);
            SelectionRect.Width = Math.Max(0, right - left) + 3;
        }

        private void TimeCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            redraw();
        }

        /// <summary>
        /// Capturing the mouse keeps move events coming to the indicator even after the pointer
        /// leaves it. Marking the event handled stops it bubbling up to the parent elements.
        /// </summary>
        private void Indicator_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            ((UIElement)sender).CaptureMouse();
        }

        private void Indicator_MouseMove(object sender, MouseEventArgs e)
        {
            // Without capture the pointer is only passing over the indicator, so nothing is moved.
            if (!((UIElement)sender).IsMouseCaptured)
            {
                return;
            }

            double width = TimeCanvas.ActualWidth - 3;
            double length = timeLineLength();
            if (width <= 0 || length <= 0)
            {
                return;
            }

            // This reverses redraw's scale: with width 600 and length 300 s, x 150 maps to 75 s.
            double time = e.GetPosition(TimeCanvas).X / width * length;
            if (sender == StartIndicator)
            {
                // The start stays between 0 and EndTime, so the two indicators never cross.
                StartTime = Math.Max(0, Math.Min(time, EndTime));
            }
            else
            {
                // The end stays between StartTime and the line's current length. That length
                // already includes EndTime, so the end can move up to the largest of the replay
                // end, the suggested end and its own value.
                EndTime = Math.Max(StartTime, Math.Min(time, length));
            }
        }

        /// <summary>
        /// Releasing capture ends the drag; the IsMouseCaptured check then ignores any later moves.
        /// </summary>
        private void Indicator_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            ((UIElement)sender).ReleaseMouseCapture();
        }
    }
}
