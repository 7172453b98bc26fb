/*
 * A WPF Image that draws a keyframe's glyph on a timeline and lets the user edit that keyframe
 * through a right-click menu. On load it binds its KeyImageType dependency property two-way to the
 * CustomKeyFrame in its DataContext. Each change of that property picks a shared bitmap from
 * BitmapCache. The context menu is built on the first right click. Its check marks are bound
 * one-way to the keyframe's Has... flags, and its option items all go through one relay command.
 * Value edits and option changes compare against a snapshot, record user actions for what differs,
 * create an undo level and publish a CompLayerPropertyChangedEvent so other views refresh.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using LFSRecord2.Events;
using LFSRecord2.Model;
using LFSRecord2.Model.UserActions;
using LFSRecord2.Structures;
using LFSRecord2.View.Converters;
using LFSRecord2.View.Dialogs;
using BitmapCache = LFSRecord2.Structures.BitmapCache;

namespace LFSRecord2.View.TimelineStructures
{
    /// <summary>
    /// Interação lógica para KeyImageControl.xaml
    /// </summary>
    public partial class KeyImageControl : Image
    {
        /// <summary>
        /// The metadata sets only a changed callback, so the default is the enum's default value.
        /// WPF runs the callback only when the effective value actually changes, whether it comes
        /// from code or from the binding to the keyframe.
        /// </summary>
        public static readonly DependencyProperty KeyImageTypeProperty =
            DependencyProperty.Register("KeyImageType", typeof(KeyImageTypes), typeof(KeyImageControl),
            new FrameworkPropertyMetadata(new PropertyChangedCallback(OnKeyImageTypeChanged)));

        /// <summary>
        /// WPF bindings call SetValue directly and skip this wrapper, so any reaction to a new
        /// value must live in OnKeyImageTypeChanged, not in this setter.
        /// </summary>
        public KeyImageTypes KeyImageType
        {
            get { return (KeyImageTypes)GetValue(KeyImageTypeProperty); }
            set
            {
                SetValue(KeyImageTypeProperty, value);
            }
        }

        public KeyImageControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The DataContext must be a CustomKeyFrame. Any other object makes the cast throw, and a
        /// null DataContext fails when its KeyImageType is read below.
        /// </summary>
        private void KeyImage_Loaded(object sender, RoutedEventArgs e)
        {
            CustomKeyFrame keyFrame = (CustomKeyFrame)DataContext;

            Binding b = new Binding("KeyImageType");
            // TwoWay means a KeyImageType set on this control is also written back to the
            // keyframe, and a change on the keyframe reaches this control.
            b.Mode = BindingMode.TwoWay;
            b.Source = keyFrame;
            SetBinding(KeyImageControl.KeyImageTypeProperty, b);

            KeyImageType = keyFrame.KeyImageType;

            // Called explicitly because the changed callback does not run when the keyframe's type
            // equals the property's current value, for example the enum default. Without this call
            // Source would stay empty in that case.
            SetSource();
        }

        /// <summary>
        /// Runs for every change, including those pushed by the keyframe through the binding, so
        /// the glyph follows the model without other code.
        /// </summary>
        private static void OnKeyImageTypeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((KeyImageControl)d).SetSource();
        }

        /// <summary>
        /// Maps each image type to one cached bitmap, so all keyframe controls share the same image
        /// instances. The S-suffixed values have their own bitmaps. A value with no case leaves
        /// Source as it was.
        /// </summary>
        private void SetSource()
        {
            switch (KeyImageType)
            {
                case KeyImageTypes.KFNormal:
                    Source = BitmapCache.KFNormal; break;

                case KeyImageTypes.KFNormalS:
                    Source = BitmapCache.KFNormalS; break;

                case KeyImageTypes.KFEaseIn:
                    Source = BitmapCache.KFEaseIn; break;

                case KeyImageTypes.KFEaseInS:
                    Source = BitmapCache.KFEaseInS; break;

                case KeyImageTypes.KFEaseOut:
                    Source = BitmapCache.KFEaseOut; break;

                case KeyImageTypes.KFEaseOutS:
                    Source = BitmapCache.KFEaseOutS; break;

                case KeyImageTypes.KFEaseInOut:
                    Source = BitmapCache.KFEaseInOut; break;

                case KeyImageTypes.KFEaseInOutS:
                    Source = BitmapCache.KFEaseInOutS; break;

                case KeyImageTypes.KFCannotEase:
                    Source = BitmapCache.KFCannotEase; break;

                case KeyImageTypes.KFCannotEaseS:
                    Source = BitmapCache.KFCannotEaseS; break;

                case KeyImageTypes.KFHold:
                    Source = BitmapCache.KFHold; break;

                case KeyImageTypes.KFHoldS:
                    Source = BitmapCache.KFHoldS; break;

                case KeyImageTypes.KFEaseInHold:
                    Source = BitmapCache.KFEaseInHold; break;

                case KeyImageTypes.KFEaseInHoldS:
                    Source = BitmapCache.KFEaseInHoldS; break;
            }
        }

        /// <summary>
        /// The menu is built only on the first right click. Later clicks reuse it, and its bindings
        /// keep the check marks current.
        /// </summary>
        private void Image_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (ContextMenu == null)
            {
                SetupContextMenu();
            }

            ContextMenu.IsOpen = true;
        }

        /// <summary>
        /// Builds four parts in order: Edit Value, an Easing submenu, an Interpolation submenu only
        /// for Point3D and Double keyframes, then a separator and Toggle Hold. Each option item
        /// sends a KeyFramePropertyTypes value as its command parameter.
        /// </summary>
        public void SetupContextMenu()
        {
            MenuItem item;
            Binding binding;

            ContextMenu cm = new ContextMenu();
            CustomKeyFrame keyFrame = (CustomKeyFrame)DataContext;

            {
                item = new MenuItem();
                item.Header = "Edit Value";
                item.Click += new RoutedEventHandler(EditValueClicked);

                // String and RDIdent keyframes keep the item visible but disabled, so
                // EditValueClicked is not reached for them from this menu.
                if (keyFrame.KeyFrameType == CustomKeyFrameTypes.String || keyFrame.KeyFrameType == CustomKeyFrameTypes.RDIdent)
                {
                    item.IsEnabled = false;
                }

                cm.Items.Add(item);

                item = new MenuItem();
                item.Header = "Easing";

                MenuItem subItem = new MenuItem();
                subItem.Name = "NoEase";
                subItem.Header = "No Ease";
                // IsCheckable stays false, so clicking does not flip the check by itself. The
                // check shows only what the keyframe reports through this one-way binding after
                // the command has changed it.
                binding = new Binding("HasNoEase");
                binding.Mode = BindingMode.OneWay;
                binding.Source = keyFrame;
                subItem.SetBinding(MenuItem.IsCheckedProperty, binding);
                // Every option item shares one command. The parameter tells
                // KeyFrameProperty_ClickedCommandExecute which change to apply.
                subItem.Command = KeyFrameOption_ClickedCommand;
                subItem.CommandParameter = KeyFramePropertyTypes.NoEase;
                item.Items.Add(subItem);

                subItem = new MenuItem();
                subItem.Name = "EaseIn";
                subItem.Header = "Ease In";
                binding = new Binding("HasEaseIn");
                binding.Mode = BindingMode.OneWay;
                binding.Source = keyFrame;
                subItem.SetBinding(MenuItem.IsCheckedProperty, binding);
                subItem.Command = KeyFrameOption_ClickedCommand;
                subItem.CommandParameter = KeyFramePropertyTypes.EaseIn;
                item.Items.Add(subItem);

                subItem = new MenuItem();
                subItem.Name = "EaseOut";
                subItem.Header = "Ease Out";
                binding = new Binding("HasEaseOut");
                binding.Mode = BindingMode.OneWay;
                binding.Source = keyFrame;
                subItem.SetBinding(MenuItem.IsCheckedProperty, binding);
                // A second binding drives IsEnabled from HasHoldValue through BoolInvertConverter,
                // so this item's availability depends on the hold state. Ease In&Out below does
                // the same.
                binding = new Binding("HasHoldValue");
                binding.Mode = BindingMode.OneWay;
                binding.Converter = new BoolInvertConverter();
                binding.Source = keyFrame;
                subItem.SetBinding(MenuItem.IsEnabledProperty, binding);
                subItem.Command = KeyFrameOption_ClickedCommand;
                subItem.CommandParameter = KeyFramePropertyTypes.EaseOut;
                item.Items.Add(subItem);

                subItem = new MenuItem();
                subItem.Name = "EaseInOut";
                // WPF marks access keys with underscores, not ampersands, so the & is shown
                // literally in the header.
                subItem.Header = "Ease In&Out";
                binding = new Binding("HasEaseInOut");
                binding.Mode = BindingMode.OneWay;
                binding.Source = keyFrame;
                subItem.SetBinding(MenuItem.IsCheckedProperty, binding);
                binding = new Binding("HasHoldValue");
                binding.Mode = BindingMode.OneWay;
                binding.Converter = new BoolInvertConverter();
                binding.Source = keyFrame;
                subItem.SetBinding(MenuItem.IsEnabledProperty, binding);
                subItem.Command = KeyFrameOption_ClickedCommand;
                subItem.CommandParameter = KeyFramePropertyTypes.EaseInOut;
                item.Items.Add(subItem);

                cm.Items.Add(item);
            }

            // Only Point3D and Double keyframes get an Interpolation submenu. Every other type
            // goes straight to the separator and Toggle Hold.
            if (keyFrame.KeyFrameType == CustomKeyFrameTypes.Point3D)
            {
                item = new MenuItem();
                item.Header = "Interpolation";

                MenuItem subItem = new MenuItem();
                // Headers read in:out. "Linear:Bezier" sets InterpolationTypeIn to Linear and
                // InterpolationTypeOut to Bezier in the command handler.
                subItem.Header = "Linear:Linear";
                subItem.Name = "LinearLinear";
                binding = new Binding("HasLinearLinear");
                binding.Mode = BindingMode.OneWay;
                binding.Source = keyFrame;
                subItem.SetBinding(MenuItem.IsCheckedProperty, binding);
                subItem.Command = KeyFrameOption_ClickedCommand;
                subItem.CommandParameter = KeyFramePropertyTypes.InterpolationLinearLinear;
                item.Items.Add(subItem);

                subItem = new MenuItem();
                subItem.Header = "Linear:Bezier";
                subItem.Name = "LinearBezier";
                binding = new Binding("HasLinearBezier");
                binding.Mode = BindingMode.OneWay;
                binding.Source = keyFrame;
                subItem.SetBinding(MenuItem.IsCheckedProperty, binding);
                subItem.Command = KeyFrameOption_ClickedCommand;
                subItem.CommandParameter = KeyFramePropertyTypes.InterpolationLinearBezier;
                item.Items.Add(subItem);

                subItem = new MenuItem();
                subItem.Header = "Bezier:Linear";
                subItem.Name = "BezierLinear";
                binding = new Binding("HasBezierLinear");
                binding.Mode = BindingMode.OneWay;
                binding.Source = keyFrame;
                subItem.SetBinding(MenuItem.IsCheckedProperty, binding);
                subItem.Command = KeyFrameOption_ClickedCommand;
                subItem.CommandParameter = KeyFramePropertyTypes.InterpolationBezierLinear;
                item.Items.Add(subItem);

                subItem = new MenuItem();
                subItem.Header = "Bezier:Bezier";
                subItem.Name = "BezierBezier";
                binding = new Binding("HasBezierBezier");
                binding.Mode = BindingMode.OneWay;
                binding.Source = keyFrame;
                subItem.SetBinding(MenuItem.IsCheckedProperty, binding);
                subItem.Command = KeyFrameOption_ClickedCommand;
                subItem.CommandParameter = KeyFramePropertyTypes.InterpolationBezierBezier;
                item.Items.Add(subItem);

                item.Items.Add(new Separator());

                // The command's CanExecute disables this item while the keyframe reports
                // HasLinearLinear.
                subItem = new MenuItem();
                subItem.Header = "Auto Bezier";
                subItem.Name = "AutoBezier";
                binding = new Binding("HasAutoBezier");
                binding.Mode = BindingMode.OneWay;
                binding.Source = keyFrame;
                subItem.SetBinding(MenuItem.IsCheckedProperty, binding);
                subItem.Command = KeyFrameOption_ClickedCommand;
                subItem.CommandParameter = KeyFramePropertyTypes.AutoBezier;
                item.Items.Add(subItem);

                cm.Items.Add(item);
            }
            else if (keyFrame.KeyFrameType == CustomKeyFrameTypes.Double)
            {
                item = new MenuItem();
                item.Header = "Interpolation";

                // Both Double options change only InterpolationTypeOut. Add Elapsed also clears
                // the Hold option.
                MenuItem subItem = new MenuItem();
                subItem.Header = "Linear";
                subItem.Name = "Linear";
                binding = new Binding("HasLinearInterpolation");
                binding.Mode = BindingMode.OneWay;
                binding.Source = keyFrame;
                subItem.SetBinding(MenuItem.IsCheckedProperty, binding);
                subItem.Command = KeyFrameOption_ClickedCommand;
                subItem.CommandParameter = KeyFramePropertyTypes.InterpolationLinear;
                item.Items.Add(subItem);

                subItem = new MenuItem();
                subItem.Header = "Add Elapsed Time";
                subItem.Name = "AddElapsed";
                binding = new Binding("HasAddElapsedInterpolation");
                binding.Mode = BindingMode.OneWay;
                binding.Source = keyFrame;
                subItem.SetBinding(MenuItem.IsCheckedProperty, binding);
                subItem.Command = KeyFrameOption_ClickedCommand;
                subItem.CommandParameter = KeyFramePropertyTypes.InterpolationAddElapsed;
                item.Items.Add(subItem);

                cm.Items.Add(item);
            }
            cm.Items.Add(new Separator());

            // Toggle Hold is checked from HasHoldValue. Its IsEnabled comes from
            // HasAddElapsedInterpolation through BoolInvertConverter, which matches the command
            // handler clearing Hold when Add Elapsed is chosen.
            item = new MenuItem();
            item.Header = "Toggle Hold";
            item.Name = "ToggleHold";
            binding = new Binding("HasHoldValue");
            binding.Mode = BindingMode.OneWay;
            binding.Source = keyFrame;
            item.SetBinding(MenuItem.IsCheckedProperty, binding);

            binding = new Binding("HasAddElapsedInterpolation");
            binding.Mode = BindingMode.OneWay;
            binding.Converter = new BoolInvertConverter();
            binding.Source = keyFrame;
            item.SetBinding(MenuItem.IsEnabledProperty, binding);

            item.Command = KeyFrameOption_ClickedCommand;
            item.CommandParameter = KeyFramePropertyTypes.Hold;
            cm.Items.Add(item);

            // Once this is assigned, the right-click handler no longer rebuilds the menu.
            ContextMenu = cm;
        }

        /// <summary>
        /// Edits the keyframe's value in a modal dialog owned by the main window. Marking the click
        /// handled stops the routed event from going further up the tree.
        /// </summary>
        private void EditValueClicked(object sender, RoutedEventArgs e)
        {
            e.Handled = true;

            CustomKeyFrame keyFrame = (CustomKeyFrame)DataContext;

            if (keyFrame.KeyFrameType == CustomKeyFrameTypes.Double)
            {
                CustomDoubleKeyFrame doubleKeyFrame = (CustomDoubleKeyFrame)keyFrame;
                double oldValue = doubleKeyFrame.Value;
                // The dialog's DataContext is the keyframe itself, so edits change its Value
                // directly while the dialog is open. That is why oldValue is kept.
                EditDoubleValueDialogBox valueBox = new EditDoubleValueDialogBox();
                valueBox.DataContext = doubleKeyFrame;
                valueBox.Owner = Application.Current.MainWindow;
                valueBox.ShowDialog();
                if (valueBox.DialogResult == true)
                {
                    // Published on every OK, even when the value ended up unchanged.
                    ServicesFactory.EventService.GetEvent<CompLayerPropertyChangedEvent>().Publish(new CompLayerPropertyChangedEventArgs()
                    { Sender = this, PropertyType = "Value", UpdateCurrentValues = true });

                    // A change is recorded as an offset from the old value: old 2.0 edited to 5.0
                    // gives ValueOffset 3.0. An undo level is created only when the value differs.
                    if (oldValue != doubleKeyFrame.Value)
                    {
                        LfsRecordController.RecordUserAction(new UserActionKeyFrameDoubleValueChanged()
                        { LayerIndex = keyFrame.ParentLayer.LayerIndex, PropertyIndex = keyFrame.ParentProperty.PropertyIndex, 
                            KeyFrameIndex = keyFrame.KeyFrameIndex, ValueOffset = doubleKeyFrame.Value - oldValue });

                        LfsRecordController.CreateUndoLevel();
                    }
                }
                else
                {
                    // Cancel puts the snapshot back, undoing any edits the dialog made directly to
                    // the keyframe.
                    doubleKeyFrame.Value = oldValue;
                }
            }
            else if (keyFrame.KeyFrameType != CustomKeyFrameTypes.String)
            {
                // Any type other than Double and String is cast to CustomPoint3DKeyFrame here.
                CustomPoint3DKeyFrame point3DKeyFrame = (CustomPoint3DKeyFrame)keyFrame;
                // The coordinates are copied into a separate template, so the keyframe stays
                // untouched until OK and Cancel needs no restore.
                EditPoint3DDataTemplate point3DDataTemplate = new EditPoint3DDataTemplate();
                point3DDataTemplate.xValue = point3DKeyFrame.xValue;
                point3DDataTemplate.yValue = point3DKeyFrame.yValue;
                point3DDataTemplate.zValue = point3DKeyFrame.zValue;

                EditPoint3DValueDialogBox valueBox = new EditPoint3DValueDialogBox();
                valueBox.DataContext = point3DDataTemplate;
                valueBox.Owner = Application.Current.MainWindow;
                valueBox.ShowDialog();
                if (valueBox.DialogResult == true)
                {
                    // The value counts as changed if any one of X, Y or Z differs from the edited
                    // coordinates.
                    if (point3DKeyFrame.Value.X != point3DDataTemplate.xValue ||
                        point3DKeyFrame.Value.Y != point3DDataTemplate.yValue ||
                        point3DKeyFrame.Value.Z != point3DDataTemplate.zValue)
                    {
                        LfsRecordController.RecordUserAction(new UserActionKeyFramePoint3DValueChanged()
                        { LayerIndex = keyFrame.ParentLayer.LayerIndex, PropertyIndex = keyFrame.ParentProperty.PropertyIndex, 
                            KeyFrameIndex = keyFrame.KeyFrameIndex, ValueOffset = new Vector3D(point3DDataTemplate.xValue - point3DKeyFrame.Value.X, 
                                                                                               point3DDataTemplate.yValue - point3DKeyFrame.Value.Y, 
                                                                                               point3DDataTemplate.zValue - point3DKeyFrame.Value.Z) });

                        point3DKeyFrame.Value = new Point3D(point3DDataTemplate.xValue, point3DDataTemplate.yValue, point3DDataTemplate.zValue);

                        LfsRecordController.CreateUndoLevel();
                    }

                    // Raised on every OK, changed or not, before the property-changed event is
                    // published.
                    keyFrame.OnPropertyChanged("ReCacheDummyWithAutoBezierCore");

                    ServicesFactory.EventService.GetEvent<CompLayerPropertyChangedEvent>().Publish(new CompLayerPropertyChangedEventArgs()
                    { Sender = this, PropertyType = "Value", UpdateCurrentValues = true });

                }
            }
        }

        /// <summary>
        /// Built once on first access. All menu items share this instance and its can-execute
        /// check.
        /// </summary>
        private ICommand _keyFrameOption_ClickedCommand;
        public ICommand KeyFrameOption_ClickedCommand
        {
            get
            {
                if (_keyFrameOption_ClickedCommand == null)
                {
                    _keyFrameOption_ClickedCommand =
                        new RelayCommand(param => this.KeyFrameProperty_ClickedCommandExecute(param), param => this.KeyFrameProperty_ClickedCommandCanExecute(param));
                }

                return _keyFrameOption_ClickedCommand;
            }
        }
        /// <summary>
        /// Returns true for a null parameter or a DataContext that is not a CustomKeyFrame.
        /// AutoBezier is the only option it can disable, and only while the keyframe reports
        /// HasLinearLinear.
        /// </summary>
        private bool KeyFrameProperty_ClickedCommandCanExecute(object param)
        {
            if (param == null || !(DataContext is CustomKeyFrame))
            {
                return true;
            }

            CustomKeyFrame keyFrame = (CustomKeyFrame)DataContext;
            KeyFramePropertyTypes optionType = (KeyFramePropertyTypes)param;

            if (optionType == KeyFramePropertyTypes.AutoBezier)
            {
                if (!keyFrame.HasLinearLinear)
                {
                    return true;
                }

                return false;
            }

            return true;
        }
        /// <summary>
        /// Snapshots options, both interpolation types and both ease values, then applies the
        /// chosen change. Each of the three groups is compared with its snapshot, and one user
        /// action is recorded per group that differs, so a single click records up to three.
        /// CreateUndoLevel then runs even when nothing differed.
        /// </summary>
        private void KeyFrameProperty_ClickedCommandExecute(object optionType)
        {
            CustomKeyFrame keyFrame = (CustomKeyFrame)DataContext;

            CustomKeyFrameOptions oldKeyFrameOptions = keyFrame.Options;
            KeyFrameInterpolationTypes oldIntIn = keyFrame.InterpolationTypeIn;
            KeyFrameInterpolationTypes oldIntOut = keyFrame.InterpolationTypeOut;
            double oldEaseIn = keyFrame.EaseInValue;
            double oldEaseOut = keyFrame.EaseOutValue;
            KeyFramePropertyTypes action = (KeyFramePropertyTypes)optionType;

            switch (action)
            {
                // Ease choices set both sides at once. A side is either CustomDoubleEase.NoEase or
                // 0d. Ease In, for example, sets in to 0d and out to NoEase.
                case KeyFramePropertyTypes.NoEase:
                    {
                        keyFrame.EaseInValue = CustomDoubleEase.NoEase;
                        keyFrame.EaseOutValue = CustomDoubleEase.NoEase;
                    }
                    break;
                case KeyFramePropertyTypes.EaseIn:
                    {
                        keyFrame.EaseInValue = 0d;
                        keyFrame.EaseOutValue = CustomDoubleEase.NoEase;
                    }
                    break;
                case KeyFramePropertyTypes.EaseOut:
                    {
                        keyFrame.EaseInValue = CustomDoubleEase.NoEase;
                        keyFrame.EaseOutValue = 0d;
                    }
                    break;
                case KeyFramePropertyTypes.EaseInOut:
                    {
                        keyFrame.EaseInValue = 0d;
                        keyFrame.EaseOutValue = 0d;
                    }
                    break;
                case KeyFramePropertyTypes.InterpolationLinearLinear:
                    {
                        // The chained assignment sets InterpolationTypeOut first, then
                        // InterpolationTypeIn, to the same value.
                        keyFrame.InterpolationTypeIn = keyFrame.InterpolationTypeOut = KeyFrameInterpolationTypes.Linear;
                    }
                    break;
                case KeyFramePropertyTypes.InterpolationLinearBezier:
                    {
                        keyFrame.InterpolationTypeIn = KeyFrameInterpolationTypes.Linear;
                        keyFrame.InterpolationTypeOut = KeyFrameInterpolationTypes.Bezier;
                    }
                    break;
                case KeyFramePropertyTypes.InterpolationBezierLinear:
                    {
                        keyFrame.InterpolationTypeIn = KeyFrameInterpolationTypes.Bezier;
                        keyFrame.InterpolationTypeOut = KeyFrameInterpolationTypes.Linear;
                    }
                    break;
                case KeyFramePropertyTypes.InterpolationBezierBezier:
                    {
                        keyFrame.InterpolationTypeIn = keyFrame.InterpolationTypeOut = KeyFrameInterpolationTypes.Bezier;
                    }
                    break;

                case KeyFramePropertyTypes.AutoBezier:
                    {
                        // XOR toggles the flag: set becomes clear, clear becomes set. Other option
                        // bits are kept. Hold below works the same way.
                        keyFrame.Options ^= CustomKeyFrameOptions.AutoBezier;
                    }
                    break;
                case KeyFramePropertyTypes.Hold:
                    {
                        keyFrame.Options ^= CustomKeyFrameOptions.Hold;
                    }
                    break;
                // Only the out side is set, and InterpolationTypeIn stays as it was.
                case KeyFramePropertyTypes.InterpolationLinear:
                    {
                        keyFrame.InterpolationTypeOut = KeyFrameInterpolationTypes.Linear;
                    }
                    break;
                case KeyFramePropertyTypes.InterpolationAddElapsed:
                    {
                        keyFrame.InterpolationTypeOut = KeyFrameInterpolationTypes.AddElapsed;
                        // Clearing Hold here keeps Add Elapsed and Hold from being on together.
                        // This matches Toggle Hold being disabled while Add Elapsed is active. A
                        // keyframe with Hold set loses that bit and records an options change.
                        keyFrame.Options &= ~CustomKeyFrameOptions.Hold;
                    }
                    break;
            }

            // Recorded with both old and new option flags, so the action carries the complete
            // before-and-after state.
            if (keyFrame.Options != oldKeyFrameOptions)
            {
                LfsRecordController.RecordUserAction(new UserActionKeyFrameOptionChanged()
                        { LayerIndex = keyFrame.ParentLayer.LayerIndex, PropertyIndex = keyFrame.ParentProperty.PropertyIndex, 
                            KeyFrameIndex = keyFrame.KeyFrameIndex, OldOptions = oldKeyFrameOptions, NewOptions = keyFrame.Options });
            }

            // Either ease side changing records one action that carries both sides' old and new
            // values.
            if (keyFrame.EaseInValue != oldEaseIn || keyFrame.EaseOutValue != oldEaseOut)
            {
                LfsRecordController.RecordUserAction(new UserActionKeyFrameEaseChanged()
                { LayerIndex = keyFrame.ParentLayer.LayerIndex, PropertyIndex = keyFrame.ParentProperty.PropertyIndex,
                KeyFrameIndex = keyFrame.KeyFrameIndex, OldEaseIn = oldEaseIn, NewEaseIn = keyFrame.EaseInValue,
                OldEaseOut = oldEaseOut, NewEaseOut = keyFrame.EaseOutValue });
            }

            if (keyFrame.InterpolationTypeIn != oldIntIn || keyFrame.InterpolationTypeOut != oldIntOut)
            {
                LfsRecordController.RecordUserAction(new UserActionKeyFrameInterpolationChanged()
                { LayerIndex = keyFrame.ParentLayer.LayerIndex, PropertyIndex = keyFrame.ParentProperty.PropertyIndex,
                KeyFrameIndex = keyFrame.KeyFrameIndex, OldIntIn = oldIntIn, NewIntIn = keyFrame.InterpolationTypeIn,
                OldIntOut = oldIntOut, NewIntOut = keyFrame.InterpolationTypeOut });
            }

            // Every action recorded above falls into this one undo level.
            LfsRecordController.CreateUndoLevel();

            // Published with PropertyType "KeyFrameOptions" after every command, even when nothing
            // changed.
            ServicesFactory.EventService.GetEvent<CompLayerPropertyChangedEvent>().Publish(new CompLayerPropertyChangedEventArgs()
            { Sender = this, PropertyType = "KeyFrameOptions", UpdateCurrentValues = true });
        }
    }
}
