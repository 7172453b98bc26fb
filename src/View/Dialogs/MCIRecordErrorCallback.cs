/*
 * Declares a delegate in the dialog layer that takes a single ReplayError argument.
 */
using Spark.Packets;

namespace LFSRecord2.View.Dialogs
{
    public delegate void MCIRecordErrorCallback(ReplayError ripError);
}
