using LFSRecord2.Misc;

namespace LFSRecord2.Model.UserActions
{
    /// <summary>
    /// Undo/Redo for keyframe ease change action
    /// </summary>
    public class UserActionKeyFrameEaseChanged : UserActionBase
    {
        #region "Public Properties"
        /// <summary>
        /// layer index of keyframe whose ease has been changed
        /// </summary>
        public int LayerIndex { get; set; }

        /// <summary>
        /// Property index of keyframe whose ease has been changed
        /// </summary>
        public int PropertyIndex { get; set; }

        /// <summary>
        /// index of keyframe whose ease has been changed
        /// </summary>
        public int KeyFrameIndex { get; set; }

        /// <summary>
        /// old ease in value of keyframe
        /// </summary>
        public double OldEaseIn { get; set; }

        /// <summary>
        /// new ease in value of keyframe
        /// </summary>
        public double NewEaseIn { get; set; }

        /// <summary>
        /// old ease out value of keyframe
        /// </summary>
        public double OldEaseOut { get; set; }

        /// <summary>
        /// new ease out value of keyframe
        /// </summary>
        public double NewEaseOut { get; set; }
        #endregion

        #region Public Methods
        /// <summary>
        /// Constructor
        /// </summary>
        public UserActionKeyFrameEaseChanged()
        {
            // Tags this instance so code holding a UserActionBase can tell which action it is.
            Action = UserActionTypes.KeyFrameEaseChanged;
        }

        /// <summary>
        /// Restore the old ease values
        /// </summary>
        public override void DoUndo()
        {
            // The check only logs and does not return, so an out-of-range keyframe index still
            // throws on the assignment below; bad layer or property indices throw inside the check
            // itself.
            if (KeyFrameIndex > LfsRecordController.project.Layers[LayerIndex].Properties[PropertyIndex].KeyFrames.Count - 1)
            {
                Logger.LogError("Invalid keyframe reference while undoing kfEaseAction");
            }

            // Indices are positional, so they find the right keyframe only if nothing was inserted
            // or removed before it since the action was recorded.
            LfsRecordController.project.Layers[LayerIndex].Properties[PropertyIndex].KeyFrames[KeyFrameIndex].EaseInValue
                = OldEaseIn;

            LfsRecordController.project.Layers[LayerIndex].Properties[PropertyIndex].KeyFrames[KeyFrameIndex].EaseOutValue
                = OldEaseOut;
        }

        /// <summary>
        /// Apply the new ease values
        /// </summary>
        public override void DoRedo()
        {
            // Mirrors DoUndo with the new values; undo then redo leaves the eases at NewEaseIn and
            // NewEaseOut.
            if (KeyFrameIndex > LfsRecordController.project.Layers[LayerIndex].Properties[PropertyIndex].KeyFrames.Count - 1)
            {
                Logger.LogError("Invalid keyframe reference while redoing kfEaseAction");
            }

            LfsRecordController.project.Layers[LayerIndex].Properties[PropertyIndex].KeyFrames[KeyFrameIndex].EaseInValue
                = NewEaseIn;

            LfsRecordController.project.Layers[LayerIndex].Properties[PropertyIndex].KeyFrames[KeyFrameIndex].EaseOutValue
                = NewEaseOut;
        }
        #endregion
    }
}
