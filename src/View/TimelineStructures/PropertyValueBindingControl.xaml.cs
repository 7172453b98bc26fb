/*
 * Lets the user pick which property of which layer drives the value of the property in its
 * DataContext, which must be a CompLayerPropertyBase. A left click copies every project layer's
 * name and properties into a snapshot, then builds a context menu from it. Each layer becomes a
 * submenu. Properties of a different value type, or ones whose binding chain leads back to this
 * property, are disabled. Choosing an entry runs a command that changes the binding, refreshes the
 * owning layer's current values, records a user action, creates an undo level and publishes a
 * change event. The tooltip follows the binding through a PropertyChanged subscription that lasts
 * from Loaded to Unloaded.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LFSRecord2.Model;

namespace LFSRecord2.View.TimelineStructures { 
    /// <summary>
    /// Interaction logic for PropertyValueBindingControl.xaml
    /// </summary>
    public partial class PropertyValueBindingControl : Grid, System.Windows.Markup.IComponentConnector {
        #region CONTEXT MENU RELATED
        /// <summary>
        /// NumLayers and LayersInfo are filled by the left-click handler just before
        /// ShowContextMenu reads them, so the menu always matches the project at the moment of the
        /// click.
        /// </summary>
        private int NumLayers;
        private LayerInfoObject[] LayersInfo;
        /// <summary>
        /// Both commands are created on first access and then reused; see the property getters
        /// below.
        /// </summary>
        private RelayCommand _valueBinding_ClickedCommand;
        private RelayCommand _ignoreParenting_ClickedCommand;

        #region CONSTRUCTORS
        public PropertyValueBindingControl() {
            InitializeComponent();
        }
        #endregion

        #region EVENT HANDLERS
        /// <summary>
        /// Subscribing here and unsubscribing in Grid_Unloaded ties the tooltip refresh to the
        /// control's time on screen; the cast assumes the DataContext is already set when Loaded
        /// fires.
        /// </summary>
        private void Grid_Loaded(object sender, RoutedEventArgs e) {
            ((CompLayerPropertyBase)this.DataContext).PropertyChanged +=new System.ComponentModel.PropertyChangedEventHandler(PropertyValueBindingControl_PropertyChanged);
            SetToolTip();
        }
        /// <summary>
        /// A new delegate for the same instance and method equals the one added in Grid_Loaded, so
        /// this removes it; without it the property would keep a reference to this control after it
        /// leaves the tree.
        /// </summary>
        private void Grid_Unloaded(object sender, RoutedEventArgs e) {
            ((CompLayerPropertyBase)this.DataContext).PropertyChanged -= new System.ComponentModel.PropertyChangedEventHandler(PropertyValueBindingControl_PropertyChanged);
        }
        /// <summary>
        /// Every property change refreshes the tooltip, not only changes to the binding, which
        /// keeps the handler simple.
        /// </summary>
        private void PropertyValueBindingControl_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e) {
            SetToolTip();
        }
        private void SetToolTip() {
            CompLayerPropertyBase LayerProp = (CompLayerPropertyBase)this.DataContext;
            if (LayerProp.HasBoundProperty) {
                // For example, a binding to "Position" on layer "Car 1" reads: Bound to property
                // 'Position' on layer 'Car 1'.
                this.ToolTip = "Bound to property '" + LayerProp.BoundProperty.PropertyName + "' on layer '" + LayerProp.BoundProperty.ParentLayer.LayerName + "'";
            }
            else {
                this.ToolTip = "No Property Binding";
            }
        }
        private void Grid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            // Marking the click handled stops it from reaching parent elements.
            e.Handled = true;
            this.NumLayers = LfsRecordController.project.Layers.Count;
            this.LayersInfo = new LayerInfoObject[this.NumLayers];
            for (int i = 0; i < this.NumLayers; i++) {
                // Both parent arguments are passed as -1; the constructor sizes Properties to the
                // property count and the inner loop fills each slot.
                this.LayersInfo[i] = new LayerInfoObject(i, -1, LfsRecordController.project.Layers[i].LayerType, LfsRecordController.project.Layers[i].LayerName, 
                    LfsRecordController.project.Layers[i].Properties.Count, -1);
                for (int j = 0; j < LfsRecordController.project.Layers[i].Properties.Count; j++) {
                    this.LayersInfo[i].Properties[j] = new PropertyInfoObject(j, LfsRecordController.project.Layers[i].Properties[j].PropertyValueType, LfsRecordController.project.Layers[i].Properties[j].PropertyName);
                }
            }
            // Dropping the old menu first means the one built next fully replaces it.
            this.ContextMenu = null;
            this.ShowContextMenu();
        }

        private void ShowContextMenu() {
            CompLayerPropertyBase LayerProp = (CompLayerPropertyBase)this.DataContext;
            MenuItem ToolStripMenu, PropertyToolStripMenu;
            ContextMenu myContextMenu = new ContextMenu();
            for (int i = 0; i < NumLayers; i++) {
                ToolStripMenu = new MenuItem();
                ToolStripMenu.Header = LayersInfo[i].LayerName;
                // The layer item is checked when the current binding points into that layer, so
                // the user can see where the binding lies without opening every submenu.
                if (LayerProp.BindingPropertyIndex.LayerIndex == i) {
                    ToolStripMenu.IsChecked = true;
                }

                for (int j = 0; j < LayersInfo[i].NumProperties; j++) {
                    PropertyToolStripMenu = new MenuItem();
                    PropertyToolStripMenu.Header = LayersInfo[i].Properties[j].PropertyName;
                    // not the property itself, nor one whose binding leads back to it (the values would go round forever)
                    CompLayerPropertyBase BoundProp = LfsRecordController.project.Layers[i].Properties[j];
                    while (BoundProp != null && BoundProp != LayerProp) BoundProp = BoundProp.BoundProperty;
                    // The loop above walks the candidate's BoundProperty chain and stops at null
                    // or at this property. Reaching this property means a cycle; the candidate
                    // being this property itself counts too. For example, if A is bound to B and
                    // we are editing B, candidate A leads A to B and is disabled. A mismatched
                    // value type also disables the entry.
                    if (BoundProp == LayerProp || LayersInfo[i].Properties[j].PropertyType != LayerProp.PropertyValueType) {
                        PropertyToolStripMenu.IsEnabled = false;
                    }
                    else {
                        if (LayerProp.BindingPropertyIndex.LayerIndex == i && LayerProp.BindingPropertyIndex.PropertyIndex == j) {
                            PropertyToolStripMenu.IsChecked = true;
                        }
                        PropertyToolStripMenu.Command = ValueBinding_ClickedCommand;
                        // The indices are narrowed to short and sbyte to fit LayerPropIndex, which
                        // is also what GetProperty receives on execute.
                        PropertyToolStripMenu.CommandParameter = new LayerPropIndex { LayerIndex = (short)i, PropertyIndex = (sbyte)j };
                    }
                    ToolStripMenu.Items.Add(PropertyToolStripMenu);
                }
                myContextMenu.Items.Add(ToolStripMenu);
            }
            // The "Ignore parenting" entry appears only for a property named exactly "Look At".
            // Its check mark is bound one way to BoundPropertyIgnoreParent, so it shows the
            // model's value, and the command does the toggling.
            if (LayerProp.PropertyName == "Look At") {
                myContextMenu.Items.Add(new Separator());
                ToolStripMenu = new MenuItem();
                ToolStripMenu.Header = "Ignore parenting";
                System.Windows.Data.Binding B = new System.Windows.Data.Binding("BoundPropertyIgnoreParent");
                B.Mode = System.Windows.Data.BindingMode.OneWay;
                B.Source = LayerProp;
                ToolStripMenu.SetBinding(MenuItem.IsCheckedProperty, B);
                ToolStripMenu.Command = IgnoreParenting_ClickedCommand;
                ToolStripMenu.CommandParameter = null;
                myContextMenu.Items.Add(ToolStripMenu);
            }
            myContextMenu.Items.Add(new Separator());
            ToolStripMenu = new MenuItem();
            ToolStripMenu.Header = "No binding";
            // A null parameter means "No binding". ValueBinding_ClickedCommandCanExecute disables
            // this entry when nothing is bound.
            ToolStripMenu.Command = ValueBinding_ClickedCommand;
            ToolStripMenu.CommandParameter = null;
            myContextMenu.Items.Add(ToolStripMenu);
            this.ContextMenu = myContextMenu;
            // Once the menu closes it is detached, so no old menu stays on the control; the next
            // left click builds a fresh one.
            this.ContextMenu.Unloaded += new RoutedEventHandler(ContextMenu_Unloaded);
            // The menu opens at once on the left click rather than waiting for a right click.
            this.ContextMenu.IsOpen = true;
        }
        #endregion

        #region COMMANDS
        public System.Windows.Input.ICommand ValueBinding_ClickedCommand {
            get {
                if (_valueBinding_ClickedCommand == null) {
                    _valueBinding_ClickedCommand = new RelayCommand(param => ValueBinding_ClickedCommandExecute(param), param => ValueBinding_ClickedCommandCanExecute(param));
                }
                return _valueBinding_ClickedCommand;
            }
        }

        private void ValueBinding_ClickedCommandExecute(object param) {
            CompLayerPropertyBase LayerProp = (CompLayerPropertyBase)this.DataContext;
            // The old index is read before the binding changes so it can be compared with the new
            // one below.
            LayerPropIndex OldProp = LayerProp.BindingPropertyIndex;
            if (param == null) {
                LayerProp.BoundProperty = null;
                this.ToolTip = "No Property Binding";
            }
            else {
                LayerProp.BoundProperty = LfsRecordController.project.GetProperty((LayerPropIndex)param);
            }

            // After a binding change the layer's transform and all current values are recomputed.
            // The flag is flipped rather than set, so its value changes on every call.
            LayerProp.ParentLayer.SetCurrentTransformMatrix();
            LayerProp.ParentLayer.UpdatedCurrentValues = CompLayerPropertyUpdateTypes.All;
            LayerProp.ParentLayer.DoneUpdatingCurrentValues = !LayerProp.ParentLayer.DoneUpdatingCurrentValues;

            LayerPropIndex NewProp = LayerProp.BindingPropertyIndex;
            // A user action is recorded only when the target actually changed, so choosing the
            // already-bound property records nothing. An undo level is still created either way.
            if (OldProp.LayerIndex != NewProp.LayerIndex || OldProp.PropertyIndex != NewProp.PropertyIndex) {
                LfsRecordController.RecordUserAction(new Model.UserActions.UserActionPropertyBindingChanged {
                    LayerIndex = LayerProp.ParentLayer.LayerIndex,
                    PropertyIndex = LayerProp.PropertyIndex,
                    oldBinding = OldProp,
                    newBinding = NewProp
                });
            }

            LfsRecordController.CreateUndoLevel();
            // The event is published with this control as Sender and PropertyType "Value", and
            // asks listeners to update current values.
            LFSRecord2.Events.ServicesFactory.EventService.GetEvent<LFSRecord2.Events.CompLayerPropertyChangedEvent>().Publish(new LFSRecord2.Events.CompLayerPropertyChangedEventArgs() { Sender = this, PropertyType = "Value", UpdateCurrentValues = true });
        }

        private bool ValueBinding_ClickedCommandCanExecute(object param) {
            CompLayerPropertyBase LayerProp = this.DataContext as CompLayerPropertyBase;
            // A real target is always allowed; the null "No binding" choice is allowed only while
            // a binding exists. A missing DataContext disables both.
            return LayerProp != null && (param != null || LayerProp.HasBoundProperty);
        }

        public System.Windows.Input.ICommand IgnoreParenting_ClickedCommand {
            get {
                if (_ignoreParenting_ClickedCommand == null) {
                    _ignoreParenting_ClickedCommand = new RelayCommand(param => IgnoreParenting_ClickedCommandExecute());
                }
                return _ignoreParenting_ClickedCommand;
            }
        }

        /// <summary>
        /// Toggles the flag, refreshes the layer the same way as a binding change, and records the
        /// new value rather than the old one.
        /// </summary>
        private void IgnoreParenting_ClickedCommandExecute() {
            CompLayerPropertyBase LayerProp = (CompLayerPropertyBase)this.DataContext;
            LayerProp.BoundPropertyIgnoreParent = !LayerProp.BoundPropertyIgnoreParent;
            LayerProp.ParentLayer.SetCurrentTransformMatrix();
            LayerProp.ParentLayer.UpdatedCurrentValues = CompLayerPropertyUpdateTypes.All;
            LayerProp.ParentLayer.DoneUpdatingCurrentValues = !LayerProp.ParentLayer.DoneUpdatingCurrentValues;
            LfsRecordController.RecordUserAction(new Model.UserActions.UserActionPropertyBindingIgnoreParentingChanged {
                LayerIndex = LayerProp.ParentLayer.LayerIndex,
                PropertyIndex = LayerProp.PropertyIndex,
                Ignore = LayerProp.BoundPropertyIgnoreParent
            });

            LfsRecordController.CreateUndoLevel();
            LFSRecord2.Events.ServicesFactory.EventService.GetEvent<LFSRecord2.Events.CompLayerPropertyChangedEvent>().Publish(new LFSRecord2.Events.CompLayerPropertyChangedEventArgs() { Sender = this, PropertyType = "Value", UpdateCurrentValues = true });
        }
        #endregion

        private void ContextMenu_Unloaded(object sender, RoutedEventArgs e) {
            this.ContextMenu = null;
        }

        /// <summary>
        /// Swallowing the right click keeps it from reaching parent handlers; this control's menu
        /// opens only on a left click.
        /// </summary>
        private void Grid_MouseRightButtonDown(object sender, MouseButtonEventArgs e) {
            e.Handled = true;
        }
        #endregion
    }
    /// <summary>
    /// A snapshot of one layer taken at click time. ShowContextMenu reads its name, property count
    /// and Properties entries.
    /// </summary>
    internal struct LayerInfoObject {
        public int LayerIndex, ParentIndex;
        public CompLayerTypes LayerType;
        public string LayerName;
        public int NumProperties;
        public PropertyInfoObject[] Properties;
        public int ParentLayerIndex;

        public LayerInfoObject(int layerIndex, int parentIndex, CompLayerTypes layerType, string layerName, int numProperties, int parentLayerIndex) {
            this.LayerIndex = layerIndex;
            this.ParentIndex = parentIndex;
            this.LayerType = layerType;
            this.LayerName = layerName;
            this.NumProperties = numProperties;
            // Each entry starts as a default struct until the click handler fills it with a
            // PropertyInfoObject.
            this.Properties = new PropertyInfoObject[this.NumProperties];
            this.ParentLayerIndex = parentLayerIndex;
        }
    }
    /// <summary>
    /// A snapshot of one property's index, value type and name. BindingPropIndex is always set to a
    /// default LayerPropIndex by the constructor.
    /// </summary>
    internal struct PropertyInfoObject {
        public int PropertyIndex;
        public LayerPropertyValueTypes PropertyType;
        public string PropertyName;
        public LayerPropIndex BindingPropIndex;

        public PropertyInfoObject(int propertyIndex, LayerPropertyValueTypes propertyType, string propertyName) {
            this.PropertyIndex = propertyIndex;
            this.PropertyType = propertyType;
            this.PropertyName = propertyName;
            this.BindingPropIndex = new LayerPropIndex();
        }
    }
}
