/*
 * Records a layer addition so it can be undone and redone. Undo deletes the layer at LayerIndex.
 * Redo adds a new layer of the same type and name.
 */
namespace LFSRecord2.Model.UserActions
{
	public class UserActionAddLayer : UserActionBase
	{
		public CompLayerTypes LayerType { get; set; }

		public int LayerIndex { get; set; }

		public string LayerName { get; set; }

		public UserActionAddLayer()
		{
			this.Action = UserActionTypes.AddLayer;
		}

		public override void DoUndo()
		{
			// Audio layers live in their own list, so for them LayerIndex is looked up in
			// AudioLayers, and for every other type in Layers. The index must still point at the
			// added layer when undo runs.
			if (this.LayerType == CompLayerTypes.Audio)
				LfsRecordController.project.DeleteLayer(LfsRecordController.project.AudioLayers[this.LayerIndex]);
			else
				LfsRecordController.project.DeleteLayer(LfsRecordController.project.Layers[this.LayerIndex]);
		}

		public override void DoRedo()
		{
			// Any layer type without a case here is not re-added on redo.
			switch (this.LayerType)
			{
				case CompLayerTypes.LookCamera:
					LfsRecordController.project.AddLookCamera(this.LayerName, -1);
					break;

				case CompLayerTypes.FreeCamera:
					LfsRecordController.project.AddFreeCamera(this.LayerName, -1);
					break;

				case CompLayerTypes.Null:
					LfsRecordController.project.AddNull(this.LayerName, -1);
					break;

				case CompLayerTypes.ReplayControl:
					LfsRecordController.project.AddReplayControl(this.LayerName, -1);
					break;

				case CompLayerTypes.ReplayData:
					LfsRecordController.project.AddReplayData(this.LayerName, -1);
					break;

				case CompLayerTypes.Audio:
					LfsRecordController.project.AddAudio(this.LayerName, -1);
					break;
			}
		}
	}
}
