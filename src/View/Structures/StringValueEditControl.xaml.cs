/*
 * Shows a string value as a label cut down to fit and, on a left click, puts a text box over it
 * for editing. Enter, or a mouse press anywhere in the main window outside the text box, commits
 * the text to Value, records a user action for the keyframe at the current frame, creates an undo
 * level and hides the box. Escape hides the box and leaves Value as it was. The text box and
 * window handlers are attached when editing starts and detached in HideInputBox, so they run only
 * while the box is shown. Value is a dependency property whose change callback redraws the label.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Linq;
using LFSRecord2.Model;
using LFSRecord2.Events;

namespace LFSRecord2.View.Structures
{
    /// <summary>
    /// Interaction logic for StringValueEditControl
    /// </summary>
    public partial class StringValueEditControl : UserControl, System.ComponentModel.INotifyPropertyChanged
    {
        public string Value
        {
            get { return (string)GetValue(ValueProperty); }
            // The setter raises PropertyChanged under ValueName, not "Value"; changes made through
            // the dependency property system, such as bindings, reach only handleValueChange.
            set { SetValue(ValueProperty, value); OnPropertyChanged(ValueName); }
        }

        public static DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(string), typeof(StringValueEditControl), new FrameworkPropertyMetadata(handleValueChange));

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                System.ComponentModel.PropertyChangedEventArgs e = new System.ComponentModel.PropertyChangedEventArgs(propertyName);
                PropertyChanged(this, e);
            }
        }

        public string ValueName = "";
        /// <summary>
        /// Maximum number of characters accepted on commit; it is also applied to the text box
        /// while editing.
        /// </summary>
        public int MaxLength = 63;

        private string _origValue;
        private string _newInput = "";


        public StringValueEditControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Runs for every change of Value, however it is set, and redraws the label.
        /// </summary>
        private static void handleValueChange(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((StringValueEditControl)d).writeLabelValue();
        }

        /// <summary>
        /// Builds the label one character at a time, measuring each prefix in Segoe UI at size 10;
        /// once a prefix is wider than 105 and at least two more characters follow, it appends
        /// "..." and stops. An empty value shows "..." alone.
        /// </summary>
        public void writeLabelValue()
        {
            string currentString = "";

            for (int i = 0; i < Value.Length; i++)
            {
                currentString += Value.ElementAt(i);

                FormattedText formattedText =
                   new FormattedText(
                          currentString,
                          System.Globalization.CultureInfo.InvariantCulture,
                          FlowDirection.LeftToRight,
                          new Typeface("Segoe UI"),
                          10.0,
                          Brushes.Black);

                // With a 10 character value that becomes too wide at i = 8, 10 > 10 fails, so the
                // loop goes on and the full value is shown; only a longer remainder gets the
                // ellipsis.
                if (formattedText.Width > 105 && Value.Length > (i + 2))
                {
                    currentString += "...";
                    break;
                }
            }

            ValueLabel.Text = currentString.Length == 0 ? "..." : currentString;
        }

        private void ValueLabel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;

            // The value before editing is kept so the user action can record both the old and the
            // new value.
            _origValue = Value;
            InputBox.Text = Value;
            InputBox.Visibility = Visibility.Visible;
            InputBox.SelectAll();
            InputBox.Focus();

            _newInput = ValueLabel.Text;
            InputBox.MaxLength = MaxLength;

            // The window-level PreviewMouseDown sees presses anywhere in the main window, which is
            // how a click outside the box commits the edit.
            InputBox.TextChanged += new TextChangedEventHandler(InputBox_TextChanged);
            InputBox.KeyDown += new KeyEventHandler(InputBox_KeyDown);
            Application.Current.MainWindow.PreviewMouseDown += new MouseButtonEventHandler(Global_MouseDown);
        }

        private void InputBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // TextBox.MaxLength limits typing but not text set in code, so any longer text is cut
            // to MaxLength here.
            if (InputBox.Text.Length > MaxLength)
            {
                InputBox.Text = InputBox.Text.Substring(0, MaxLength);
            }

            _newInput = InputBox.Text;
        }

        private void InputBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                e.Handled = true;

                if (InputBox.Text.Length > MaxLength)
                {
                    InputBox.Text = InputBox.Text.Substring(0, MaxLength);
                }

                Value = InputBox.Text;
                SubmitUserAction(_origValue, Value);
                Model.LFSRecordController.CreateUndoLevel();

                HideInputBox();
            }
            else if (e.Key == Key.Tab)
            {
                // Tab is swallowed so it doesn't move focus while editing.
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                e.Handled = true;
                // Escape hides the box without assigning Value, so the value before editing stays.
                HideInputBox();
            }
        }

        private void HideInputBox()
        {
            // Removing with new delegate instances works because they match the attached ones by
            // target and method.
            Application.Current.MainWindow.PreviewMouseDown -= new MouseButtonEventHandler(Global_MouseDown);
            InputBox.TextChanged -= new TextChangedEventHandler(InputBox_TextChanged);
            InputBox.KeyDown -= new KeyEventHandler(InputBox_KeyDown);

            InputBox.Visibility = Visibility.Collapsed;

            _newInput = "";
            // Moves focus to the main window so the hidden text box no longer holds it.
            Application.Current.MainWindow.Focus();
        }

        private void Global_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Compares the type name of the element that received the press: a press inside the
            // text box's TextBoxView keeps editing, and any other press commits the text.
            if (e.OriginalSource.GetType().ToString() != "System.Windows.Controls.TextBoxView")
            {
                if (InputBox.Text.Length > MaxLength)
                {
                    InputBox.Text = InputBox.Text.Substring(0, MaxLength);
                }

                Value = InputBox.Text;
                SubmitUserAction(_origValue, Value);
                Model.LFSRecordController.CreateUndoLevel();

                HideInputBox();
            }
        }

        /// <summary>
        /// Records the string change against the keyframe at the controller's current frame, using
        /// -1 as the keyframe index when there is no keyframe at that frame.
        /// </summary>
        private void SubmitUserAction(string origValue, string newValue)
        {
            CompLayerPropertyBase prop = (CompLayerPropertyBase)DataContext;

            int keyframeIndex = -1;
            CustomKeyFrame keyframe = prop.GetKeyAtTime(Model.LFSRecordController.FrameIndex);
            if (keyframe != null)
            {
                keyframeIndex = keyframe.KeyFrameIndex;
            }

            Model.LFSRecordController.RecordUserAction(new Model.UserActions.UserActionKeyFrameStringValueChanged()
            {
                LayerIndex = prop.ParentLayer.LayerIndex,
                PropertyIndex = prop.PropertyIndex,
                KeyFrameIndex = keyframeIndex,
                OldValue = origValue,
                NewValue = newValue,
            });
        }
    }
}
