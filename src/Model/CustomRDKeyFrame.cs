using LFSRecord2.Model.Undo;

namespace LFSRecord2.Model
{
    /// <summary>
    /// A key frame holding a replay data ident (RDIdent); its value holds until the next key frame.
    /// </summary>
    public class CustomRDKeyFrame : CustomKeyFrame
    {
        /// <summary>
        /// Stored as given, null included; the constructor writes this field directly, so no change
        /// notification is raised for the initial value.
        /// </summary>
        private RDIdent _value;

        /// <summary>
        /// Gets or sets the value.
        /// </summary>
        public RDIdent Value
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
        /// Initializes a new instance of the <see cref="CustomRDKeyFrame" /> class.
        /// </summary>
        public CustomRDKeyFrame(int frame, RDIdent newValue)
            : base(frame)
        {
            _value = newValue;
            KeyFrameType = CustomKeyFrameTypes.RDIdent;
        }

        /// <summary>
        /// Needs ParentProperty and ParentLayer set, since their indices are read here. Value is
        /// rebuilt from its three fields, so the record gets a new RDIdent, not the frame's own
        /// instance.
        /// </summary>
        public override KeyFrameDataBase DataStructure()
        {
            return new KeyFrameRDData()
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
                Value = new RDIdent(_value.ReplayFilePath, _value.PlayerName, _value.PlayerIndex)
            };
        }
    }
}
