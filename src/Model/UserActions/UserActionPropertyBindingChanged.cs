/*
 * Rebinds one property to its old target on undo and to its new target on redo. The project's
 * GetProperty turns the stored LayerPropIndex into the property to bind to.
 */
namespace LFSRecord2.Model.UserActions
{
    /// <summary>
    /// Undo/Redo for a change of the property a property is bound to (layer index -1: no binding)
    /// </summary>
    public class UserActionPropertyBindingChanged : UserActionBase
    {
        public int LayerIndex { get; set; }
        public int PropertyIndex { get; set; }
        public LayerPropIndex oldBinding { get; set; }
        public LayerPropIndex newBinding { get; set; }

        public UserActionPropertyBindingChanged()
        {
            Action = UserActionTypes.PropertyBindingChanged;
        }

        public override void DoUndo()
        {
            SetBinding(oldBinding);
        }

        public override void DoRedo()
        {
            SetBinding(newBinding);
        }

        private void SetBinding(LayerPropIndex binding)
        {
            CompLayerBase layer = LfsRecordController.project.Layers[LayerIndex];
            layer.Properties[PropertyIndex].BoundProperty = LfsRecordController.project.GetProperty(binding);
            // The binding is set before the transform matrix is rebuilt, so the matrix takes up
            // the new bound value. The layer is then flagged for a full value update.
            layer.SetCurrentTransformMatrix();
            layer.UpdatedCurrentValues = CompLayerPropertyUpdateTypes.All;
        }
    }
}
