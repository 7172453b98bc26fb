using System.Collections.Generic;
using LFSRecord2.Model.UserActions;

namespace LFSRecord2.Model.Undo
{
    /// <summary>
    /// Custom data Structure that
    /// allows to undo level by level
    /// </summary>
    public class UndoLevel
    {
        /// <summary>
        /// Only this class assigns the list, once in the constructor, so callers add to it rather
        /// than replace it.
        /// </summary>
        public List< UserActionBase > Actions
        {
            get;
            private set;
        }

        public UndoLevel()
        {
            Actions = new List< UserActionBase >();
        }
    }
}
