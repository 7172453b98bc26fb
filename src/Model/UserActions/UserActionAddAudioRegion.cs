using LFSRecord2.Model.Undo;

namespace LFSRecord2.Model.UserActions
{
    /// <summary>
    /// Undo/Redo for adding an audio region to an audio layer
    /// </summary>
    public class UserActionAddAudioRegion : UserActionBase
    {
        public int LayerIndex { get; set; }

        /// <summary>
        /// The added region as it was when added
        /// </summary>
        public AudioRegionData RegionData { get; set; }

        public UserActionAddAudioRegion()
        {
            Action = UserActionTypes.AddAudioRegion;
        }

        public override void DoUndo()
        {
            LfsRecordController.project.DeleteAudioRegion(LayerIndex, RegionData.UniqueID);
        }

        public override void DoRedo()
        {
            LfsRecordController.project.AudioLayers[LayerIndex].ReinstateAudioRegion(RegionData);
        }
    }
}
