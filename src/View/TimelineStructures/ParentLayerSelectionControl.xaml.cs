/*
 * Shows the name of the bound layer's parent and, on a left click, opens a menu of the project's
 * layers to choose a new parent or none. The DataContext must be a CompLayerBase. The label is
 * refreshed from the HasParentLayer binding, from the layer's ParentLayer change notifications and
 * after each choice. Picking an item runs one shared command that sets ParentLayer and recomputes
 * the layer's transform. It records an undo action when the parent index actually changed, then
 * publishes a property-changed event.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using LFSRecord2.Model;
using LFSRecord2.Events;
using LFSRecord2.Model.UserActions;

namespace LFSRecord2.View.TimelineStructures
{
    /// <summary>
    /// Interaction logic for ParentLayerSelectionControl.xaml
    /// </summary>
    public partial class ParentLayerSelectionControl : Grid
    {
        #region Member variables

        /// <summary>
        /// NumLayers and LayersInfo hold a snapshot of the project's layers taken on each left
        /// click and read while the menu is built.
        /// </summary>
        private int NumLayers;
        private LayerInfoObject[] LayersInfo = null;

        #endregion

        #region Dependency properties

        public static DependencyProperty HasParentLayerProperty = DependencyProperty.Register(
            "HasParentLayer",
            typeof(bool),
            typeof(ParentLayerSelectionControl),
            new FrameworkPropertyMetadata(
                    new PropertyChangedCallback(HasParentLayerChanged)));

        public bool HasParentLayer
        {
            get { return (bool)GetValue(HasParentLayerProperty); }
            set { SetValue(HasParentLayerProperty, value); }
        }

        private static void HasParentLayerChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ParentLayerSelectionControl ctrl = (ParentLayerSelectionControl)d;
            ctrl.WriteLabel();
        }
        #endregion

        #region Constructor

        public ParentLayerSelectionControl()
        {
            this.InitializeComponent();
        }
        #endregion

        private void Grid_Loaded(object sender, RoutedEventArgs e)
        {
            Binding hasParentLayerBinding = new Binding("HasParentLayer");
            hasParentLayerBinding.Mode = BindingMode.OneWay;
            // The binding source is the layer itself, so the dependency property mirrors the
            // layer's HasParentLayer one way and its change callback rewrites the label.
            hasParentLayerBinding.Source = (CompLayerBase)this.DataContext;

            this.SetBinding(HasParentLayerProperty, hasParentLayerBinding);

            // HasParentLayer stays true when the parent changes to another layer (undo / redo)
            ((CompLayerBase)this.DataContext).PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(Layer_PropertyChanged);

            this.WriteLabel();
        }

        /// <summary>
        /// A new delegate for the same method on the same instance compares equal, so this -=
        /// removes the handler added in Grid_Loaded.
        /// </summary>
        private void Grid_Unloaded(object sender, RoutedEventArgs e)
        {
            ((CompLayerBase)this.DataContext).PropertyChanged -= new System.ComponentModel.PropertyChangedEventHandler(Layer_PropertyChanged);
        }

        private void Layer_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "ParentLayer")
                this.WriteLabel();
        }

        private void Grid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;

            NumLayers = LfsRecordController.project.Layers.Count;
            LayersInfo = new LayerInfoObject[NumLayers];

            for (int i = 0; i < NumLayers; i++)
            {
                // A layer with no parent is given -1 as its parent index, the same value
                // ValueBinding_ClickedCommandExecute uses for no parent.
                LayersInfo[i] = new LayerInfoObject(i,
                    LfsRecordController.project.Layers[i].HasParentLayer == false ? -1 : LfsRecordController.project.Layers[i].ParentLayer.LayerIndex,
                    LfsRecordController.project.Layers[i].LayerType,
                    LfsRecordController.project.Layers[i].LayerName,
                    LfsRecordController.project.Layers[i].Properties.Count,
                    -1);
            }

            // Any previous menu is dropped so ShowContextMenu always assigns a freshly built one.
            this.ContextMenu = null;
            this.ShowContextMenu();
            
            // The snapshot is only needed while the menu items are created, since the headers
            // already hold the names.
            LayersInfo = null;
        }

        private void Grid_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Right-clicks are marked handled so they do not reach further handlers along the
            // routed event path.
            e.Handled = true;
        }

        private void ShowContextMenu()
        {
            CompLayerBase cb = (CompLayerBase)this.DataContext;

            MenuItem mi;
            Separator si = new Separator();
            ContextMenu cm = new ContextMenu();

            for (int i = 0; i < NumLayers; i++)
            {
                // Replay control layers are never offered as parents, but indexes still follow the
                // project's layer list so the command parameter matches Layers[i].
                if (LfsRecordController.project.Layers[i].LayerType == CompLayerTypes.ReplayControl)
                    continue;

                mi = new MenuItem();
                mi.Header = LayersInfo[i].LayerName;

                // do not allow the current layer to become a parent, or any layer
                // with the current layer as parent (or further up its parents)
                CompLayerBase upLayer = LfsRecordController.project.Layers[i];
                // E.g. if the current layer A is the parent of B, walking up from B reaches A and
                // B's item is disabled; walking up from an unrelated layer ends at null.
                while (upLayer != null && upLayer != cb)
                    upLayer = upLayer.ParentLayer;
                if (upLayer == cb)
                    mi.IsEnabled = false;

                mi.Command = this.ValueBinding_ClickedCommand;
                // The layer index is stored as a short in the parameter; the No parent item below
                // passes null instead, which the execute method treats as clearing the parent.
                mi.CommandParameter = new LayerPropIndex() { LayerIndex = (short)i, PropertyIndex = -1 };

                cm.Items.Add(mi);
            }

            cm.Items.Add(si);
            mi = new MenuItem();
            mi.Header = "No parent";
            mi.Command = this.ValueBinding_ClickedCommand;
            mi.CommandParameter = null;
            cm.Items.Add(mi);

            this.ContextMenu = cm;

            // When the menu unloads, ContextMenu_Unloaded clears the property, so the menu is held
            // only while it is shown.
            this.ContextMenu.Unloaded += new RoutedEventHandler(ContextMenu_Unloaded);
            this.ContextMenu.IsOpen = true;
        }

        RelayCommand _valueBinding_ClickedCommand;
        public System.Windows.Input.ICommand ValueBinding_ClickedCommand
        {
            get
            {
                // The command is created lazily once and shared by every menu item, so all items
                // run the same execute and can-execute checks with their own parameter.
                if (_valueBinding_ClickedCommand == null)
                {
                    _valueBinding_ClickedCommand = new RelayCommand(
                        (param) => this.ValueBinding_ClickedCommandExecute(param),
                        (param) => this.ValueBinding_ClickedCommandCanExecute(param)
                        );
                }

                return _valueBinding_ClickedCommand;
            }
        }

        private void WriteLabel()
        {
            CompLayerBase cb = (CompLayerBase)DataContext;

            if (cb.HasParentLayer)
            {
                ParentNameLabel.Content = cb.ParentLayer.LayerName;
            }
            else
            {
                ParentNameLabel.Content = "Parent (none)";
            }
        }

        private void ValueBinding_ClickedCommandExecute(object param)
        {
            CompLayerBase cb = (CompLayerBase)this.DataContext;

            // Parent indexes use -1 for no parent so that the old and new choice can be compared
            // as plain integers.
            int oldParentIndex = cb.ParentLayer != null ? cb.ParentLayer.LayerIndex : -1;

            if (param == null)
            {
                cb.ParentLayer = null;
                cb.SetCurrentTransformMatrix();
                this.WriteLabel();
            }
            else
            {
                cb.ParentLayer = LfsRecordController.project.Layers[((LayerPropIndex)param).LayerIndex];
                cb.SetCurrentTransformMatrix();
                this.WriteLabel();
            }

            int newParentIndex = cb.ParentLayer != null ? cb.ParentLayer.LayerIndex : -1;

            // Re-selecting the current parent records no action, but an undo level is still
            // created below.
            if (oldParentIndex != newParentIndex)
            {
                LfsRecordController.RecordUserAction(new UserActionLayerParentChanged { LayerIndex = cb.LayerIndex, OldParentLayerIndex = oldParentIndex, NewParentLayerIndex = newParentIndex });
            }

            LfsRecordController.CreateUndoLevel();

            ServicesFactory.EventService.GetEvent<CompLayerPropertyChangedEvent>().Publish(new CompLayerPropertyChangedEventArgs()
            {
                Sender = this,
                PropertyType = "Value",
                UpdateCurrentValues = true
            });
        }

        private bool ValueBinding_ClickedCommandCanExecute(object param)
        {
            CompLayerBase cb = this.DataContext as CompLayerBase;

            // This disables the No parent item when the layer already has no parent. Layer items
            // always pass this check and are restricted only by the cycle test in ShowContextMenu.
            if (cb == null || (param == null && cb.HasParentLayer == false))
                return false;

            return true;
        }

        void ContextMenu_Unloaded(object sender, RoutedEventArgs e)
        {
            this.ContextMenu = null;
        }
    }
}
