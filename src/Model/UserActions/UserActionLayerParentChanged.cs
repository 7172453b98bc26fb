/*
 * Reattaches a layer to its old parent on undo and to its new one on redo, using indexes into the
 * project's layers.
 */
namespace LFSRecord2.Model.UserActions
{
    /// <summary>
    /// Undo/Redo for a change of a layer's parent (parent index -1: no parent)
    /// </summary>
    public class UserActionLayerParentChanged : UserActionBase
    {
        public int LayerIndex { get; set; }
        public int OldParentLayerIndex { get; set; }
        public int NewParentLayerIndex { get; set; }

        public UserActionLayerParentChanged()
        {
            Action = UserActionTypes.LayerParentChanged;
        }

        public override void DoUndo()
        {
            SetParent(OldParentLayerIndex);
        }

        public override void DoRedo()
        {
            SetParent(NewParentLayerIndex);
        }

        private void SetParent(int parentLayerIndex)
        {
            CompLayerBase layer = LfsRecordController.project.Layers[LayerIndex];
            // Any index below 0 clears the parent. The transform matrix is rebuilt afterwards
            // because it depends on the parent, and then the layer is flagged for a full value
            // update.
            layer.ParentLayer = (parentLayerIndex > -1) ? LfsRecordController.project.Layers[parentLayerIndex] : null;
            layer.SetCurrentTransformMatrix();
            layer.UpdatedCurrentValues = CompLayerPropertyUpdateTypes.All;
        }
    }
}
