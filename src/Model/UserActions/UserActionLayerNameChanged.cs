/*
 * Writes a layer's old name back on undo and its new name on redo. LayerType chooses the list:
 * Audio looks LayerIndex up in AudioLayers and every other type looks it up in Layers, so the same
 * index names different layers for the two kinds.
 */
namespace LFSRecord2.Model.UserActions
{
    /// <summary>
    /// Undo/Redo for renaming a layer (an audio layer if LayerType is Audio)
    /// </summary>
    public class UserActionLayerNameChanged : UserActionBase
    {
        public CompLayerTypes LayerType { get; set; }
        public int LayerIndex { get; set; }
        public string OldName { get; set; }
        public string NewName { get; set; }

        public UserActionLayerNameChanged()
        {
            Action = UserActionTypes.LayerNameChanged;
        }

        public override void DoUndo()
        {
            SetName(OldName);
        }

        public override void DoRedo()
        {
            SetName(NewName);
        }

        private void SetName(string name)
        {
            if (LayerType == CompLayerTypes.Audio)
            {
                LfsRecordController.project.AudioLayers[LayerIndex].LayerName = name;
            }
            else
            {
                LfsRecordController.project.Layers[LayerIndex].LayerName = name;
            }
        }
    }
}
