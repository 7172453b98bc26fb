/*
 * Records a key frame's options before and after a change and writes one set back: DoUndo writes
 * the old options and DoRedo the new ones, both through SetOptions. The key frame is found by
 * layer, property and list position, so the list must be as it was when the change was recorded.
 * Undoing the later actions of the level first brings it back to that state.
 */
using LFSRecord2.Misc;

namespace LFSRecord2.Model.UserActions
{
    /// <summary>
    /// Undo/Redo for a change of a key frame's options (auto bezier, hold)
    /// </summary>
    public class UserActionKeyFrameOptionChanged : UserActionBase
    {
        public int LayerIndex { get; set; }
        public int PropertyIndex { get; set; }
        public int KeyFrameIndex { get; set; }
        public CustomKeyFrameOptions OldOptions { get; set; }
        public CustomKeyFrameOptions NewOptions { get; set; }

        public UserActionKeyFrameOptionChanged()
        {
            Action = UserActionTypes.KeyFrameOptionChanged;
        }

        public override void DoUndo()
        {
            SetOptions(OldOptions, "undoing");
        }

        public override void DoRedo()
        {
            SetOptions(NewOptions, "redoing");
        }

        private void SetOptions(CustomKeyFrameOptions options, string doing)
        {
            CompLayerPropertyBase prop = LfsRecordController.project.Layers[LayerIndex].Properties[PropertyIndex];
            // An index past the last key frame is logged with the word undoing or redoing, and
            // nothing changes.
            if (KeyFrameIndex > prop.KeyFrames.Count - 1)
            {
                Logger.LogError("Invalid keyframe reference while " + doing + " kfOptionAction");
                return;
            }

            prop.KeyFrames[KeyFrameIndex].Options = options;
            LfsRecordController.project.Layers[LayerIndex].UpdatedCurrentValues = CompLayerPropertyUpdateTypes.All;
        }
    }
}
