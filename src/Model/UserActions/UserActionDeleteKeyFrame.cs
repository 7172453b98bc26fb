using LFSRecord2.Model.Undo;

namespace LFSRecord2.Model.UserActions
{
    /// <summary>
    /// Undo/Redo for deleting a key frame from a property
    /// </summary>
    public class UserActionDeleteKeyFrame : UserActionBase
    {
        public int LayerIndex { get; set; }
        public int PropertyIndex { get; set; }

        /// <summary>
        /// The deleted key frame as it was before deletion
        /// </summary>
        public KeyFrameDataBase KeyFrame { get; set; }

        public UserActionDeleteKeyFrame()
        {
            Action = UserActionTypes.DeleteKeyFrame;
        }

        public override void DoUndo()
        {
            LfsRecordController.project.ReinstateKeyFrame(LayerIndex, PropertyIndex, KeyFrame);
        }

        public override void DoRedo()
        {
            LfsRecordController.project.DeleteKeyFrame(LayerIndex, PropertyIndex, KeyFrame.UniqueID);
        }
    }
}
