using System;

namespace LFSRecord2.Model.UserActions
{
    /// <summary>
    /// Action has a protected setter, so each subclass records its own type in its constructor.
    /// </summary>
    public abstract class UserActionBase
    {
        #region Public Properties
        /// <summary>
        /// Type of user action
        /// </summary>
        public UserActionTypes Action { get; protected set; }
        #endregion

        #region Public Methods
        /// <summary>
        /// Undo actions
        /// </summary>
        public abstract void DoUndo();

        /// <summary>
        /// redo actions
        /// </summary>
        public abstract void DoRedo();
        #endregion
    }
}
