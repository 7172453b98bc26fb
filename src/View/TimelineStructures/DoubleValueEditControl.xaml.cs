/*
 * A numeric value editor shown as an underlined label. Dragging the mouse over the label scrubs
 * the value, and a click without movement opens a text box for typed entry. Tab in that box
 * commits the value and moves typed entry to the next sibling editor in the same panel. The value
 * lives in the Value dependency property; its change callback, like that of HasBoundProperty,
 * redraws the label through writeLabelValue. Handlers are attached to the main window and text box
 * when a drag or edit starts and detached when it ends. Committed changes are reported through
 * DoubleValueChanged with the values before and after.
 */
using System;
using System.ComponentModel;
using System.Linq;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;

using System.Globalization;

using LFSRecord2.Events;


namespace LFSRecord2.View.TimelineStructures
{
    public partial class DoubleValueEditControl : Grid, INotifyPropertyChanged
    {
        /// <summary>
        /// When false, or when HasBoundProperty is true, the label is drawn grey and clicks are
        /// ignored; changing it does not redraw the label by itself.
        /// </summary>
        public bool IsEditable { get; set; }
        /// <summary>
        /// Used as the property name in the PropertyChanged raised by the Value setter, instead of
        /// the literal name Value.
        /// </summary>
        public string ValueName { get; set; }
        public double Value
        {
            get {
                // Reads snap the stored value to the nearest multiple of ValuePrecision /
                // ValueScaleFactor: with precision 0.01 and scale 1, a stored 1.237 reads as 1.24.
                // The raw stored value is left untouched.
                return Math.Round((double)GetValue(ValueProperty) / (ValuePrecision / ValueScaleFactor)) * (ValuePrecision / ValueScaleFactor);
            }
            set
            {
                SetValue(ValueProperty, value);
                // Only sets through this setter raise PropertyChanged; binding-driven changes to
                // the dependency property reach handleValueChange instead.
                OnPropertyChanged(ValueName);
            }
        }
        public bool HasBoundProperty
        {
            get { return (bool)GetValue(HasBoundPropertyProperty); }
            set { SetValue(HasBoundPropertyProperty, value); }
        }
        /// <summary>
        /// FrameTimestamp switches both the label and the text box to playhead frame text;
        /// Timestamp changes only the label; any other type shows two decimals and parses plain
        /// numbers.
        /// </summary>
        public ValueEditControlDisplayTypes DisplayType;

