/*
 * Event data naming which viewport view was chosen and by whom.
 */
using LFSRecord2.Model;

namespace LFSRecord2.Events
{
    public struct ViewportViewChangedEventArgs
    {
        public object Sender { get; set; }
        public ViewportViews View { get; set; }
    }
}
