/*
 * Shows a string value as a truncated label and lets the user edit it inline in a text box.
 * Clicking the label copies the value into the box, shows it and attaches key, text and
 * window-wide mouse handlers. Enter or a click outside the box commits the text, records a user
 * action for the bound property's layer and keyframe, creates an undo level and hides the box.
 * Escape hides it without committing. Each change of Value redraws the label through the
 * dependency property callback.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.ComponentModel;
using LFSRecord2.Model;
using LFSRecord2.Model.UserActions;

namespace LFSRecord2.View.TimelineStructures
{
    public partial class StringValueEditControl : UserControl, INotifyPropertyChanged
    {

        /// <summary>
        /// The callback redraws the label whenever the dependency property changes, including
        /// changes made by a binding.
        /// </summary>
        public static DependencyProperty ValueProperty =
           DependencyProperty.Register("Value", typeof(string), typeof(StringValueEditControl),
               new FrameworkPropertyMetadata(new PropertyChangedCallback(handleValueChange)));
        public string Value
        {
            get
            {
                return (string)GetValue(ValueProperty);
            }
            set
            {
                SetValue(ValueProperty, value);
                // PropertyChanged is raised with ValueName as the property name, and only when the
                // value is set through this CLR setter.
                OnPropertyChanged(ValueName);
            }
        }


        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            System.ComponentModel.PropertyChangedEventHandler handler = this.PropertyChanged;
            if (handler != null)
            {
                var e = new System.ComponentModel.PropertyChangedEventArgs(propertyName);
                handler(this, e);
            }
        }

        /// <summary>
        /// Value captured when editing starts, sent as the old value when the edit is committed.
        /// </summary>
        string _origValue;


        public string ValueName = "";
        /// <summary>
        /// Character cap, applied both as the text box limit and by the explicit truncation in the
        /// handlers.
        /// </summary>
        public int MaxLength = 63;

        public StringValueEditControl()
        {
            InitializeComponent();


        }
        private static void handleValueChange(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((StringValueEditControl)d).writeLabelValue();

        }
        /// <summary>
        /// Appends characters one at a time and measures them in Segoe UI at size 10. Once the
        /// width passes 105 and more than two characters would remain unshown, it adds "..." and
        /// stops. For example, with a 40-character value whose first 30 characters pass 105, i is
        /// 29 and 40 &gt; 31, so the label shows 30 characters plus "...". If the overflow comes
        /// within the last two characters, the full text is shown.
        /// </summary>
        public void writeLabelValue()
        {
            //step through the characters untill the tipping point. 
            string drawnText="";
            for (int i = 0; i < Value.Length; i++)
            {
                    drawnText += Value.ElementAt(i);
                    var t = new FormattedText(drawnText, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), 10, Brushes.Black);
                    if (t.Width > 105 && Value.Length > i+2)
                    {
                        drawnText += "...";
                        break;
                    }
            }
            ValueLabel.Text = drawnText.Length == 0 ? "..." : drawnText;
        }

        private void ValueLabel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Marking the click handled keeps it from reaching parent elements.
            e.Handled = true;
            _origValue = Value;

            InputBox.Text = Value;
            InputBox.Visibility = Visibility.Visible;
            InputBox.SelectAll();
            InputBox.Focus();
            InputBox.MaxLength = (MaxLength);
            // These handlers are removed again in HideInputBox.
            InputBox.TextChanged += new TextChangedEventHandler(InputBox_TextChanged);
            InputBox.KeyDown += new KeyEventHandler(InputBox_KeyDown);
            // A window-wide preview handler sees clicks anywhere, so clicking outside the box
            // commits the edit.
            Application.Current.MainWindow.PreviewMouseDown += new MouseButtonEventHandler(Global_MouseDown);
        }
        void InputBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The TextBox limit only restricts typed input, so text set in code is cut back here
            // as well.
            if (InputBox.Text.Length > MaxLength)
            {
                InputBox.Text = InputBox.Text.Substring(0, MaxLength);
            }
        }
        void InputBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                if (InputBox.Text.Length > MaxLength)
                {
                    InputBox.Text = InputBox.Text.Substring(0, MaxLength);
                }
                
                Value = InputBox.Text;
                SubmitUserAction(_origValue, Value);
                LfsRecordController.CreateUndoLevel();

                HideInputBox();

            }
            else if (e.Key == Key.Tab)
            {
                // Swallowing Tab keeps focus from leaving the box mid-edit.
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                e.Handled = true;
                // Escape hides the box without assigning Value, so the original value stays.
                HideInputBox();
            }

        }
        void HideInputBox()
        {
            Application.Current.MainWindow.PreviewMouseDown -= new MouseButtonEventHandler(Global_MouseDown);
            InputBox.TextChanged -= new TextChangedEventHandler(InputBox_TextChanged);
            InputBox.KeyDown -= new KeyEventHandler(InputBox_KeyDown);
            InputBox.Visibility = Visibility.Collapsed;
            // Moving focus to the main window takes keyboard focus away from the hidden box.
            Application.Current.MainWindow.Focus();
        }
        void Global_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Clicks on the text box's own inner view keep editing. Any other click commits.
            if (e.OriginalSource.GetType().ToString() != "System.Windows.Controls.TextBoxView")
            {
                if (InputBox.Text.Length > MaxLength)
                {
                    InputBox.Text = InputBox.Text.Substring(0, MaxLength);
                }
                Value = InputBox.Text;
                SubmitUserAction(_origValue, Value);
                LfsRecordController.CreateUndoLevel();
                HideInputBox();
            }
        }
        void SubmitUserAction(string origValue, string newValue)
        {
            // The DataContext must be a CompLayerPropertyBase, or this cast throws.
            CompLayerPropertyBase pr = (CompLayerPropertyBase)DataContext;

            // Stays -1 when no keyframe exists at the current frame.
            int kIndex = -1;
            CustomKeyFrame k = pr.GetKeyAtTime(LfsRecordController.FrameIndex);
            if (k != null)
                kIndex = k.KeyFrameIndex;

            LfsRecordController.RecordUserAction(new UserActionKeyFrameStringValueChanged()
            {
                LayerIndex = pr.ParentLayer.LayerIndex,
                PropertyIndex = pr.PropertyIndex,
                KeyFrameIndex = kIndex,
                OldValue = origValue,
                NewValue = newValue,

            });
        }

    }
}
