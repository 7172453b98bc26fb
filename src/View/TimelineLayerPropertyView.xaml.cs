/*
 * Builds one property row of a timeline and turns edits in it into recorded, undoable user
 * actions. On Loaded, the row reads the layer property held in DataContext and fills
 * PropertyValuesPanel with value edit controls that match its value type. Each edit control feeds
 * two paths. PropertyChanged goes to handleValueChange, which refreshes the layer and publishes
 * CompLayerPropertyChangedEvent. The typed value-changed events record an offset or an old/new
 * pair on LfsRecordController, followed by an undo level. The key walker images either publish
 * FrameIndexChangedEvent or add a key at the current frame. DataContext must already be a
 * CompLayerPropertyBase when these run, because the handlers cast it.
 */
using System;
using System.Windows.Controls;
using System.Windows.Media;
using LFSRecord2.Model;
using LFSRecord2.Model.UserActions;
using System.Windows;
using System.Windows.Input;
using LFSRecord2.Events;
using LFSRecord2.View.TimelineStructures;
using LFSRecord2.View.Converters;
using System.Windows.Data;
using System.Windows.Media.Media3D;

namespace LFSRecord2.View
{
    /// <summary>
    /// Interaction logic for TimelineLayerPropertyView.xaml
    /// </summary>
    public partial class TimelineLayerPropertyView : UserControl
    {
        /// <summary>
        /// Only the array that matches the property's value type is created in Loaded; the other
        /// two stay null for the life of the row.
        /// </summary>
        private DoubleValueEditControl[] _doubleEditControl;
        private StringValueEditControl[] _stringEditControl;
        private RDIdentValueEditControl[] _replayPlayerEditControl;

