/*
 * A double-valued audio layer property whose value is clamped to a MinValue to MaxValue range and
 * announced to bindings on each set. The constructor fills the base metadata, fixes the value type
 * to Double and starts the current value at the default.
 */
using System;

using System.ComponentModel;

using LFSRecord2.Model.Undo;
using LFSRecord2.Model.Media;

using System.Xml.Serialization;
using System.Xml.Schema;
using LFSRecord2.Events;


namespace LFSRecord2.Model
{
    public class AudioLayerPropertyDouble : AudioLayerPropertyBase
    {
        private double _currentValue;
        public double DefaultValue { get; private set; }
        public double CurrentValue
        {
            get { return _currentValue; }
            // Clamps before storing: with MinValue 0, assigning -5 stores 0. The notification
            // fires on every set, even when the stored value is unchanged.
            set
            {
                if (value < MinValue)
                {
                    value = MinValue;
                }
                else if (value > MaxValue)
                {
                    value = MaxValue;
                }

                _currentValue = value;

                OnPropertyChanged("CurrentValue");
            }
        }

        protected override void Dispose(Boolean disposing)
        {
            base.Dispose(disposing);
        }

        /// <summary>
        /// The default bounds span the whole double range, so nothing is clamped until a caller
        /// narrows them; they are plain fields, and changing them does not re-clamp the current
        /// value.
        /// </summary>
        public Double MinValue = Double.MinValue;
        public Double MaxValue = Double.MaxValue;


        public AudioLayerPropertyDouble(AudioLayer parentLayer, Int32 propertyIndex, String propertyName, Double defaultValue, LayerPropertyValueMeaning propertyValueMeaning)
            : base()
        {
            ParentLayer = parentLayer;

            PropertyIndex = propertyIndex;
            PropertyName = propertyName;
            PropertyValueType = LayerPropertyValueTypes.Double;
            PropertyValueMeaning = propertyValueMeaning;

            DefaultValue = defaultValue;
            // Assigns the backing field directly, so the default is neither clamped nor announced.
            _currentValue = DefaultValue;
        }
    }
}
