using System.Linq;
using LFSRecord2.Model.Undo;

namespace LFSRecord2.Model.UserActions
{
    /// <summary>
    /// Undo/Redo for adding a key frame to a property
    /// </summary>
    public class UserActionAddKeyframe : UserActionBase
    {
        public int LayerIndex { get; set; }
        public int PropertyIndex { get; set; }

        /// <summary>
        /// The added key frame as it was when added, and as it was when last undone
        /// </summary>
        public KeyFrameDataBase KeyFrame { get; set; }

        public UserActionAddKeyframe()
        {
            Action = UserActionTypes.AddKeyFrame;
        }

        public override void DoUndo()
        {
            // the later actions of its undo level are undone first: keep the key as it is now, so that redo brings it back the same
            CustomKeyFrame kf = LfsRecordController.project.Layers[LayerIndex].Properties[PropertyIndex].KeyFrames.FirstOrDefault(k => k.UniqueID == KeyFrame.UniqueID);
            if (kf != null)
            {
                KeyFrame = kf.DataStructure();
            }
            LfsRecordController.project.DeleteKeyFrame(LayerIndex, PropertyIndex, KeyFrame.UniqueID);
        }

        public override void DoRedo()
        {
            LfsRecordController.project.ReinstateKeyFrame(LayerIndex, PropertyIndex, KeyFrame);
        }
    }
}
