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
        /// The added key frame as it was when added
        /// </summary>
        public KeyFrameDataBase KeyFrame { get; set; }

        public UserActionAddKeyframe()
        {
            Action = UserActionTypes.AddKeyFrame;
        }

        public override void DoUndo()
        {
            LfsRecordController.project.DeleteKeyFrame(LayerIndex, PropertyIndex, KeyFrame.UniqueID);
        }

        public override void DoRedo()
        {
            LfsRecordController.project.ReinstateKeyFrame(LayerIndex, PropertyIndex, KeyFrame);
        }
    }
}