        public TimelineLayerPropertyView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Runs once the row is loaded and its DataContext is set. It picks the unit suffix, then
        /// adds the edit controls, labels and the optional lock image to PropertyValuesPanel in
        /// display order.
        /// </summary>
        private void TimelineLayerPropertyViewControl_Loaded(object sender, RoutedEventArgs e)
        {
            var layerProperty = (CompLayerPropertyBase)DataContext;

            //hide the binding control for replay driven properties
            if (
                (layerProperty.ParentLayer.LayerType == CompLayerTypes.ReplayControl && layerProperty.PropertyName == "Replay")
                ||
                (layerProperty.ParentLayer.LayerType == CompLayerTypes.ReplayData && (layerProperty.PropertyName == "Position" || layerProperty.PropertyName == "Heading"))
                )
            {
                // These properties are the Replay property of a replay control layer and the
                // Position and Heading properties of a replay data layer. Hidden, unlike
                // Collapsed, keeps the control's layout space, so rows stay aligned with rows that
                // show it.
                PropertyBindingControl.Visibility = Visibility.Hidden;
            }

            // Meanings other than Degrees, Percent and Metres leave this empty, and the Length
            // checks below then add no suffix label.
            var tailChar = "";
            switch(layerProperty.PropertyValueMeaning)
            {
                case LayerPropertyValueMeaning.Degrees:
                    tailChar = "°";
                    break;
                case LayerPropertyValueMeaning.Percent:
                    tailChar = "%";
                    break;
                case LayerPropertyValueMeaning.Metres:
                    tailChar = "m";
                    break;
            }

            // Value types not listed here add nothing to the panel and leave all three control
            // arrays null.
            switch(layerProperty.PropertyValueType)
            {
                case LayerPropertyValueTypes.Point3D:
                    // Three controls are made, one each for the X, Y and Z components, in that
                    // order.
                    _doubleEditControl = new DoubleValueEditControl[3];
                    
                    // The lock image appears only for properties that report HasValueLock. Its
                    // picture is bound two-way to ValueLock through ValueLockImageConverter, so a
                    // click that flips ValueLock also swaps the image.
                    if (((CompLayerPropertyPoint3D)layerProperty).HasValueLock) {
                        Image lockImage = new Image();
                        lockImage.Width = 10;
                        lockImage.Height = 10;
                        lockImage.Stretch = System.Windows.Media.Stretch.None;
                        lockImage.Margin = new System.Windows.Thickness(0, -1, 3, 0);
                        lockImage.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                        lockImage.MouseLeftButtonDown += ValueLockImage_MouseLeftButtonDown;

                        Binding lockBinding = new Binding("ValueLock");
                        lockBinding.Mode = BindingMode.TwoWay;
                        lockBinding.Source = (CompLayerPropertyPoint3D)layerProperty;
                        lockBinding.Converter = new ValueLockImageConverter();
                        lockImage.SetBinding(Image.SourceProperty, lockBinding);

                        PropertyValuesPanel.Children.Add(lockImage);
                    }

                    // With Degrees, for example, the panel reads: [lock] X ° , Y ° , Z °. A comma
                    // label follows X and Y but not Z, and a suffix follows each value.
                    _doubleEditControl[0] = createEditControlPoint3D("CurrentXValue");
                    PropertyValuesPanel.Children.Add(_doubleEditControl[0]);
                    if (tailChar.Length > 0)
                    {
                        PropertyValuesPanel.Children.Add(createAppendCharLabel(tailChar));
                    }
                    PropertyValuesPanel.Children.Add(createCommaLabel());

                    _doubleEditControl[1] = createEditControlPoint3D("CurrentYValue");
                    PropertyValuesPanel.Children.Add(_doubleEditControl[1]);
                    if (tailChar.Length > 0)
                    {
                        PropertyValuesPanel.Children.Add(createAppendCharLabel(tailChar));
                    }
                    PropertyValuesPanel.Children.Add(createCommaLabel());

                    _doubleEditControl[2] = createEditControlPoint3D("CurrentZValue");
                    PropertyValuesPanel.Children.Add(_doubleEditControl[2]);
                    if (tailChar.Length > 0)
                    {
                        PropertyValuesPanel.Children.Add(createAppendCharLabel(tailChar));
                    }
                    break;
                case LayerPropertyValueTypes.Double:
                    _doubleEditControl = new DoubleValueEditControl[1];
                    // Timestamp values get the Timestamp display type and, just below, a precision
                    // of 0.001. All other double values show plainly at the control's default
                    // precision.
                    if (layerProperty.PropertyValueMeaning == LayerPropertyValueMeaning.Timestamp)
                    {
                        _doubleEditControl[0] = createEditControlDouble("CurrentValue", ValueEditControlDisplayTypes.Timestamp);
                    }
                    else
                    {
                        _doubleEditControl[0] = createEditControlDouble("CurrentValue", ValueEditControlDisplayTypes.Plain);
                    }

                    if (layerProperty.PropertyValueMeaning == LayerPropertyValueMeaning.Timestamp)
                    {
                        _doubleEditControl[0].ValuePrecision = 0.001;
                    }

                    PropertyValuesPanel.Children.Add(_doubleEditControl[0]);
                    if (tailChar.Length > 0)
                    {
                        PropertyValuesPanel.Children.Add(createAppendCharLabel(tailChar));
                    }
                    break;
                case LayerPropertyValueTypes.String:
                    // String controls subscribe only to PropertyChanged, so a string edit goes
                    // through handleValueChange and records no value-offset action.
                    _stringEditControl = new StringValueEditControl[1];
                    _stringEditControl[0] = createEditControlString("CurrentValue");
                    PropertyValuesPanel.Children.Add(_stringEditControl[0]);
                    break;
                case LayerPropertyValueTypes.RDIdent:
                    _replayPlayerEditControl = new RDIdentValueEditControl[1];
                    _replayPlayerEditControl[0] = createEditControlRDIdent("CurrentValue");
                    PropertyValuesPanel.Children.Add(_replayPlayerEditControl[0]);
                    break;
            }
        }

