/*
 * Declares a delegate in the dialog layer that takes one double argument named complete.
 */
namespace LFSRecord2.View.Dialogs
{
    public delegate void MCIRecordProgressCallback(double complete);
}
