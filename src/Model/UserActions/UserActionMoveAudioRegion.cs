namespace LFSRecord2.Model.UserActions
{
    /// <summary>
    /// Undoable shift of one audio region's time offset, found by layer index and unique ID.
    /// </summary>
    public class UserActionMoveAudioRegion : UserActionBase
    {
        // LayerIndex
        public int LayerIndex { get; set; }
        // Region Unique ID
        public int RegionUniqueID { get; set; }
        // Move Offset
        public double MoveOffset { get; set; }


        public UserActionMoveAudioRegion()
        {
            Action = UserActionTypes.MoveAudioRegion;
        }

        public override void DoUndo()
        {
            // Loop through all regions of this layer and find the matching ID to find the one we are looking for
            foreach (AudioRegion region in LfsRecordController.project.AudioLayers[LayerIndex].AudioRegions)
            {
                if(region.UniqueID == RegionUniqueID)
                {
                    // Subtracting the offset that redo adds keeps undo and redo exact inverses. If
                    // no region matches, nothing changes.
                    region.TimeOffset -= MoveOffset;
                    // IDs are unique within a layer, so the first match is the only one.
                    break; 
                }
            }
        }

        public override void DoRedo()
        {
            // Loop through all regions of this layer and find the matching ID to find the one we are looking for
            foreach (AudioRegion region in LfsRecordController.project.AudioLayers[LayerIndex].AudioRegions)
            {
                if (region.UniqueID == RegionUniqueID)
                {
                    region.TimeOffset += MoveOffset;
                    break;
                }
            }
        }
    }
}
