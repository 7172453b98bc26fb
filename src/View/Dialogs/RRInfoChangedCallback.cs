/*
 * Declares a delegate in the dialog layer that takes one LFSReplaySectionInfo object.
 */
using LFSRecord2.Structures;

namespace LFSRecord2.View.Dialogs
{
    public delegate void RRInfoChangedCallback(LFSReplaySectionInfo rrInfo);
}
