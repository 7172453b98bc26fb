/*
 * Records a key frame being shifted in time, found by layer index, property index and the key
 * frame's UniqueID. Undo subtracts FrameOffset and redo adds it back.
 */
namespace LFSRecord2.Model.UserActions
{
    public class UserActionMoveKeyFrame : UserActionBase
    {
        public int LayerIndex { get; set; }
        public int PropertyIndex { get; set; }
        public int UniqueID { get; set; }
        public int FrameOffset { get; set; }

        public UserActionMoveKeyFrame()
        {
            this.Action = UserActionTypes.MoveKeyFrame;
        }

        public override void DoUndo()
        {
            // Only the first key frame with a matching UniqueID is shifted; if none matches,
            // nothing moves, but the sort and refresh below still run.
            foreach (CustomKeyFrame kf in LfsRecordController.project.Layers[this.LayerIndex].Properties[this.PropertyIndex].KeyFrames)
            {
                if (kf.UniqueID == this.UniqueID)
                {
                    kf.FrameNum -= this.FrameOffset;
                    break;
                }
            }
            // Re-sorting is needed because the shift can carry the key frame past its neighbours;
            // e.g. with FrameOffset 5, a key frame that redo moved from 20 to 25 returns to 20
            // here.
            LfsRecordController.project.SortKeyFrames(LfsRecordController.project.Layers[this.LayerIndex].Properties[this.PropertyIndex]);

            LfsRecordController.project.Layers[this.LayerIndex].UpdatedCurrentValues = CompLayerPropertyUpdateTypes.All;
        }

        public override void DoRedo()
        {
            foreach (CustomKeyFrame kf in LfsRecordController.project.Layers[this.LayerIndex].Properties[this.PropertyIndex].KeyFrames)
            {
                if (kf.UniqueID == this.UniqueID)
                {
                    kf.FrameNum += this.FrameOffset;
                    break;
                }
            }
            LfsRecordController.project.SortKeyFrames(LfsRecordController.project.Layers[this.LayerIndex].Properties[this.PropertyIndex]);

            LfsRecordController.project.Layers[this.LayerIndex].UpdatedCurrentValues = CompLayerPropertyUpdateTypes.All;
        }
    }
}