        /// <summary>
        /// Builds an editor for a single double. Its Value is bound two-way to the named member of
        /// the layer property, and HasBoundProperty is bound one-way so the control can reflect a
        /// bound state. IsEditable is copied once at creation, not bound.
        /// </summary>
        private DoubleValueEditControl createEditControlDouble(String bindName, ValueEditControlDisplayTypes displayType = ValueEditControlDisplayTypes.Plain)
        {
            DoubleValueEditControl control = new DoubleValueEditControl();
            var layerProperty = (CompLayerPropertyBase)DataContext;
            control.IsEditable = layerProperty.IsEditable;
            control.DataContext = DataContext;
            control.DisplayType = displayType;
            control.ValueName = bindName;
            control.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            Binding valueBinding = new Binding(bindName);
            valueBinding.Mode = BindingMode.TwoWay;
            valueBinding.Source = layerProperty;
            control.SetBinding(DoubleValueEditControl.ValueProperty, valueBinding);
            //create a binding for has bound property
            Binding hasBoundBinding = new Binding("HasBoundProperty");
            hasBoundBinding.Mode = BindingMode.OneWay;
            hasBoundBinding.Source = layerProperty;
            control.SetBinding(DoubleValueEditControl.HasBoundPropertyProperty, hasBoundBinding);
            // PropertyChanged drives the keyframe update and layer refresh. DoubleValueChanged
            // records the undoable offset through dec_DoubleValueChanged.
            control.PropertyChanged += handleValueChange;
            control.DoubleValueChanged += dec_DoubleValueChanged;
            // Called after the bindings are in place, so the label shows the bound value from the
            // start.
            control.writeLabelValue();
            return control;
        }

        /// <summary>
        /// The cast to CompLayerPropertyString throws InvalidCastException if the row's DataContext
        /// is any other property type. The switch in Loaded only calls this for the String value
        /// type.
        /// </summary>
        private StringValueEditControl createEditControlString(String bindName)
        {
            var control = new StringValueEditControl();
            control.DataContext = DataContext;
            control.ValueName = bindName;
            control.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            Binding valueBinding = new Binding(bindName);
            valueBinding.Mode = BindingMode.TwoWay;
            valueBinding.Source = (CompLayerPropertyString)DataContext;
            control.SetBinding(StringValueEditControl.ValueProperty, valueBinding);
            control.PropertyChanged += handleValueChange;
            control.writeLabelValue();
            return control;
        }

        /// <summary>
        /// Builds the editor for an RDIdent value, bound two-way to the property. Its typed change
        /// event goes to rpec_RDIdentValueChanged, which records the change.
        /// </summary>
        private RDIdentValueEditControl createEditControlRDIdent(String bindName)
        {
            RDIdentValueEditControl control = new RDIdentValueEditControl();
            control.DataContext = DataContext;
            control.ValueName = bindName;
            control.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            Binding valueBinding = new Binding(bindName);
            valueBinding.Mode = BindingMode.TwoWay;
            valueBinding.Source = (CompLayerPropertyRDIdent)DataContext;
            control.SetBinding(RDIdentValueEditControl.ValueProperty, valueBinding);
            control.PropertyChanged += handleValueChange;
            control.RDIdentValueChanged += rpec_RDIdentValueChanged;
            control.writeLabelValue();

            return control;
        }

        /// <summary>
        /// Records the RDIdent change as an old/new pair, unlike double edits, which record a
        /// delta. It then opens a new undo level.
        /// </summary>
        private void rpec_RDIdentValueChanged(object sender, RDIdentValueChangedEventArgs e)
        {
            var layerProperty = (CompLayerPropertyRDIdent)DataContext;

            // GetKeyAtTime returns null when no key sits on the current frame. KeyFrameIndex then
            // stays -1 in the recorded action.
            var currentKeyFrame = (CustomRDKeyFrame)layerProperty.GetKeyAtTime(LfsRecordController.FrameIndex);
            var keyFrameIndex = -1;
            if (currentKeyFrame != null)
            {
                keyFrameIndex = currentKeyFrame.KeyFrameIndex;
            }

            var rpUserAction = new UserActionKeyFrameRDIdentChanged();
            rpUserAction.LayerIndex = layerProperty.ParentLayer.LayerIndex;
            rpUserAction.PropertyIndex = layerProperty.PropertyIndex;
            rpUserAction.KeyFrameIndex = keyFrameIndex;
            rpUserAction.OldValue = e.OldValue;
            rpUserAction.NewValue = e.NewValue;

            LfsRecordController.RecordUserAction(rpUserAction);
            LfsRecordController.CreateUndoLevel();
        }