        #region INotifyPropertyChanged members

        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                // This is what deals with the data-binding 
                PropertyChangedEventArgs e = new PropertyChangedEventArgs(propertyName);
                PropertyChanged(this, e);
            }
        }

        #endregion

        #region Setup

        public DoubleValueEditControl()
        {
            IsEditable = true;
            InitializeComponent();
        }

        /// <summary>
        /// The multiplier is 1 while left Ctrl is held, 0.1 with left Shift, and 10 otherwise; with
        /// CanSlow false it is always 10.
        /// </summary>
        public bool CanSlow = true; // key modifiers slow increments to 0.1, or multiply by 10 otherwise

        /// <summary>
        /// Base change per pixel of drag, in displayed units, before the modifier multiplier is
        /// applied.
        /// </summary>
        public double ValueStep=0.1;
        /// <summary>
        /// Rounding grid for reading Value, in displayed units; the stored grid is this divided by
        /// ValueScaleFactor.
        /// </summary>
        public double ValuePrecision = 0.01;
        /// <summary>
        /// Every conversion between stored and displayed values divides by this, so zero yields
        /// infinities or NaN.
        /// </summary>
        public double ValueScaleFactor = 1;     // the display value is Value*ScaleFactor, e.g. for steeringwheel rotation angles are stored in the project, but only 2/3 is displayed (270 from 360)

        /// <summary>
        /// Plain field, not a dependency property: applied to the label on each redraw and to the
        /// text box when it opens.
        /// </summary>
        public double FontSize = 10;

        /// <summary>
        /// Last text box content that passed validation; it is restored when an edit makes the text
        /// unparsable.
        /// </summary>
        string _newInput = "";
        #endregion

        

        /// <summary>
        /// Both registered properties redraw the label on change, so binding updates to the value
        /// or bound state show at once.
        /// </summary>
        public static DependencyProperty ValueProperty =
            DependencyProperty.Register("Value", typeof(double), typeof(DoubleValueEditControl),
                new FrameworkPropertyMetadata(
                 new PropertyChangedCallback(handleValueChange)));

        /// <summary>
        /// When true it greys the label and blocks editing, just as IsEditable false does.
        /// </summary>
        public static DependencyProperty HasBoundPropertyProperty =
            DependencyProperty.Register("HasBoundProperty", typeof(bool), typeof(DoubleValueEditControl),
                new FrameworkPropertyMetadata(
                 new PropertyChangedCallback(handleHasBoundPropertyPropertyChange)));

        /// <summary>
        /// Static callback required by the metadata; it forwards to the instance, so the label
        /// follows every change, including those from bindings.
        /// </summary>
        static void handleValueChange(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            DoubleValueEditControl depObj = (DoubleValueEditControl)d;
            depObj.writeLabelValue();
        }

        static void handleHasBoundPropertyPropertyChange(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            DoubleValueEditControl depObj = (DoubleValueEditControl)d;
            depObj.writeLabelValue();
        }

        /// <summary>
        /// Recomputes style and text from current state. The label is grey without underline when
        /// not editable or bound, and orange with underline otherwise. It then shows the snapped
        /// Value times ValueScaleFactor, formatted by DisplayType.
        /// </summary>
        public void writeLabelValue()
        {
            if (!IsEditable || HasBoundProperty)
            {
                ValueLabel.Foreground = new SolidColorBrush(Colors.DarkGray);
                ValueUnderline.Visibility = Visibility.Hidden;
            }
            else
            {
                ValueLabel.Foreground = new SolidColorBrush(Color.FromArgb(255, 237, 170, 5));
                ValueUnderline.Visibility = Visibility.Visible;
            }

            // Example: a stored 1.5 with scale 2 snaps to 1.5 and displays as 3.00 in the default
            // format.
            double scaledValue = Value * ValueScaleFactor;
            ValueLabel.FontSize = FontSize;

            // FrameTimestamp truncates the scaled value to an int frame and formats it with the
            // FPS of the static project, which must already be set; the default format uses
            // invariant culture, so the separator is always a dot.
            if (DisplayType == ValueEditControlDisplayTypes.Timestamp)
                ValueLabel.Text = Misc.TimeHelper.Seconds2TimeStamp(scaledValue);
            else if (DisplayType == ValueEditControlDisplayTypes.FrameTimestamp)
                ValueLabel.Text = Misc.TimeHelper.FrameNumToPlayHeadText((int)scaledValue, Model.LfsRecordController.project.FPS);
            else
                ValueLabel.Text = scaledValue.ToString("#0.00", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Starts a drag. It records the start point and the value before the drag, captures the
        /// mouse on the main window and listens there for moves and release, so dragging continues
        /// once the pointer leaves the label.
        /// </summary>
        private void ValueLabel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Marked handled before the editable check, so clicks on a disabled label still do not
            // reach parents.
            e.Handled = true;
            if (!IsEditable || HasBoundProperty) return;
            _startPoint = e.GetPosition(this);
            _origValue = Value;
            _hasMoved = false;
            Application.Current.MainWindow.CaptureMouse();
            Application.Current.MainWindow.MouseUp += new System.Windows.Input.MouseButtonEventHandler(ValueLabel_MouseUp);
            Application.Current.MainWindow.MouseMove += new System.Windows.Input.MouseEventHandler(ValueLabel_MouseMove);
        }

        /// <summary>
        /// Ends the drag by releasing capture and detaching both handlers. Removing a freshly made
        /// delegate works because delegate equality compares target and method.
        /// </summary>
        private void ValueLabel_MouseUp(object sender, MouseButtonEventArgs e)
        {
            Application.Current.MainWindow.ReleaseMouseCapture();
            Application.Current.MainWindow.MouseUp -= new System.Windows.Input.MouseButtonEventHandler(ValueLabel_MouseUp);
            Application.Current.MainWindow.MouseMove -= new System.Windows.Input.MouseEventHandler(ValueLabel_MouseMove);

            // One change event per drag, carrying the value from before the drag and the final
            // snapped value, rather than one per mouse move.
            if (_origValue != Value)
            {
                OnDoubleValueChanged(new DoubleValueChangedEventArgs(_origValue, Value));
            }

            // _hasMoved is set only by moves whose X and Y deltas do not cancel, so a press and
            // release with only equal right-and-down jiggle still opens typed entry.
            if (!_hasMoved)
            {
                // mouse button was only clicked, switch to edit box mode
                ShowInputBox();
            }
        }

        /// <summary>
        /// Opens typed entry: seeds the box with the displayed value, selects and focuses it, and
        /// records it as the last valid text. It attaches the text, key, selection and main-window
        /// preview mouse handlers that HideInputBox later removes.
        /// </summary>
        private void ShowInputBox()
        {
            // Resets the baseline, so a change event after typing reports from the value at the
            // time editing began.
            _origValue = Value;
            InputBox.FontSize = FontSize;
            if (DisplayType == ValueEditControlDisplayTypes.FrameTimestamp)
            {
                InputBox.FontSize = FontSize - 1;
                InputBox.Text = Misc.TimeHelper.FrameNumToPlayHeadText((int)(Value * ValueScaleFactor), Model.LfsRecordController.project.FPS);
                // FrameTimestamp text gets a font one size smaller and a width of four font sizes;
                // other types keep the box's existing width.
                InputBox.Width = FontSize * 4;
            }
            else
            {
                // Uses default number formatting rather than the label's two decimals, with
                // invariant culture to match the parsers below.
                InputBox.Text = (Value * ValueScaleFactor).ToString(CultureInfo.InvariantCulture);
            }
            InputBox.Visibility = Visibility.Visible;
            InputBox.SelectAll();
            InputBox.Focus();

            _newInput = InputBox.Text;
            // The caret is assumed at the end; the selection handler updates it as the user moves
            // it.
            _caretIndex = _newInput.Length;
            InputBox.TextChanged += new TextChangedEventHandler(InputBox_TextChanged);
            InputBox.KeyDown += new System.Windows.Input.KeyEventHandler(InputBox_KeyDown);
            InputBox.SelectionChanged += new RoutedEventHandler(InputBox_SelectionChanged);
            // PreviewMouseDown on the main window sees presses anywhere, so a press outside a text
            // box commits and closes the box.
            Application.Current.MainWindow.PreviewMouseDown += new System.Windows.Input.MouseButtonEventHandler(Global_MouseDown);
        }
        /// <summary>
        /// Caret position put back after rejected input restores the old text.
        /// </summary>
        int _caretIndex;
        /// <summary>
        /// Set while the handler rewrites the text itself; the reentrant TextChanged then keeps the
        /// caret recorded before the bad keystroke instead of taking the reset position.
        /// </summary>
        bool _ignoreTextUpdate = false;
        private void InputBox_SelectionChanged(object sender, RoutedEventArgs e)
        {
            _caretIndex = InputBox.CaretIndex;
        }

        /// <summary>
        /// Each move adds the distance since the previous event: right and up raise the value, left
        /// and down lower it.
        /// </summary>
        private void ValueLabel_MouseMove(object sender, MouseEventArgs e)
        {
            Point curPoint = e.GetPosition(this);
            // Y is flipped so upward movement is positive.
            Point delta = new Point(curPoint.X - _startPoint.X, _startPoint.Y - curPoint.Y);
            _startPoint = curPoint;
            // Moves whose X and Y deltas cancel, such as equal right-and-down, are skipped without
            // marking the gesture as a drag.
            if (delta.X + delta.Y == 0) return;
            _hasMoved = true;

            double scaleChange;
            if (CanSlow)
                scaleChange =
                    Keyboard.IsKeyDown(Key.LeftCtrl) ? 1 :
                    Keyboard.IsKeyDown(Key.LeftShift) ? 0.1 :
                    10;
            else scaleChange = 10;

            // Example: 3 pixels up with no modifier, step 0.1 and scale 1 gives 3 × 0.1 × 10 = +3.
            // Dividing by the scale factor keeps the displayed change the same at any scale.
            Value += (delta.Y + delta.X) * ((ValueStep * scaleChange) / ValueScaleFactor);
            writeLabelValue();
        }

        /// <summary>
        /// Value before the current drag or typed edit; it is compared with the final value to
        /// decide whether to raise DoubleValueChanged.
        /// </summary>
        double _origValue = 0;

        bool _hasMoved = false;
        private Point _startPoint;
        /// <summary>
        /// Validates each edit. Text that is empty, a lone separator or sign, or that parses
        /// becomes the new last valid text; anything else is replaced by the last valid text, and
        /// the caret is put back.
        /// </summary>
        private void InputBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            double testTempValue = 0;

            if (DisplayType == ValueEditControlDisplayTypes.FrameTimestamp)
            {
                // A lone '.' or ':' is allowed as the start of a playhead time; other text must
                // parse to a frame number at the project FPS.
                if (InputBox.Text.Length > 0 && InputBox.Text != "." && InputBox.Text != ":" && !Misc.TimeHelper.PlayHeadTextToFrameNum(InputBox.Text, Model.LfsRecordController.project.FPS, ref testTempValue))
                {
                    _ignoreTextUpdate = true;
                    InputBox.Text = _newInput;
                    _ignoreTextUpdate = false;
                    InputBox.CaretIndex = _caretIndex;
                }
                else
                {
                    _newInput = InputBox.Text;
                    if (!_ignoreTextUpdate) _caretIndex = InputBox.CaretIndex;
                }
            }
            else
            {
                // A lone '.' or '-' is allowed as the start of a number; for example, typing 'a'
                // after '1.5' restores '1.5'.
                if (InputBox.Text.Length > 0 && InputBox.Text != "." && InputBox.Text != "-" && !double.TryParse(InputBox.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out testTempValue))
                {
                    _ignoreTextUpdate = true;
                    InputBox.Text = _newInput;
                    _ignoreTextUpdate = false;
                    InputBox.CaretIndex = _caretIndex;
                }
                else
                {
                    _newInput = InputBox.Text;
                    if (!_ignoreTextUpdate) _caretIndex = InputBox.CaretIndex;
                }
            }
        }

        /// <summary>
        /// Return commits and closes the box, Tab commits and moves to the next editor in the
        /// parent panel, and Escape closes without committing.
        /// </summary>
        private void InputBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            double newValue = 0;

            if (e.Key == Key.Return)
            {
                e.Handled = true;
                if (DisplayType == ValueEditControlDisplayTypes.FrameTimestamp)
                {
                    // On unparsable text, Return leaves the box open and unchanged; parsed frames
                    // are rounded to whole numbers.
                    if (!Misc.TimeHelper.PlayHeadTextToFrameNum(InputBox.Text, Model.LfsRecordController.project.FPS, ref newValue)) return;
                    newValue = Math.Round(newValue);
                }
                else if (!double.TryParse(InputBox.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out newValue)) return;

                // Typed text is in displayed units, so it is divided by the scale factor before
                // storing: typing 270 with scale 0.75 stores 360.
                if (Value != newValue / ValueScaleFactor)
                {
                    Value = newValue / ValueScaleFactor;
                }
                // Compares against the value when editing began, so an edit that returns to the
                // starting value raises nothing.
                if (_origValue != Value)
                {
                    OnDoubleValueChanged(new DoubleValueChangedEventArgs(_origValue, Value));
                }
                HideInputBox(true);
                return;
            }

            if (e.Key == Key.Tab)
            {
                e.Handled = true;
                
                // Requires the control to sit directly in a Panel; any other parent type makes
                // this cast throw.
                Panel parentPanel = (Panel)this.Parent;
                if (parentPanel.Children.Count > 1) // if only one child, tab does nothing
                {
                    // shortcut the toggling between dual keyframes, because focusing doesn't work for this control... ahem
                    if (DisplayType == ValueEditControlDisplayTypes.FrameTimestamp)
                    {
                        if (Misc.TimeHelper.PlayHeadTextToFrameNum(InputBox.Text, Model.LfsRecordController.project.FPS, ref newValue))
                        {
                            newValue = Math.Round(newValue);
                            if (Value != newValue / ValueScaleFactor)
                            {
                                Value = newValue / ValueScaleFactor;

                                if (_origValue != Value)
                                {
                                    OnDoubleValueChanged(new DoubleValueChangedEventArgs(_origValue, Value));
                                }
                            }
                        }
                    }
                    else if (double.TryParse(InputBox.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out newValue))
                    {
                        if (Value != newValue/ValueScaleFactor)
                        {
                            Value = newValue / ValueScaleFactor;

                            if (_origValue != Value)
                            {
                                OnDoubleValueChanged(new DoubleValueChangedEventArgs(_origValue, Value));
                            }
                        }
                    }

                    // Closes this box without moving focus to the main window, since the next
                    // editor's box is about to take it.
                    HideInputBox(false);

                    DoubleValueEditControl siblingCtrl = null;
                    // Scans the panel's edit controls in child order. The one after this control
                    // gets the box; if this is the last, the scan wraps to the first one found.
                    int firstIndex = -1;
                    bool getNext = false;
                    for (int i = 0; i < parentPanel.Children.Count; i++)
                    {
                        if (parentPanel.Children[i].GetType() == typeof(DoubleValueEditControl))
                        {
                            siblingCtrl = (DoubleValueEditControl)parentPanel.Children[i];
                            if (firstIndex < 0) firstIndex = i;
                            if (getNext)
                            {
                                siblingCtrl.ShowInputBox();
                                return;
                            }
                            if (siblingCtrl == this) getNext = true;
                        }
                    }
                    
                    // If this is the only edit control in the panel, firstIndex points back at it
                    // and its own box reopens.
                    if (firstIndex > -1)
                    {
                        ((DoubleValueEditControl)parentPanel.Children[firstIndex]).ShowInputBox();
                        return;
                    }
                }
            }
            
            // Escape discards the typed text; Value stays as it was when editing started, because
            // typing alone never sets it.
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                HideInputBox();
            }
        }

        /// <summary>
        /// Detaches every handler ShowInputBox attached and clears the last valid text;
        /// focusTurnAway false leaves focus where it is for Tab switching.
        /// </summary>
        private void HideInputBox(bool focusTurnAway = true)
        {
            Application.Current.MainWindow.PreviewMouseDown -= new System.Windows.Input.MouseButtonEventHandler(Global_MouseDown);
            InputBox.SelectionChanged -= new RoutedEventHandler(InputBox_SelectionChanged);
            InputBox.TextChanged -= new TextChangedEventHandler(InputBox_TextChanged);
            InputBox.KeyDown -= new System.Windows.Input.KeyEventHandler(InputBox_KeyDown);
            InputBox.Visibility = Visibility.Hidden;
            _newInput = "";
            if (focusTurnAway) Application.Current.MainWindow.Focus();
        }

        /// <summary>
        /// Runs for every mouse press in the main window while the box is open. Presses whose
        /// source is a TextBoxView, the inner element of any WPF text box, are ignored; any other
        /// press commits parseable text and closes the box.
        /// </summary>
        private void Global_MouseDown(object sender, MouseButtonEventArgs e)
        {
            double newValue = 0;
            if (e.OriginalSource.GetType().ToString () != "System.Windows.Controls.TextBoxView")
            {
                if (DisplayType == ValueEditControlDisplayTypes.FrameTimestamp)
                {
                    if (Misc.TimeHelper.PlayHeadTextToFrameNum(InputBox.Text, Model.LfsRecordController.project.FPS, ref newValue))
                    {
                        newValue = Math.Round(newValue);
                        if (Value != newValue / ValueScaleFactor)
                        {
                            Value = newValue / ValueScaleFactor;
                            if (_origValue != Value)
                            {
                                OnDoubleValueChanged(new DoubleValueChangedEventArgs(_origValue, Value));
                            }
                        }
                    }
                }
                else if (double.TryParse(InputBox.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out newValue))
                {
                    if (Value != newValue / ValueScaleFactor)
                    {
                        Value = newValue / ValueScaleFactor;

                        if (_origValue != Value)
                        {
                            OnDoubleValueChanged(new DoubleValueChangedEventArgs(_origValue, Value));
                        }
                    }
                }

                // Closes even when the text does not parse, discarding it.
                HideInputBox();
            }
        }
        #region Event

        public event EventHandler<DoubleValueChangedEventArgs> DoubleValueChanged;
        /// <summary>
        /// Copies the delegate to a local before the null check, so an unsubscribe between the
        /// check and the call cannot null it.
        /// </summary>
        public virtual void OnDoubleValueChanged(DoubleValueChangedEventArgs e)
        {
            EventHandler<DoubleValueChangedEventArgs> handler = DoubleValueChanged;
            if (handler != null) handler(this, e);
        }
        #endregion

    }
}
