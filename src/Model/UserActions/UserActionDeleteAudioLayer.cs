/*
 * Undoable deletion of an audio layer: undo reinstates the saved layer data, and redo deletes the
 * audio layer at LayerIndex again.
 */
using System;

using LFSRecord2.Model.Undo;
using LFSRecord2.Events;

namespace LFSRecord2.Model.UserActions
{
	public class UserActionDeleteAudioLayer:UserActionBase
	{
    //
    // Public Properties
    //
    public int LayerIndex { get; set; }
    public AudioLayerData Layer { get; set; }

    //
    // Constructor
    //
    public UserActionDeleteAudioLayer()
      : base()
    {
      Action = UserActionTypes.DeleteAudioLayer;
    }

    //
    // Public funcitons
    //
    public override void DoUndo()
    {
      LfsRecordController.project.ReinstateLayer(Layer);
    }

    public override void DoRedo()
    {
      // Redo looks the layer up by its stored index.
      LfsRecordController.project.DeleteLayer(LfsRecordController.project.AudioLayers[LayerIndex]);
    }
	}
}