        /// <summary>
        /// Builds the editor for one Point3D component. It matches createEditControlDouble, with
        /// two differences: there is no display type, and ValueScaleFactor is 100 when the property
        /// is named Scale and 1 for every other property.
        /// </summary>
        private DoubleValueEditControl createEditControlPoint3D(String bindName)
        {
            var layerProperty = (CompLayerPropertyBase)DataContext;

            DoubleValueEditControl control = new DoubleValueEditControl();
            control.IsEditable = layerProperty.IsEditable;
            control.DataContext = layerProperty;
            control.ValueName = bindName;
            // The factor is set on the control before the binding, so it is already in place when
            // writeLabelValue first draws the value.
            control.ValueScaleFactor = (layerProperty.PropertyName == "Scale") ? 100 : 1;
            control.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            Binding valueBinding = new Binding(bindName);
            valueBinding.Mode = BindingMode.TwoWay;
            valueBinding.Source = (CompLayerPropertyPoint3D)DataContext;
            control.SetBinding(DoubleValueEditControl.ValueProperty, valueBinding);
            //create a binding for has bound property
            Binding hasBoundBinding = new Binding("HasBoundProperty");
            hasBoundBinding.Mode = BindingMode.OneWay;
            hasBoundBinding.Source = (CompLayerPropertyPoint3D)DataContext;
            control.SetBinding(DoubleValueEditControl.HasBoundPropertyProperty, hasBoundBinding);
            control.PropertyChanged += handleValueChange;
            control.DoubleValueChanged += dec_DoubleValueChanged;
            control.writeLabelValue();
            return control;
        }

        /// <summary>
        /// Turns a change in one double control into a delta. For a Point3D the delta goes on the
        /// axis named by the control's ValueName. For a Double it is the plain difference.
        /// </summary>
        private void dec_DoubleValueChanged(object sender, DoubleValueChangedEventArgs e)
        {
            var d = (DoubleValueEditControl)sender;
            var layerProperty = (CompLayerPropertyBase)DataContext;

            //property values differ depending on type
            if (layerProperty.PropertyValueType == LayerPropertyValueTypes.Point3D)
            { 

                //find changed axis
                Vector3D offset;
                CustomPoint3DKeyFrame currentKeyFrame = (CustomPoint3DKeyFrame)layerProperty.GetKeyAtTime(LfsRecordController.FrameIndex);
                if (currentKeyFrame != null)
                {
                    // The axis comes from ValueName: CurrentXValue fills X, CurrentYValue fills Y,
                    // and any other name falls to Z. For example, X edited from 2.0 to 3.5 gives
                    // the offset (1.5, 0, 0).
                    if (d.ValueName == "CurrentXValue")
                    {
                        offset = new Vector3D(e.NewValue - e.OldValue, 0, 0);
                    }
                    else if (d.ValueName == "CurrentYValue")
                    {
                        offset = new Vector3D(0, e.NewValue - e.OldValue, 0);
                    }
                    else
                    {
                        offset = new Vector3D(0, 0, e.NewValue - e.OldValue);
                    }
                }
                else if (d.ValueName == "CurrentXValue")
                {
                    offset = new Vector3D(e.NewValue - e.OldValue, 0, 0);
                }
                else if (d.ValueName == "CurrentYValue")
                {
                    offset = new Vector3D(0, e.NewValue - e.OldValue, 0);
                }
                else
                {
                    offset = new Vector3D(0, 0, e.NewValue - e.OldValue);
                }

                SubmitUserAction(offset);

            }
            else if (layerProperty.PropertyValueType == LayerPropertyValueTypes.Double)
            {
                // A Double property edited from 10 to 7 records an offset of -3.
                SubmitUserAction(e.NewValue - e.OldValue);

            }
        }

