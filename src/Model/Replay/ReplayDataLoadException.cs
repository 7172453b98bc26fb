using System;

namespace LFSRecord2.Model.Replay
{
    /// <summary>
    /// Thrown when a replay data file cannot be loaded
    /// </summary>
    public class ReplayDataLoadException : Exception
    {
        public ReplayDataLoadException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Keeps the underlying failure as InnerException, so the cause of the load error stays
        /// available.
        /// </summary>
        public ReplayDataLoadException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
