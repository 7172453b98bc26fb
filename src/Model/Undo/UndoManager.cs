using System.Collections.Generic;
using LFSRecord2.Model.UserActions;

namespace LFSRecord2.Model.Undo
{
    /// <summary>
    /// Collects user actions into undo levels and undoes / redoes them level by level
    /// </summary>
    public class UndoManager
    {
        private UndoLevel _currentLevel = new UndoLevel();
        private readonly Stack<UndoLevel> _undoLevels = new Stack<UndoLevel>();
        private readonly Stack<UndoLevel> _redoLevels = new Stack<UndoLevel>();

        /// <summary>
        /// Adds an action to the level that is being recorded
        /// </summary>
        public void AddUserAction(UserActionBase action)
        {
            _currentLevel.Actions.Add(action);
        }

        /// <summary>
        /// Closes the level that is being recorded, so that one undo reverts all its actions.
        /// A new level clears the redo levels.
        /// </summary>
        public void CommitUserActions()
        {
            if (_currentLevel.Actions.Count == 0)
            {
                return;
            }

            _undoLevels.Push(_currentLevel);
            _redoLevels.Clear();
            _currentLevel = new UndoLevel();
        }

        /// <summary>
        /// Undoes the actions of the last level, last action first
        /// </summary>
        /// <returns>false if there was nothing to undo</returns>
        public bool DoUndo()
        {
            CommitUserActions();
            if (_undoLevels.Count == 0)
            {
                return false;
            }

            UndoLevel level = _undoLevels.Pop();
            for (int i = level.Actions.Count - 1; i >= 0; i--)
            {
                level.Actions[i].DoUndo();
            }
            _redoLevels.Push(level);
            return true;
        }

        /// <summary>
        /// Redoes the actions of the last undone level, first action first.
        /// Actions recorded since the last commit are committed first, which clears the redo levels.
        /// </summary>
        /// <returns>false if there was nothing to redo</returns>
        public bool DoRedo()
        {
            CommitUserActions();
            if (_redoLevels.Count == 0)
            {
                return false;
            }

            UndoLevel level = _redoLevels.Pop();
            foreach (UserActionBase action in level.Actions)
            {
                action.DoRedo();
            }
            _undoLevels.Push(level);
            return true;
        }

        /// <summary>
        /// Forgets all levels and recorded actions (new or loaded project)
        /// </summary>
        public void Reset()
        {
            _currentLevel = new UndoLevel();
            _undoLevels.Clear();
            _redoLevels.Clear();
        }
    }
}