        /// <summary>
        /// Records a double edit as a relative offset against the key at the current frame, or
        /// against index -1 when there is none. It then opens an undo level, so each edit can be
        /// undone on its own.
        /// </summary>
        private void SubmitUserAction(double offset)
        {
            var layerProperty = (CompLayerPropertyBase)DataContext;
            int keyFrameIndex = -1;
            CustomKeyFrame currentKeyFrame = layerProperty.GetKeyAtTime(LfsRecordController.FrameIndex);
            if (currentKeyFrame != null)
            {
                keyFrameIndex = currentKeyFrame.KeyFrameIndex;
            }

            UserActionKeyFrameDoubleValueChanged userAction = new UserActionKeyFrameDoubleValueChanged();
            userAction.LayerIndex = layerProperty.ParentLayer.LayerIndex;
            userAction.PropertyIndex = layerProperty.PropertyIndex;
            userAction.KeyFrameIndex = keyFrameIndex;
            // Storing the offset rather than the new value means the action holds only the change.
            // For example, +1.5 recorded from 2.0 means 3.5.
            userAction.ValueOffset = offset;

            LfsRecordController.RecordUserAction(userAction);
            LfsRecordController.CreateUndoLevel();
        }

        /// <summary>
        /// Does the same as the double overload but with a Vector3D offset. Two of its components
        /// are zero, as built in dec_DoubleValueChanged.
        /// </summary>
        private void SubmitUserAction(Vector3D offset)
        {
            var layerProperty = (CompLayerPropertyBase)DataContext;
            int keyFrameIndex = -1;
            CustomKeyFrame currentKeyFrame = layerProperty.GetKeyAtTime(LfsRecordController.FrameIndex);
            if (currentKeyFrame != null)
            {
                keyFrameIndex = currentKeyFrame.KeyFrameIndex;
            }

            UserActionKeyFramePoint3DValueChanged userAction = new UserActionKeyFramePoint3DValueChanged();
            userAction.LayerIndex = layerProperty.ParentLayer.LayerIndex;
            userAction.PropertyIndex = layerProperty.PropertyIndex;
            userAction.KeyFrameIndex = keyFrameIndex;
            userAction.ValueOffset = offset;

            LfsRecordController.RecordUserAction(userAction);
            LfsRecordController.CreateUndoLevel();
        }


        /// <summary>
        /// Runs on every PropertyChanged raised by an edit control. It lets the property update its
        /// current keyframe and then refreshes the parent layer. It records an add-keyframe action
        /// when a key was returned, but opens no undo level itself.
        /// </summary>
        private void handleValueChange(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            var layerProperty = (CompLayerPropertyBase)DataContext;
            // OnCurrentValueChange returns the keyframe it updated, or null. Only a non-null
            // result produces a UserActionAddKeyframe.
            CustomKeyFrame updatedKeyFrame = layerProperty.OnCurrentValueChange();
            if (updatedKeyFrame != null)
            {
                UserActionAddKeyframe userAction = new UserActionAddKeyframe();
                userAction.LayerIndex = updatedKeyFrame.ParentLayer.LayerIndex;
                userAction.PropertyIndex = updatedKeyFrame.ParentProperty.PropertyIndex;
                // DataStructure() is stored instead of the keyframe object, so the action holds
                // the key's data as it was at this moment.
                userAction.KeyFrame = updatedKeyFrame.DataStructure();
                LfsRecordController.RecordUserAction(userAction);
            }

            // The transform matrix is rebuilt before the update flags are set, so whatever reacts
            // to those flags sees the new matrix.
            layerProperty.ParentLayer.SetCurrentTransformMatrix();

            layerProperty.ParentLayer.UpdatedCurrentValues = CompLayerPropertyUpdateTypes.All;
            // The flag is flipped rather than set to true, so its value differs from the previous
            // one on every call, including consecutive ones.
            layerProperty.ParentLayer.DoneUpdatingCurrentValues = !layerProperty.ParentLayer.DoneUpdatingCurrentValues;

            CompLayerPropertyChangedEventArgs propertyChangedEvent = new CompLayerPropertyChangedEventArgs();
            propertyChangedEvent.Sender = this;
            propertyChangedEvent.PropertyType = e.PropertyName;
            // The values were just refreshed above, so the event carries UpdateCurrentValues as
            // false and names the changed member in PropertyType.
            propertyChangedEvent.UpdateCurrentValues = false;

            ServicesFactory.EventService.GetEvent<CompLayerPropertyChangedEvent>().Publish(propertyChangedEvent);
        }

