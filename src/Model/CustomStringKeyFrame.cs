using LFSRecord2.Model.Undo;

namespace LFSRecord2.Model
{
    /// <summary>
    /// A key frame holding a string; its value holds until the next key frame.
    /// </summary>
    public class CustomStringKeyFrame : CustomKeyFrame
    {
        /// <summary>
        /// Stored as given, null included; the constructor sets it without raising a change
        /// notification.
        /// </summary>
        private string _value;

        /// <summary>
        /// Gets or sets the value.
        /// </summary>
        public string Value
        {
            get { return _value; }
            set
            {
                _value = value;
                // The name passed must match the property name, or bindings on Value will not
                // refresh.
                OnPropertyChanged("Value");
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CustomStringKeyFrame" /> class.
        /// </summary>
        public CustomStringKeyFrame(int frame, string newValue)
            : base(frame)
        {
            _value = newValue;
            KeyFrameType = CustomKeyFrameTypes.String;
        }

        /// <summary>
        /// Needs ParentProperty and ParentLayer set, since their indices are read here. The string
        /// is passed as is; strings are immutable, so sharing it with the record is harmless.
        /// </summary>
        public override KeyFrameDataBase DataStructure()
        {
            return new KeyFrameStringData()
            {
                UniqueID = UniqueID,
                KeyFrameType = KeyFrameType,
                ParentPropertyIndex = ParentProperty.PropertyIndex,
                ParentLayerIndex = ParentLayer.LayerIndex,
                IsSelected = IsSelected,
                FrameNum = FrameNum,
                KeyFrameIndex = KeyFrameIndex,
                EaseInValue = EaseInValue,
                EaseOutValue = EaseOutValue,
                InterpolationTypeIn = InterpolationTypeIn,
                InterpolationTypeOut = InterpolationTypeOut,
                Options = Options,
                DistanceToNextKeyFrame = DistanceToNextKeyFrame,
                BezierTime = BezierTime,
                Value = _value
            };
        }
    }
}
