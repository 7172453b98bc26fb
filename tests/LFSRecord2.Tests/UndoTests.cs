/*
 * Drives UndoManager with a stub action that only appends "undo name" or "redo name" to a list,
 * and then checks the order of that list. Each Commit call turns every action added since the last
 * commit into one undo level. The tests cover the order inside a level, walking back and forth
 * through levels, redo history being dropped by a new commit or by an uncommitted action, empty
 * stacks and Reset.
 */
using System.Collections.Generic;
using LFSRecord2.Model.Undo;
using LFSRecord2.Model.UserActions;
using Xunit;

namespace LFSRecord2.Tests
{
    public class UndoTests
    {
        /// <summary>
        /// Writes "undo name" / "redo name" to a shared log
        /// </summary>
        private class LoggedAction : UserActionBase
        {
            private readonly string _name;
            private readonly List<string> _log;

            public LoggedAction(string name, List<string> log)
            {
                _name = name;
                _log = log;
                // The action type chosen here has no bearing on the log these tests compare.
                Action = UserActionTypes.AddLayer;
            }

            public override void DoUndo()
            {
                _log.Add("undo " + _name);
            }

            public override void DoRedo()
            {
                _log.Add("redo " + _name);
            }
        }

        /// <summary>
        /// xUnit builds a new instance for each test, so the log and the manager start empty every
        /// time.
        /// </summary>
        private readonly List<string> _log = new List<string>();
        private readonly UndoManager _undo = new UndoManager();

        /// <summary>
        /// All names passed to one call form a single undo level, because CommitUserActions runs
        /// only once after they are all added.
        /// </summary>
        private void Commit(params string[] names)
        {
            foreach (string name in names)
            {
                _undo.AddUserAction(new LoggedAction(name, _log));
            }
            _undo.CommitUserActions();
        }

        [Fact]
        public void Undo_RevertsTheLastLevelLastActionFirst_RedoReappliesItFirstActionFirst()
        {
            Commit("a");
            Commit("b", "c");

            Assert.True(_undo.DoUndo());
            Assert.True(_undo.DoRedo());

            // Undo reverses the level "b, c" last action first, and Redo replays it in the order
            // it was recorded. The earlier level "a" is not touched.
            Assert.Equal(new[] { "undo c", "undo b", "redo b", "redo c" }, _log);
        }

        [Fact]
        public void UndoAndRedo_WalkBackAndForthThroughTheLevels()
        {
            Commit("a");
            Commit("b");

            _undo.DoUndo();
            _undo.DoUndo();
            // After both levels are undone, no further undo is possible and the call returns false
            // without logging anything.
            Assert.False(_undo.DoUndo());
            _undo.DoRedo();
            _undo.DoRedo();
            Assert.False(_undo.DoRedo());

            Assert.Equal(new[] { "undo b", "undo a", "redo a", "redo b" }, _log);
        }

        [Fact]
        public void NewCommit_ClearsTheRedoLevels()
        {
            Commit("a");
            _undo.DoUndo();
            // Committing "b" after undoing "a" discards "a" from the redo history, so it is never
            // redone.
            Commit("b");

            Assert.False(_undo.DoRedo());
            Assert.Equal(new[] { "undo a" }, _log);
        }

        [Fact]
        public void Redo_AfterANewUncommittedAction_CommitsItAndRedoesNothing()
        {
            Commit("a");
            _undo.DoUndo();
            _undo.AddUserAction(new LoggedAction("b", _log));

            // The pending "b" is committed as a new level, which clears the redo of "a", and
            // nothing is redone. Undo then reverts "b", and no level remains below it.
            Assert.False(_undo.DoRedo());
            Assert.True(_undo.DoUndo());
            Assert.False(_undo.DoUndo());
            Assert.Equal(new[] { "undo a", "undo b" }, _log);
        }

        [Fact]
        public void UndoAndRedo_WithNothingRecorded_ReturnFalse()
        {
            // A commit with no actions added creates no level, so both calls find nothing to do.
            _undo.CommitUserActions();

            Assert.False(_undo.DoUndo());
            Assert.False(_undo.DoRedo());
            Assert.Empty(_log);
        }

        [Fact]
        public void Undo_RevertsActionsRecordedSinceTheLastCommit()
        {
            Commit("a");
            _undo.AddUserAction(new LoggedAction("b", _log));

            // Uncommitted actions are undone first and on their own, leaving the committed "a" in
            // place.
            Assert.True(_undo.DoUndo());
            Assert.Equal(new[] { "undo b" }, _log);
        }

        [Fact]
        public void Reset_ForgetsRecordedAndUndoneLevels()
        {
            Commit("a");
            Commit("b");
            _undo.DoUndo();
            _undo.AddUserAction(new LoggedAction("c", _log));

            // Reset drops the committed "a", the undone "b" held for redo and the pending "c",
            // without running any of their undo code.
            _undo.Reset();

            Assert.False(_undo.DoUndo());
            Assert.False(_undo.DoRedo());
            Assert.Equal(new[] { "undo b" }, _log);
        }
    }
}
