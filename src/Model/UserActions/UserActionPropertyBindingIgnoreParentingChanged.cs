/*
 * Records a change to a property's BoundPropertyIgnoreParent flag, addressed by layer and property
 * index. Redo applies Ignore and undo applies its negation, and both then set the layer's
 * UpdatedCurrentValues to All.
 */
namespace LFSRecord2.Model.UserActions
{
	public class UserActionPropertyBindingIgnoreParentingChanged : UserActionBase
    {
        // LayerIndex
        public int LayerIndex { get; set; }
        // PropertyIndex
        public int PropertyIndex { get; set; }
        // Ignore Value
        public bool Ignore { get; set; }


        public UserActionPropertyBindingIgnoreParentingChanged()
        {
            Action = UserActionTypes.PropertyBindingIgnoreParentingChanged;
        }

        /// <summary>
        /// Only the new value is stored, so undo assumes the old one was its opposite; for example,
        /// Ignore = true restores false.
        /// </summary>
        public override void DoUndo()
        {
            // The opposite from what we have set
            LfsRecordController.project.Layers[LayerIndex].Properties[PropertyIndex].BoundPropertyIgnoreParent = !Ignore;

            // Set this layer as edited
            LfsRecordController.project.Layers[LayerIndex].UpdatedCurrentValues = CompLayerPropertyUpdateTypes.All;
        }

        public override void DoRedo()
        {
			LfsRecordController.project.Layers[LayerIndex].Properties[PropertyIndex].BoundPropertyIgnoreParent = Ignore;
			LfsRecordController.project.Layers[LayerIndex].UpdatedCurrentValues = CompLayerPropertyUpdateTypes.All;
        }
    }
}
