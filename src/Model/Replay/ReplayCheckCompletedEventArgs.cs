using System;
using System.Collections.ObjectModel;

namespace LFSRecord2.Model.Replay
{
    /// <summary>
    /// Event arguments for the end of the check of all replay sections
    /// </summary>
    public class ReplayCheckCompletedEventArgs : EventArgs
    {
        /// <summary>
        /// The importer's own collection, with ReplayLength and ReplayError filled in per section.
        /// </summary>
        public Collection<ImportRpdSectionInfo> RInfo { get; private set; }

        public ReplayCheckCompletedEventArgs(Collection<ImportRpdSectionInfo> rInfo)
        {
            RInfo = rInfo;
        }
    }
}
