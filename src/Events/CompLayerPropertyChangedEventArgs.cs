/*
 * Event data naming a changed layer property, its sender and a refresh flag.
 */
namespace LFSRecord2.Events
{
    public struct CompLayerPropertyChangedEventArgs
    {
        public object Sender { get; set; }
        public string PropertyType { get; set; }
        public bool UpdateCurrentValues { get; set; }
    }
}
