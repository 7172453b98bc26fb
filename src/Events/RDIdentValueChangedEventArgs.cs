/*
 * Carries the previous and new RDIdent values of a change so that event handlers can compare or
 * restore them.
 */
using System;
using LFSRecord2.Model;

namespace LFSRecord2.Events
{
    public class RDIdentValueChangedEventArgs : EventArgs
    {
        public RDIdent OldValue { get; set; }
        public RDIdent NewValue { get; set; }

        public RDIdentValueChangedEventArgs(RDIdent oldValue, RDIdent newValue)
        {
            this.OldValue = oldValue;
            this.NewValue = newValue;
        }
    }
}
