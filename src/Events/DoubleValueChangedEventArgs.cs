/*
 * Event arguments holding a double's value before and after a change; both stay settable after
 * construction.
 */
using System;

namespace LFSRecord2.Events
{
    public class DoubleValueChangedEventArgs : EventArgs
    {
        public double OldValue { get; set; }
        public double NewValue { get; set; }

        public DoubleValueChangedEventArgs(double oldValue, double newValue)
        {
            this.OldValue = oldValue;
            this.NewValue = newValue;
        }
    }
}
