/*
 * Code-behind for one timeline row whose DataContext is a CompLayerBase. It handles clicks on the
 * row and builds the row's right-click menu once the control has loaded. The menu's commands act
 * on the shared LfsRecordController.project. Commands that change the project record user actions
 * through LfsRecordController.RecordUserAction and then call CreateUndoLevel. Deleting a layer
 * records the parent and binding links that other layers lose before it records the layer itself.
 * Renaming shows an inline text box and hooks a key handler and a main-window mouse handler; these
 * commit or cancel the edit and unhook themselves in HideInputBox.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using LFSRecord2.Events;
using LFSRecord2.Model;
using LFSRecord2.Model.UserActions;
using LFSRecord2.Structures;
using LFSRecord2.View.Dialogs;

namespace LFSRecord2.View
{
    /// <summary>
    /// The control for a CompLayer within the timeline
    /// </summary>
    public partial class TimelineLayerInfoView
    {
        public TimelineLayerInfoView()
        {
            InitializeComponent();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // DataContext must be a CompLayerBase by the time the row loads, or this cast or the
            // LayerType read below fails.
            var compLayerBase = (CompLayerBase)DataContext;

            // Only Replay Control layers hide the binding control; every other layer type keeps
            // it.
            if (compLayerBase.LayerType == CompLayerTypes.ReplayControl)
                LayerBindingControl.Visibility = Visibility.Collapsed;

            // The menu is built here rather than in the constructor because SetupContextMenu reads
            // DataContext to choose which items to add.
            SetupContextMenu();
        }

        /// <summary>
        /// Specific mouse call back is to prevent the parent's Mouse Right Click functions from firing
        /// </summary>
        private void UserControl_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }

        private void CollapseImage_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Marking the click handled keeps the row's parents from also reacting to it.
            e.Handled = true;

            // Any state other than Collapsed, including Hidden, collapses the property list, so
            // the click toggles between collapsed and visible.
            if (PropertyItemsControl.Visibility == Visibility.Collapsed)
                PropertyItemsControl.Visibility = Visibility.Visible;
            else
                PropertyItemsControl.Visibility = Visibility.Collapsed;
        }

        private void LayerNameLabel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;

            var compLayerBase = (CompLayerBase)DataContext;

            // Clicking a layer that is already selected leaves the selection as it is, so other
            // selected layers stay selected; otherwise the whole selection is replaced by this
            // layer.
            if (!compLayerBase.IsSelected)
            {
                LfsRecordController.project.DeselectAll();
                compLayerBase.IsSelected = true;
            }
        }

        #region Context Menu Bits

        /// <summary>
        /// Builds a new menu on each call and assigns it to LayerNameSelectionBackground, replacing
        /// any earlier menu. All Add Layer items share AddLayerClickedCommand and differ only by
        /// CommandParameter; the extra items depend on this layer's type.
        /// </summary>
        public void SetupContextMenu()
        {
            MenuItem mmItem;

            var contextMenu = new ContextMenu();

            var compLayerBase = (CompLayerBase)DataContext;

            #region Add Layer Sub Menu

            mmItem = new MenuItem();
            mmItem.Name = "AddLayer";
            mmItem.Header = "Add Layer";

            var subItem = new MenuItem();

            subItem.Name = "LookCamera";
            subItem.Header = "Look Camera";
            subItem.Command = AddLayerClickedCommand;
            subItem.CommandParameter = CompLayerTypes.LookCamera;
            mmItem.Items.Add(subItem);

            subItem = new MenuItem();
            subItem.Name = "FreeCamera";
            subItem.Header = "Free Camera";
            subItem.Command = AddLayerClickedCommand;
            subItem.CommandParameter = CompLayerTypes.FreeCamera;
            mmItem.Items.Add(subItem);

            subItem = new MenuItem();
            subItem.Name = "NullLayer";
            subItem.Header = "Null";
            subItem.Command = AddLayerClickedCommand;
            subItem.CommandParameter = CompLayerTypes.Null;
            mmItem.Items.Add(subItem);

            subItem = new MenuItem();
            subItem.Name = "ReplayControl";
            subItem.Header = "Replay Control";
            subItem.Command = AddLayerClickedCommand;
            // AddLayer_ClickedCommandCanExecute reads this parameter, so this item is disabled
            // while the project already holds a Replay Control layer.
            subItem.CommandParameter = CompLayerTypes.ReplayControl;
            mmItem.Items.Add(subItem);

            subItem = new MenuItem();
            subItem.Name = "ReplayData";
            subItem.Header = "Replay Data";
            subItem.Command = AddLayerClickedCommand;
            subItem.CommandParameter = CompLayerTypes.ReplayData;
            mmItem.Items.Add(subItem);

            subItem = new MenuItem();
            subItem.Name = "AudioLayer";
            subItem.Header = "Audio Track";
            subItem.Command = AddLayerClickedCommand;
            subItem.CommandParameter = CompLayerTypes.Audio;
            mmItem.Items.Add(subItem);

            contextMenu.Items.Add(mmItem);

            #endregion

            #region Is Active Camera

            // Only camera layers get this item, and IsActiveCamera_ClickedCommandCanExecute checks
            // the same two types again.
            if ((compLayerBase.LayerType == CompLayerTypes.LookCamera) || (compLayerBase.LayerType == CompLayerTypes.FreeCamera))
            {
                contextMenu.Items.Add(new Separator());

                mmItem = new MenuItem();
                mmItem.Name = "ActiveCamera";
                mmItem.Header = "Active Camera";

                // The binding is one-way, so the check mark follows the layer's IsActiveCamera; a
                // click goes through the command and does not write the property back through the
                // binding.
                var mmBinding = new Binding("IsActiveCamera");
                mmBinding.Mode = BindingMode.OneWay;
                mmBinding.Source = compLayerBase;
                mmItem.SetBinding(MenuItem.IsCheckedProperty, mmBinding);
                mmItem.Command = IsActiveCamera_ClickedCommand;

                contextMenu.Items.Add(mmItem);
            }

            #endregion

            #region Replay To Null

            // Only Replay Data layers get Bake To Null; the command checks the type again before
            // its downcast.
            if (compLayerBase.LayerType == CompLayerTypes.ReplayData)
            {
                contextMenu.Items.Add(new Separator());

                mmItem = new MenuItem();
                mmItem.Name = "BakeToNull";
                mmItem.Header = "Bake To Null";
                mmItem.Command = BakeToNullClickedCommand;

                contextMenu.Items.Add(mmItem);
            }

            #endregion

            // Rename and Delete follow for every layer type.
            contextMenu.Items.Add(new Separator());

            #region Rename Layer

            mmItem = new MenuItem();
            mmItem.Name = "RenameLayer";
            mmItem.Header = "Rename Layer";
            mmItem.Command = RenameLayer_ClickedCommand;

            contextMenu.Items.Add(mmItem);

            #endregion

            #region Delete Layer

            mmItem = new MenuItem();
            mmItem.Name = "DeleteLayer";
            mmItem.Header = "Delete Layer";
            mmItem.Command = DeleteLayer_ClickedCommand;

            contextMenu.Items.Add(mmItem);

            #endregion

            LayerNameSelectionBackground.ContextMenu = contextMenu;
        }

        #region IsActiveCamera Command & Methods

        /// <summary>
        /// The command is created on first read and cached, so the menu item and any later reader
        /// share one RelayCommand instance.
        /// </summary>
        public ICommand IsActiveCamera_ClickedCommand
        {
            get
            {
                if (_isActiveCamera_ClickedCommand == null)
                {
                    _isActiveCamera_ClickedCommand = new RelayCommand(
                        param => IsActiveCamera_ClickedCommandExecute(), 
                        param => IsActiveCamera_ClickedCommandCanExecute());
                }

                return _isActiveCamera_ClickedCommand;
            }
        }

        private RelayCommand _isActiveCamera_ClickedCommand;

        /// <summary>
        /// DeselectActiveCamera runs before this layer's flag is set. The event that follows names
        /// IsActiveCamera and sets UpdateCurrentValues, so subscribers learn of the change. No user
        /// action is recorded here.
        /// </summary>
        private void IsActiveCamera_ClickedCommandExecute()
        {
            LfsRecordController.project.DeselectActiveCamera();
            ((CompLayerBase)DataContext).IsActiveCamera = true;
            ServicesFactory.EventService.GetEvent<CompLayerPropertyChangedEvent>().
                Publish(new CompLayerPropertyChangedEventArgs
                { Sender = this, PropertyType = "IsActiveCamera", UpdateCurrentValues = true });
        }

        private bool IsActiveCamera_ClickedCommandCanExecute()
        {
            // Returns false when DataContext is missing or is not a CompLayerBase, and for any
            // layer that is neither a Look nor a Free camera.
            if (!(DataContext is CompLayerBase))
                return false;

            var layer = (CompLayerBase)DataContext;
            if ((layer.LayerType != CompLayerTypes.LookCamera)
                && (layer.LayerType != CompLayerTypes.FreeCamera))
                return false;

            return true;
        }
        #endregion

        #region DeleteLayer Command & Methods

        public ICommand DeleteLayer_ClickedCommand
        {
            get
            {
                if (_deleteLayer_ClickedCommand == null)
                {
                    _deleteLayer_ClickedCommand = new RelayCommand(
                        param => DeleteLayer_ClickedCommandExecute());
                }

                return _deleteLayer_ClickedCommand;
            }
        }

        private RelayCommand _deleteLayer_ClickedCommand;

        private void DeleteLayer_ClickedCommandExecute()
        {
            // RecordDeleteLayer runs first because it reads the links and layer data that
            // project.DeleteLayer then changes; CreateUndoLevel comes last.
            RecordDeleteLayer((CompLayerBase)DataContext);

            LfsRecordController.project.DeleteLayer((CompLayerBase)DataContext);
            LfsRecordController.CreateUndoLevel();
        }

        /// <summary>
        /// Records the deletion of a layer, and before it the parents and bindings that project.DeleteLayer takes
        /// from the other layers, so that undo gives them back
        /// </summary>
        private static void RecordDeleteLayer(CompLayerBase layer)
        {
            // Each layer whose parent is the deleted layer gets a parent-change action to index
            // -1. Each property on another layer that is bound to a property of the deleted layer
            // gets a binding-change action to (-1, -1).
            foreach (CompLayerBase l in LfsRecordController.project.Layers)
            {
                if (l.ParentLayer == layer)
                    LfsRecordController.RecordUserAction(new UserActionLayerParentChanged { LayerIndex = l.LayerIndex, OldParentLayerIndex = layer.LayerIndex, NewParentLayerIndex = -1 });

                foreach (CompLayerPropertyBase prop in l.Properties)
                {
                    // The l != layer check skips the deleted layer's own properties, even those
                    // bound to its other properties, so only links held by other layers are
                    // recorded.
                    if (l != layer && prop.BoundProperty != null && prop.BoundProperty.ParentLayer == layer)
                        LfsRecordController.RecordUserAction(new UserActionPropertyBindingChanged { LayerIndex = l.LayerIndex, PropertyIndex = prop.PropertyIndex,
                            oldBinding = prop.BindingPropertyIndex, newBinding = new LayerPropIndex { LayerIndex = -1, PropertyIndex = -1 } });
                }
            }

            // The delete action comes after all link actions and carries a DataStructure snapshot
            // of the whole layer along with its index.
            LfsRecordController.RecordUserAction(new UserActionDeleteLayer
            {
                LayerIndex = layer.LayerIndex,
                Layer = layer.DataStructure()
            });
        }

        #endregion

        #region RenameLayer Command & Methods

        public ICommand RenameLayer_ClickedCommand
        {
            get
            {
                if (_renameLayer_ClickedCommand == null)
                {
                    _renameLayer_ClickedCommand = new RelayCommand(
                        param => RenameLayer_ClickedCommandExecute());
                }

                return _renameLayer_ClickedCommand;
            }
        }

        private RelayCommand _renameLayer_ClickedCommand;

        private void RenameLayer_ClickedCommandExecute()
        {
            // The box starts with the current name fully selected, so typing replaces it.
            LayerRenameBox.Text = ((CompLayerBase)DataContext).LayerName;
            LayerRenameBox.Visibility = Visibility.Visible;
            LayerRenameBox.SelectAll();
            LayerRenameBox.Focus();
            // These handlers are removed in HideInputBox, which runs on Escape, on Return with a
            // valid name, and on a click outside the box. Return with an invalid name leaves the
            // box open and the handlers attached.
            LayerRenameBox.KeyDown += new KeyEventHandler(LayerRenameBox_KeyDown);
            Application.Current.MainWindow.PreviewMouseDown += new MouseButtonEventHandler(Global_MouseDown);
        }

        private void LayerRenameBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                e.Handled = true;
                // The name is trimmed first; if it is then empty or longer than 23 characters, the
                // box stays open and nothing is saved. Example: "  Cam 1 " becomes "Cam 1", 5
                // characters, and is accepted.
                LayerRenameBox.Text = LayerRenameBox.Text.Trim();

                if ((LayerRenameBox.Text.Length == 0) || (LayerRenameBox.Text.Length > 23))
                    return;

                // An unchanged name records no action, but the name is still assigned and
                // CreateUndoLevel still runs.
                if (((CompLayerBase)DataContext).LayerName != LayerRenameBox.Text)
                {
                    LfsRecordController.RecordUserAction(new UserActionLayerNameChanged
                    {
                        LayerType = ((CompLayerBase)DataContext).LayerType,
                        LayerIndex = ((CompLayerBase)DataContext).LayerIndex,
                        OldName = ((CompLayerBase)DataContext).LayerName,
                        NewName = LayerRenameBox.Text
                    });
                }

                ((CompLayerBase)DataContext).LayerName = LayerRenameBox.Text;
                LfsRecordController.CreateUndoLevel();
                HideInputBox();
            }
            else if (e.Key == Key.Tab)
            {
                // Tab is marked handled and ignored, so it neither commits nor cancels the rename.
                e.Handled = true;
                return;
            }
            else if (e.Key == Key.Escape)
            {
                // Escape hides the box without changing the name or recording anything.
                e.Handled = true;
                HideInputBox();
            }
        }

        private void HideInputBox(bool focusTurnAway = true)
        {
            // Removing through new delegate instances works because delegate equality compares
            // target and method, so these match the handlers added in
            // RenameLayer_ClickedCommandExecute.
            Application.Current.MainWindow.PreviewMouseDown -= new MouseButtonEventHandler(Global_MouseDown);
            LayerRenameBox.KeyDown -= new KeyEventHandler(LayerRenameBox_KeyDown);
            LayerRenameBox.Visibility = Visibility.Collapsed;

            // Focusing the main window takes keyboard focus out of the text box that has just been
            // collapsed.
            if (focusTurnAway)
                Application.Current.MainWindow.Focus();
        }

        void Global_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // A click whose original source is a TextBoxView, the element inside a text box that
            // holds its text, counts as a click inside the box and is ignored. Any other click in
            // the main window ends the edit.
            if (e.OriginalSource.GetType().ToString() != "System.Windows.Controls.TextBoxView")
            {
                LayerRenameBox.Text = LayerRenameBox.Text.Trim();

                // Unlike Return, an invalid name here does not keep the box open: the edit is
                // dropped and the box is hidden.
                if ((LayerRenameBox.Text.Length > 0) && (LayerRenameBox.Text.Length <= 23))
                {
                    if (((CompLayerBase)DataContext).LayerName != LayerRenameBox.Text)
                    {
                        LfsRecordController.RecordUserAction(new UserActionLayerNameChanged
                        {
                            LayerType = ((CompLayerBase)DataContext).LayerType,
                            LayerIndex = ((CompLayerBase)DataContext).LayerIndex,
                            OldName = ((CompLayerBase)DataContext).LayerName,
                            NewName = LayerRenameBox.Text
                        });
                    }

                    ((CompLayerBase)DataContext).LayerName = LayerRenameBox.Text;
                    LfsRecordController.CreateUndoLevel();
                }

                HideInputBox();
            }
        }
        #endregion

        #region AddLayer Command & Methods

        public ICommand AddLayerClickedCommand
        {
            get
            {
                if (_addLayerClickedCommand == null)
                {
                    _addLayerClickedCommand = new RelayCommand(
                        param => AddLayer_ClickedCommandExecute(param),
                        param => AddLayer_ClickedCommandCanExecute(param));
                }

                return _addLayerClickedCommand;
            }
        }

        private RelayCommand _addLayerClickedCommand;

        /// <summary>
        /// Maps the menu parameter to the matching project Add method. Audio comes back as
        /// AudioLayer rather than CompLayerBase, so it is held in its own variable but recorded
        /// with the same UserActionAddLayer. A type without a case adds nothing, yet
        /// CreateUndoLevel still runs.
        /// </summary>
        private static void AddLayer_ClickedCommandExecute(object param)
        {
            var type = (CompLayerTypes)param;
            CompLayerBase newLayer = null;
            AudioLayer newAudio = null;

            switch (type)
            {
                case CompLayerTypes.LookCamera: newLayer = LfsRecordController.project.AddLookCamera(); break;
                case CompLayerTypes.FreeCamera: newLayer = LfsRecordController.project.AddFreeCamera(); break;
                case CompLayerTypes.Null: newLayer = LfsRecordController.project.AddNull(); break;
                case CompLayerTypes.ReplayControl: newLayer = LfsRecordController.project.AddReplayControl(); break;
                case CompLayerTypes.ReplayData: newLayer = LfsRecordController.project.AddReplayData(); break;
                case CompLayerTypes.Audio: newAudio = LfsRecordController.project.AddAudio(); break;
            }

            if (newLayer != null)
            {
                LfsRecordController.RecordUserAction(new UserActionAddLayer
                {
                    LayerType = newLayer.LayerType,
                    LayerIndex = newLayer.LayerIndex,
                    LayerName = newLayer.LayerName
                });
            }
            else if (newAudio != null)
            {
                LfsRecordController.RecordUserAction(new UserActionAddLayer
                {
                    LayerType = newAudio.LayerType,
                    LayerIndex = newAudio.LayerIndex,
                    LayerName = newAudio.LayerName
                });
            }

            LfsRecordController.CreateUndoLevel();
        }

        private static bool AddLayer_ClickedCommandCanExecute(object param)
        {
            // A null parameter passes; only a Replay Control parameter can be refused.
            if (param == null)
                return true;

            var type = (CompLayerTypes)param;
            // Prevent ReplayControl from being added if one exists....
            if (type == CompLayerTypes.ReplayControl)
            {
                // Example: with one Replay Control layer present, NumLayersOfType returns 1 and
                // the command is disabled; with 0 it is enabled.
                if (LfsRecordController.project.NumLayersOfType(CompLayerTypes.ReplayControl) > 0)
                    return false;
            }

            return true;
        }
        #endregion

        #region Bake To Null Command & Methods

        public ICommand BakeToNullClickedCommand
        {
            get
            {
                if (_bakeToNullClickedCommand == null)
                {
                    _bakeToNullClickedCommand = new RelayCommand(
                        param => BakeToNullClickedCommandExecute());
                }

                return _bakeToNullClickedCommand;
            }
        }

        private RelayCommand _bakeToNullClickedCommand;

        private void BakeToNullClickedCommandExecute()
        {
            var replayData = (CompLayerBase)DataContext;
            // Any other layer type makes the command do nothing, which protects the downcast
            // below.
            if (replayData.LayerType != CompLayerTypes.ReplayData)
                return;

            var layerReplayData = (CompLayerReplayData)replayData;
            var dataTemplate = new RDToNullDataTemplate();

            var dlg = new RDToNullDialogBox();
            // The template is the dialog's DataContext, so FrameThinning and CloseRDLayer are read
            // from it after the dialog returns true.
            dlg.DataContext = dataTemplate;
            dlg.Owner = Application.Current.MainWindow;
            if (dlg.ShowDialog() == true)
            {
                // Create the new Null from the Replay Data layer
                Mouse.OverrideCursor = Cursors.Wait;
                bool result = LfsRecordController.project.CreateNullFromReplayData(layerReplayData, 
                                                                                dataTemplate.FrameThinning);
                // Delete the Replay Data layer anyway if the user wanted
                if ((result == true) && (dataTemplate.CloseRDLayer == true))
                {
                    // The delete is recorded before it happens, for the same reason as in
                    // DeleteLayer_ClickedCommandExecute.
                    RecordDeleteLayer(layerReplayData);

                    LfsRecordController.project.DeleteLayer(layerReplayData);
                }

                // CreateUndoLevel runs after any accepted dialog, even when
                // CreateNullFromReplayData returned false; the wait cursor is cleared only after
                // it.
                LfsRecordController.CreateUndoLevel();
                Mouse.OverrideCursor = null;
            }
        }
        #endregion

        #endregion

    }
}
