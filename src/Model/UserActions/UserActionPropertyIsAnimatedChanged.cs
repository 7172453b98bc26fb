/*
 * Undoes and redoes a change to whether a property is animated. IsAnimated holds the state after
 * the change, so undo writes its negation and redo writes it back.
 */
using System;

namespace LFSRecord2.Model.UserActions
{
	public class UserActionPropertyIsAnimatedChanged : UserActionBase
	{
		public Int32 LayerIndex
		{
			get;
			set;
		}

		public Int32 PropertyIndex
		{
			get;
			set;
		}

		public Boolean IsAnimated
		{
			get;
			set;
		}

		public UserActionPropertyIsAnimatedChanged()
		{
			this.Action = UserActions.UserActionTypes.PropertyIsAnimatedChanged;
		}

		public override void DoUndo()
		{
			// Initializing is true only while IsAnimated is being assigned, then reset.
			LfsRecordController.project.Layers[this.LayerIndex].Properties[this.PropertyIndex].Initializing = true;
			LfsRecordController.project.Layers[this.LayerIndex].Properties[this.PropertyIndex].IsAnimated = !this.IsAnimated;
			LfsRecordController.project.Layers[this.LayerIndex].Properties[this.PropertyIndex].Initializing = false;
		}

		public override void DoRedo()
		{
			LfsRecordController.project.Layers[this.LayerIndex].Properties[this.PropertyIndex].Initializing = true;
			LfsRecordController.project.Layers[this.LayerIndex].Properties[this.PropertyIndex].IsAnimated = this.IsAnimated;
			LfsRecordController.project.Layers[this.LayerIndex].Properties[this.PropertyIndex].Initializing = false;
		}
	}
}
