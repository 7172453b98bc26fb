/*
 * Undoable deletion of a compositing layer: undo reinstates the saved layer data, and redo deletes
 * the layer at LayerIndex again.
 */
using System;

using LFSRecord2.Events;
using LFSRecord2.Model.Undo;

namespace LFSRecord2.Model.UserActions
{
  /// <summary>
  /// useraction for deleting a compositing layer.
  /// </summary>
	public class UserActionDeleteLayer:UserActionBase
  {
    //
    // Public Properties
    //
    public int LayerIndex { get; set; }
    public LayerData Layer { get; set; }

    //
    // Constructor
    //
    public UserActionDeleteLayer() : base()
    {
      Action = UserActionTypes.DeleteLayer;
    }

    //
    // Public funcitons
    //
    public override void DoUndo()
    {
      LfsRecordController.project.ReinstateLayer(Layer);
      // The restored layer is found through the index in its saved data and flagged so that all
      // its current values are updated.
      LfsRecordController.project.Layers[Layer.LayerIndex].UpdatedCurrentValues = CompLayerPropertyUpdateTypes.All;

    }

    public override void DoRedo()
    {
      LfsRecordController.project.DeleteLayer(LfsRecordController.project.Layers[LayerIndex]);
    }
  }
}
