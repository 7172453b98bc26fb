/*
 * Records a replay data identifier before and after a change and writes one back: DoUndo writes
 * the old value and DoRedo the new one, both through SetValue. KeyFrameIndex chooses the target.
 * The value -1 means the property's own current value, and any other index means the key frame at
 * that list position.
 */
using LFSRecord2.Misc;

namespace LFSRecord2.Model.UserActions
{
    /// <summary>
    /// Undo/Redo for a change of a replay data identifier value (KeyFrameIndex -1: the property's current value)
    /// </summary>
    public class UserActionKeyFrameRDIdentChanged : UserActionBase
    {
        public int LayerIndex { get; set; }
        public int PropertyIndex { get; set; }
        public int KeyFrameIndex { get; set; }
        public RDIdent OldValue { get; set; }
        public RDIdent NewValue { get; set; }

        public UserActionKeyFrameRDIdentChanged()
        {
            Action = UserActionTypes.KeyFrameRDIdentChanged;
        }

        public override void DoUndo()
        {
            SetValue(OldValue, "undoing");
        }

        public override void DoRedo()
        {
            SetValue(NewValue, "redoing");
        }

        private void SetValue(RDIdent value, string doing)
        {
            CompLayerPropertyBase prop = LfsRecordController.project.Layers[LayerIndex].Properties[PropertyIndex];
            // The casts throw if the property is not an RDIdent property, or if the key frame is
            // not an RD key frame.
            if (KeyFrameIndex == -1)
            {
                ((CompLayerPropertyRDIdent)prop).CurrentValue = value;
            }
            else
            {
                if (KeyFrameIndex > prop.KeyFrames.Count - 1)
                {
                    Logger.LogError("Invalid keyframe reference while " + doing + " kfRDIdentValueAction");
                    return;
                }
                ((CustomRDKeyFrame)prop.KeyFrames[KeyFrameIndex]).Value = value;
            }

            // Both branches flag the whole layer through UpdatedCurrentValues, so the written
            // value is taken up.
            LfsRecordController.project.Layers[LayerIndex].UpdatedCurrentValues = CompLayerPropertyUpdateTypes.All;
        }
    }
}
