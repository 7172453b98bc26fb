using System;
using InSimDotNet.Packets;

namespace LFSRecord2.Model.Replay
{
    /// <summary>
    /// Event arguments for an error reported while recording a replay
    /// </summary>
    public class ReplayRecordingErrorEventArgs : EventArgs
    {
        /// <summary>
        /// Error code reported by the game; ErrorMessage holds the separate text meant for display.
        /// Both are fixed once the constructor has run.
        /// </summary>
        public ReplayError RipError
        {
            get;
            private set;
        }

        public string ErrorMessage
        {
            get;
            private set;
        }

        /// <summary>
        /// Notifier event constructor
        /// </summary>
        /// <param name="rError">The error code returned by the game</param>
        /// <param name="errorMessage">The custom error message to be displayed</param>
        public ReplayRecordingErrorEventArgs( ReplayError rError, string errorMessage )
        {
            RipError = rError;
            ErrorMessage = errorMessage;
        }
    }
}
