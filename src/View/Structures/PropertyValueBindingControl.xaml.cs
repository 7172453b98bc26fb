/*
 * Provides a grid that binds a layer property's value to another property of the same value type,
 * chosen from a context menu that is rebuilt on each left click. A click copies each layer's
 * index, type, name and property list from the controller's project into LayerInfoObject and
 * PropertyInfoObject arrays, and ShowContextMenu builds the menu from that copy. Picking an item
 * runs a command that sets or clears the binding, refreshes the owning layer, records a user
 * action, creates an undo level and publishes a property changed event. The tooltip follows the
 * binding through the DataContext's PropertyChanged, which is hooked on load and unhooked on
 * unload.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace LFSRecord2.View.Structures
{
    public partial class PropertyValueBindingControl : Grid
    {
        /// <summary>
        /// Filled on each left click and read by ShowContextMenu, so the menu shows the layers as
        /// they were at that click.
        /// </summary>
        private int NumLayers;
        private LayerInfoObject[] LayersInfo;

        /// <summary>
        /// ValueBinding_ClickedCommand as ICommand.
        /// </summary>
        private RelayCommand _valueBinding_ClickedCommand;

        /// <summary>
        /// IgnoreParenting_ClickedCommand as ICommand.
        /// </summary>
        private RelayCommand _ignoreParenting_ClickedCommand;

        public PropertyValueBindingControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The DataContext must be a CompLayerPropertyBase, or the cast throws; subscribing keeps
        /// the tooltip in step with later binding changes.
        /// </summary>
        void Grid_Loaded(object sender, RoutedEventArgs e)
        {
            ((Model.CompLayerPropertyBase)this.DataContext).PropertyChanged += new PropertyChangedEventHandler(PropertyValueBindingControl_PropertyChanged);
            SetToolTip();
        }

        void Grid_Unloaded(object sender, RoutedEventArgs e)
        {
            ((Model.CompLayerPropertyBase)this.DataContext).PropertyChanged -= new PropertyChangedEventHandler(PropertyValueBindingControl_PropertyChanged);
        }

        void PropertyValueBindingControl_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            SetToolTip();
        }

        private void SetToolTip()
        {
            Model.CompLayerPropertyBase prop = (Model.CompLayerPropertyBase)this.DataContext;

            if (prop.HasBoundProperty)
            {
                // Gives text such as "Bound to property 'Position' on layer 'Camera'", read
                // through the bound property's parent layer.
                this.ToolTip = "Bound to property '" + prop.BoundProperty.PropertyName + "' on layer '" + prop.BoundProperty.ParentLayer.LayerName + "'";
            }
            else
            {
                this.ToolTip = "No Property Binding";
            }
        }

        private void Grid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Marking the click handled keeps it from bubbling to parent elements.
            e.Handled = true;

            NumLayers = Model.LFSRecordController.project.Layers.Count;
            LayersInfo = new LayerInfoObject[NumLayers];

            for (int i = 0; i < NumLayers; i++)
            {
                // Both parent indices are passed as -1, and the struct allocates a Properties
                // array with one slot per layer property, filled by the inner loop.
                LayersInfo[i] = new LayerInfoObject(i,
                                                    -1,
                                                    Model.LFSRecordController.project.Layers[i].LayerType,
                                                    Model.LFSRecordController.project.Layers[i].LayerName,
                                                    Model.LFSRecordController.project.Layers[i].Properties.Count,
                                                    -1);

                for (int j = 0; j < Model.LFSRecordController.project.Layers[i].Properties.Count; j++)
                {
                    LayersInfo[i].Properties[j] = new PropertyInfoObject(j,
                                                                        Model.LFSRecordController.project.Layers[i].Properties[j].PropertyValueType,
                                                                        Model.LFSRecordController.project.Layers[i].Properties[j].PropertyName);
                }
            }

            // Drops any previous menu before a new one is built.
            this.ContextMenu = null;
            ShowContextMenu();
        }

        private void ShowContextMenu()
        {
            Model.CompLayerPropertyBase prop = (Model.CompLayerPropertyBase)this.DataContext;

            ContextMenu menu = new ContextMenu();

            for (int i = 0; i < NumLayers; i++)
            {
                MenuItem mi = new MenuItem();
                mi.Header = LayersInfo[i].LayerName;

                // Puts a check mark on the layer that holds the current binding.
                if (prop.BindingPropertyIndex.LayerIndex == i)
                {
                    mi.IsChecked = true;
                }

                for (int j = 0; j < LayersInfo[i].NumProperties; j++)
                {
                    MenuItem smi = new MenuItem();
                    smi.Header = LayersInfo[i].Properties[j].PropertyName;

                    // Disables the property's own entry, matched by its layer index and property
                    // index, and every property of another value type, so a property can only bind
                    // to a different property with a matching type.
                    if ((i == prop.ParentLayer.LayerIndex && j == prop.PropertyIndex) ||
                        LayersInfo[i].Properties[j].PropertyType != prop.PropertyValueType)
                    {
                        smi.IsEnabled = false;
                    }
                    else
                    {
                        if (prop.BindingPropertyIndex.LayerIndex == i && prop.BindingPropertyIndex.PropertyIndex == j)
                        {
                            smi.IsChecked = true;
                        }

                        smi.Command = ValueBinding_ClickedCommand;
                        // The indices are narrowed to the short and sbyte that LayerPropIndex
                        // holds, and this value reaches ValueBinding_ClickedCommandExecute as its
                        // parameter.
                        smi.CommandParameter = new Model.LayerPropIndex() { LayerIndex = (short)i, PropertyIndex = (sbyte)j };
                    }

                    mi.Items.Add(smi);
                }

                menu.Items.Add(mi);
            }

            // Only a property named exactly "Look At" gets the ignore parenting toggle; its check
            // mark is bound one way to BoundPropertyIgnoreParent, so the command flips the value
            // and the binding shows the result.
            if (prop.PropertyName == "Look At")
            {
                menu.Items.Add(new Separator());

                MenuItem mi = new MenuItem();
                mi.Header = "Ignore parenting";

                Binding binding = new Binding("BoundPropertyIgnoreParent");
                binding.Mode = BindingMode.OneWay;
                binding.Source = prop;
                mi.SetBinding(MenuItem.IsCheckedProperty, binding);

                mi.Command = IgnoreParenting_ClickedCommand;
                mi.CommandParameter = null;

                menu.Items.Add(mi);
            }

            // "No binding" passes null, which the execute handler treats as clearing the binding;
            // CanExecute disables it when nothing is bound.
            menu.Items.Add(new Separator());
            MenuItem mi2 = new MenuItem();
            mi2.Header = "No binding";
            mi2.Command = ValueBinding_ClickedCommand;
            mi2.CommandParameter = null;
            menu.Items.Add(mi2);

            this.ContextMenu = menu;
            // Once the menu unloads, ContextMenu is cleared again, so each left click builds a
            // fresh menu.
            this.ContextMenu.Unloaded += new RoutedEventHandler(ContextMenu_Unloaded);
            // Opens the menu straight away on the left click.
            this.ContextMenu.IsOpen = true;
        }

        /// <summary>
        /// Gets the ValueBinding_ClickedCommand.
        /// </summary>
        public ICommand ValueBinding_ClickedCommand
        {
            get
            {
                // The command is created on first access and reused after that.
                if (_valueBinding_ClickedCommand == null)
                {
                    _valueBinding_ClickedCommand = new RelayCommand(
                        param => ValueBinding_ClickedCommandExecute(param),
                        param => ValueBinding_ClickedCommandCanExecute(param)
                    );
                }

                return _valueBinding_ClickedCommand;
            }
        }

        private void ValueBinding_ClickedCommandExecute(object param)
        {
            Model.CompLayerPropertyBase prop = (Model.CompLayerPropertyBase)this.DataContext;
            // Taken before BoundProperty changes so that it can be compared with the index read
            // afterwards.
            Model.LayerPropIndex origIndex = prop.BindingPropertyIndex;

            if (param == null)
            {
                prop.BoundProperty = null;

                // Only the cleared case sets the tooltip here.
                this.ToolTip = "No Property Binding";
            }
            else
            {
                prop.BoundProperty = Model.LFSRecordController.project.GetProperty((Model.LayerPropIndex)param);
            }

            // Recomputes the layer's transform for the new binding; UpdatedCurrentValues is set to
            // All, and DoneUpdatingCurrentValues is inverted rather than assigned, so its value
            // changes whatever it was before.
            prop.ParentLayer.SetCurrentTransformMatrix();
            prop.ParentLayer.UpdatedCurrentValues = Model.CompLayerPropertyUpdateTypes.All;
            prop.ParentLayer.DoneUpdatingCurrentValues = !(prop.ParentLayer.DoneUpdatingCurrentValues);

            Model.LayerPropIndex newIndex = prop.BindingPropertyIndex;

            // A user action is recorded only when the layer or property index changed, so picking
            // the item that is already bound records nothing, but an undo level is still created
            // below.
            if (origIndex.LayerIndex != newIndex.LayerIndex ||
                origIndex.PropertyIndex != newIndex.PropertyIndex)
            {
                Model.LFSRecordController.RecordUserAction(new Model.UserActions.UserActionPropertyBindingChanged()
                {
                    LayerIndex = prop.ParentLayer.LayerIndex,
                    PropertyIndex = prop.PropertyIndex,
                    oldBinding = origIndex,
                    newBinding = newIndex
                });
            }

            Model.LFSRecordController.CreateUndoLevel();

            // Publishes a "Value" change with this control as sender and UpdateCurrentValues set.
            Events.ServicesFactory.EventService.GetEvent<Events.CompLayerPropertyChangedEvent>().Publish(new Events.CompLayerPropertyChangedEventArgs()
            {
                Sender = this,
                PropertyType = "Value",
                UpdateCurrentValues = true
            });
        }

        private bool ValueBinding_ClickedCommandCanExecute(object param)
        {
            Model.CompLayerPropertyBase prop = (Model.CompLayerPropertyBase)this.DataContext;
            // Enabled for any concrete target, and for a null parameter ("No binding") only while
            // a binding exists.
            return (param != null || prop.HasBoundProperty);
        }

        /// <summary>
        /// Gets the IgnoreParenting_ClickedCommand.
        /// </summary>
        public ICommand IgnoreParenting_ClickedCommand
        {
            get
            {
                if (_ignoreParenting_ClickedCommand == null)
                {
                    _ignoreParenting_ClickedCommand = new RelayCommand(
                        param => IgnoreParenting_ClickedCommandExecute()
                    );
                }

                return _ignoreParenting_ClickedCommand;
            }
        }

        /// <summary>
        /// Flips the ignore parenting flag, refreshes the layer in the same way as a rebinding, and
        /// records the new flag value before creating an undo level and publishing the change.
        /// </summary>
        private void IgnoreParenting_ClickedCommandExecute()
        {
            Model.CompLayerPropertyBase prop = (Model.CompLayerPropertyBase)this.DataContext;

            prop.BoundPropertyIgnoreParent = !prop.BoundPropertyIgnoreParent;

            prop.ParentLayer.SetCurrentTransformMatrix();
            prop.ParentLayer.UpdatedCurrentValues = Model.CompLayerPropertyUpdateTypes.All;
            prop.ParentLayer.DoneUpdatingCurrentValues = !(prop.ParentLayer.DoneUpdatingCurrentValues);

            Model.LFSRecordController.RecordUserAction(new Model.UserActions.UserActionPropertyBindingIgnoreParentingChanged()
            {
                LayerIndex = prop.ParentLayer.LayerIndex,
                PropertyIndex = prop.PropertyIndex,
                Ignore = prop.BoundPropertyIgnoreParent
            });

            Model.LFSRecordController.CreateUndoLevel();

            Events.ServicesFactory.EventService.GetEvent<Events.CompLayerPropertyChangedEvent>().Publish(new Events.CompLayerPropertyChangedEventArgs()
            {
                Sender = this,
                PropertyType = "Value",
                UpdateCurrentValues = true
            });
        }

        private void ContextMenu_Unloaded(object sender, RoutedEventArgs e)
        {
            this.ContextMenu = null;
        }

        private void Grid_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Marks the right button press handled so it doesn't bubble to parent elements.
            e.Handled = true;
        }
    }

    /// <summary>
    /// Copy of one layer taken at click time for menu building; ParentIndex and ParentLayerIndex
    /// are given -1 by the click handler.
    /// </summary>
    struct LayerInfoObject
    {
        public int LayerIndex;
        public int ParentIndex;
        public int ParentLayerIndex;
        public Model.CompLayerTypes LayerType;
        public string LayerName;
        public int NumProperties;
        public PropertyInfoObject[] Properties;

        public LayerInfoObject(int layerIndex, int parentIndex, Model.CompLayerTypes layerType, string layerName, int numProperties, int parentLayerIndex)
        {
            LayerIndex = layerIndex;
            ParentIndex = parentIndex;
            ParentLayerIndex = parentLayerIndex;
            LayerType = layerType;
            LayerName = layerName;
            NumProperties = numProperties;
            // Sized from numProperties; the slots hold default values until the caller fills them.
            Properties = new PropertyInfoObject[NumProperties];
        }
    }

    struct PropertyInfoObject
    {
        public int PropertyIndex;
        public Model.LayerPropertyValueTypes PropertyType;
        public string PropertyName;
        public Model.LayerPropIndex BindingPropIndex;

        public PropertyInfoObject(int propertyIndex, Model.LayerPropertyValueTypes propertyType, string propertyName)
        {
            PropertyIndex = propertyIndex;
            PropertyType = propertyType;
            PropertyName = propertyName;
            BindingPropIndex = new Model.LayerPropIndex();
        }
    }
}