        /// <summary>
        /// Separator placed between Point3D components. IsHitTestVisible is false, so clicks pass
        /// through it to what lies beneath.
        /// </summary>
        private static Label createCommaLabel()
        {
            return new Label()
            {
                Content = " , ",
                Padding = new Thickness(0, 2, 0, 0),
                FontSize = 10,
                Foreground = new SolidColorBrush(Color.FromArgb(255, 237, 170, 5)),
                IsHitTestVisible = false,
            };
        }

        /// <summary>
        /// Unit suffix label, styled the same as the comma label so the two line up, and also
        /// ignored for hit testing.
        /// </summary>
        private static Label createAppendCharLabel(string appendChar)
        {
            return new Label()
            {
                Content = appendChar,
                Padding = new Thickness(0, 2, 0, 0),
                FontSize = 10,
                Foreground = new SolidColorBrush(Color.FromArgb(255, 237, 170, 5)),
                IsHitTestVisible = false,
            };
        }

        /// <summary>
        /// Clicking the property label selects the layer, the property and all of its keyframes.
        /// Holding Left Shift keeps the current selection; without it, everything else in the
        /// project is deselected first.
        /// </summary>
        private void Label_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Marking the event handled stops the click from also reaching parent elements of the
            // row.
            e.Handled = true;

            if (!System.Windows.Input.Keyboard.IsKeyDown(Key.LeftShift))
            {
                LfsRecordController.project.DeselectAll();
            }

            var layerProperty = (CompLayerPropertyBase)DataContext;
            layerProperty.ParentLayer.IsSelected = true;
            layerProperty.IsSelected = true;
            layerProperty.selectAllKeyFrames();
        }

        /// <summary>
        /// Toggles animation for the property. Properties that are not editable or that have a
        /// bound property are ignored. All actions from one click end up under the single undo
        /// level created at the end.
        /// </summary>
        private void IsAnimatedImage_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            var layerProperty = (CompLayerPropertyBase)DataContext;
            if (!layerProperty.IsEditable || layerProperty.HasBoundProperty)
            {
                return;
            }

            if (layerProperty.IsAnimated)
            {
                // Turning animation off records a delete action for each existing keyframe. Only
                // then is IsAnimated cleared and its change recorded.
                foreach (var keyFrame in layerProperty.KeyFrames)
                {
                    UserActionDeleteKeyFrame deleteUserAction = new UserActionDeleteKeyFrame();
                    deleteUserAction.LayerIndex = layerProperty.ParentLayer.LayerIndex;
                    deleteUserAction.PropertyIndex = layerProperty.PropertyIndex;
                    deleteUserAction.KeyFrame = keyFrame.DataStructure();
                    LfsRecordController.RecordUserAction(deleteUserAction);
                }
                layerProperty.IsAnimated = false;
                UserActionPropertyIsAnimatedChanged userAction = new UserActionPropertyIsAnimatedChanged();
                userAction.LayerIndex = layerProperty.ParentLayer.LayerIndex;
                userAction.PropertyIndex = layerProperty.PropertyIndex;
                userAction.IsAnimated = layerProperty.IsAnimated;
                LfsRecordController.RecordUserAction(userAction);
            }
            else
            {
                layerProperty.IsAnimated = true;
                UserActionPropertyIsAnimatedChanged userAction = new UserActionPropertyIsAnimatedChanged();
                userAction.LayerIndex = layerProperty.ParentLayer.LayerIndex;
                userAction.PropertyIndex = layerProperty.PropertyIndex;
                userAction.IsAnimated = layerProperty.IsAnimated;
                LfsRecordController.RecordUserAction(userAction);

                //add a keyframe to service as base value
                var keyFrame = layerProperty.KeyFrames[0];

                UserActionAddKeyframe addKeyFrameUserAction = new UserActionAddKeyframe();
                addKeyFrameUserAction.LayerIndex = keyFrame.ParentLayer.LayerIndex;
                addKeyFrameUserAction.PropertyIndex = keyFrame.ParentProperty.PropertyIndex;
                addKeyFrameUserAction.KeyFrame = keyFrame.DataStructure();
                LfsRecordController.RecordUserAction(addKeyFrameUserAction);
            }

            LfsRecordController.CreateUndoLevel();
        }


        /// <summary>
        /// Jumps to the property's previous key by publishing a frame change. It asks for current
        /// values and the replay position to be updated. It does nothing when there is no earlier
        /// key.
        /// </summary>
        private void KeyWalkerLeftImage_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            var layerProperty = (CompLayerPropertyBase)DataContext;
            if (!layerProperty.HasPreFrames)
            {
                return;
            }

            var newFrameIndex = layerProperty.FrameNumOfPreviousKey();

            FrameIndexChangedEventArgs frameChangedEventArgs = new FrameIndexChangedEventArgs()
            {
                Sender = this,
                NewFrameIndex = newFrameIndex,
                UpdateCurrentValues = true,
                UpdateReplayPosition = true,
            };

            ServicesFactory.EventService.GetEvent<FrameIndexChangedEvent>().Publish(frameChangedEventArgs);
        }

        /// <summary>
        /// Adds a key at the current frame. It does nothing if the property is not editable, has a
        /// bound property, or already has a key on this frame, so a frame never gets a second key
        /// this way.
        /// </summary>
        private void KeyWalkerDotImage_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            var layerProperty = (CompLayerPropertyBase)DataContext;
            if (!layerProperty.IsEditable || layerProperty.HasBoundProperty || layerProperty.HasCurrentFrame )
            {
                return;
            }

            // Deselects everything before the new key is created and selected, so afterwards the
            // new key is the only item selected.
            LfsRecordController.project.DeselectAll();

            var newKeyFrame = layerProperty.SetKeyAtCurrentTime(LfsRecordController.FrameIndex);
            newKeyFrame.IsSelected = true;

            UserActionAddKeyframe userAction = new UserActionAddKeyframe();
            userAction.LayerIndex = newKeyFrame.ParentLayer.LayerIndex;
            userAction.PropertyIndex = newKeyFrame.ParentProperty.PropertyIndex;
            userAction.KeyFrame = newKeyFrame.DataStructure();
            LfsRecordController.RecordUserAction(userAction);
            LfsRecordController.CreateUndoLevel();
        }

        /// <summary>
        /// Mirrors the left walker for the next key. It does nothing when HasPostFrames is false.
        /// </summary>
        private void KeyWalkerRightImage_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            var layerProperty = (CompLayerPropertyBase)DataContext;
            if (!layerProperty.HasPostFrames)
            {
                return;
            }

            var newFrameIndex = layerProperty.FrameNumOfNextKey();

            FrameIndexChangedEventArgs frameChangedEventArgs = new FrameIndexChangedEventArgs()
            {
                Sender = this,
                NewFrameIndex = newFrameIndex,
                UpdateCurrentValues = true,
                UpdateReplayPosition = true,
            };

            ServicesFactory.EventService.GetEvent<FrameIndexChangedEvent>().Publish(frameChangedEventArgs);
        }


        
        /// <summary>
        /// Flips ValueLock on the Point3D property. The two-way image binding then redraws the
        /// lock. No user action or undo level is recorded for this toggle. The handler is only
        /// attached in Loaded when the property has a value lock, so the cast holds there.
        /// </summary>
        private void ValueLockImage_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            var layerProperty = (CompLayerPropertyPoint3D)DataContext;
            layerProperty.ValueLock = !layerProperty.ValueLock;
        }
        
    }
}
