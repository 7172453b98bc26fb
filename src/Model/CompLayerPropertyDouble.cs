/*
 * Holds one double that is clamped on every set, plus key frames kept sorted by frame.
 * GetValueAtFrame derives the value from a bound property, from the current value, or from the key
 * frames around the frame. OnCurrentValueChange writes user edits into the key at the current
 * frame, creating one if needed. While bound, the property copies each CurrentValue change of the
 * other property and asks its layer to rebuild the transform. Key frame events feed IsEdited and
 * the selection flags up to the layer.
 */
using System;
using System.ComponentModel;
using LFSRecord2.Model.Undo;

namespace LFSRecord2.Model
{
    /// <summary>
    /// A layer property holding a double, kept within MinValue and MaxValue.
    /// </summary>
    public class CompLayerPropertyDouble : CompLayerPropertyBase
    {
        private double _currentValue;

        /// <summary>
        /// The defaults span the whole double range, so clamping does nothing until a caller
        /// narrows them. Example: with 0 and 100, setting 150 stores 100 and setting -5 stores 0.
        /// </summary>
        public double MinValue = double.MinValue;
        public double MaxValue = double.MaxValue;

        public double DefaultValue { get; private set; }

        public double CurrentValue
        {
            get { return _currentValue; }
            set
            {
                // The change event fires even when the clamped value equals the old one.
                _currentValue = Math.Max(MinValue, Math.Min(MaxValue, value));
                OnPropertyChanged("CurrentValue");
            }
        }

        public CompLayerPropertyDouble(CompLayerBase parentLayer, int propertyIndex, string propertyName, double defaultValue, LayerPropertyValueMeaning propertyValueMeaning)
        {
            IsEditable = true;
            ParentLayer = parentLayer;
            PropertyIndex = propertyIndex;
            PropertyName = propertyName;
            PropertyValueType = LayerPropertyValueTypes.Double;
            PropertyValueMeaning = propertyValueMeaning;
            DefaultValue = defaultValue;
            // This writes the field directly, so the default is neither clamped nor announced.
            _currentValue = defaultValue;
        }

        public override void HandleNewPropertyBinding(CompLayerPropertyBase prop)
        {
            // The cast throws if the bound property is not a double property. The BoundProperty
            // setter has already stored prop, so the following removal detaches from prop itself;
            // calling this twice therefore never subscribes twice.
            CurrentValue = ((CompLayerPropertyDouble)prop).CurrentValue;
            RemoveCurrentValueListener();
            prop.PropertyChanged += BoundPropertyChangedHandler;
        }

        private void BoundPropertyChangedHandler(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "CurrentValue")
            {
                CurrentValue = ((CompLayerPropertyDouble)sender).CurrentValue;
                // The update is tagged Rotation whatever this property is. Flipping
                // DoneUpdatingCurrentValues, rather than setting it, gives every update a changed
                // value.
                ParentLayer.UpdatedCurrentValues = CompLayerPropertyUpdateTypes.Rotation;
                ParentLayer.SetCurrentTransformMatrix();
                ParentLayer.DoneUpdatingCurrentValues = !ParentLayer.DoneUpdatingCurrentValues;
            }
        }

        public override void RemoveCurrentValueListener()
        {
            // The BoundProperty setter calls this before replacing the field, so it unsubscribes
            // from the old binding.
            if (BoundProperty != null)
            {
                BoundProperty.PropertyChanged -= BoundPropertyChangedHandler;
            }
        }

        public override CustomKeyFrame SetKeyAtCurrentTime(int frame)
        {
            // An existing key is returned as it is; its value is not overwritten with the current
            // one.
            CustomKeyFrame key = GetKeyAtTime(frame);
            if (key != null)
            {
                return key;
            }

            key = SetKeyFrame(frame, _currentValue);
            if (!IsAnimated)
            {
                IsAnimated = true;
            }
            return key;
        }

        public CustomDoubleKeyFrame SetKeyFrame(int frame, double newValue)
        {
            CustomDoubleKeyFrame key = new CustomDoubleKeyFrame(frame, newValue);
            AddKeyFrame(key);
            return key;
        }

        public override void AddKeyFrame(CustomKeyFrame key)
        {
            AddKeyFrame(key, true);
        }

        public override void AddKeyFrame(CustomKeyFrame key, bool autoBezier)
        {
            key.ParentProperty = this;
            key.ParentLayer = ParentLayer;

            // keep the key frames ordered by frame
            int index = 0;
            // Using <= puts a new key after any key on the same frame. Example: keys at 0, 10 and
            // 20 with a new key at 10 give index 2.
            while (index < KeyFrames.Count && KeyFrames[index].FrameNum <= key.FrameNum)
            {
                index++;
            }
            KeyFrames.Insert(index, key);

            if (key.IsSelected)
            {
                HasSelectedKeyFrames = true;
                IsSelected = true;
                ParentLayer.IsSelected = ParentLayer.HasSelectedProperties();
                if (ParentLayer.IsCollapsed)
                {
                    ParentLayer.IsCollapsed = false;
                }
            }

            // Setting the field rather than IsAnimated keeps the setter from adding yet another
            // key.
            if (!_isAnimated)
            {
                _isAnimated = true;
                OnPropertyChanged("IsAnimated");
            }

            // Indices and key walker flags must be refreshed after each insert, because they
            // depend on positions and on the current frame.
            RewriteKeyFrameIndices();
            SetHasPreFrames();
            SetHasPostFrames();
            SetHasCurrentFrame();
            IsEdited = true;

            key.PropertyChanged += KeyFramePropertyChangedHandler;
        }

        public override void DeleteAllKeyframes()
        {
            KeyFrames.Clear();
            IsEdited = true;
        }

        /// <summary>
        /// Returns the value at the given frame: eased linear between key frames, held after a Hold key frame,
        /// and running on with the elapsed seconds after an AddElapsed key frame.
        /// </summary>
        public override object GetValueAtFrame(int frame)
        {
            // A binding takes precedence over both the key frames and CurrentValue.
            if (HasBoundProperty)
            {
                return BoundProperty.GetValueAtFrame(frame);
            }
            if (!IsAnimated || KeyFrames.Count == 0)
            {
                return CurrentValue;
            }

            // After the loop, prevKey is the last key at or before the frame and nextKey is the
            // first key after it.
            CustomDoubleKeyFrame prevKey = null;
            CustomDoubleKeyFrame nextKey = null;
            foreach (CustomDoubleKeyFrame key in KeyFrames)
            {
                if (key.FrameNum > frame)
                {
                    nextKey = key;
                    break;
                }
                prevKey = key;
            }

            // Before the first key, nextKey is set because at least one key exists, and its value
            // is held.
            if (prevKey == null)
            {
                return nextKey.Value;
            }
            if (prevKey.InterpolationTypeOut == KeyFrameInterpolationTypes.AddElapsed)
            {
                // The value grows by one per second of frames. Example: a key at frame 50 with
                // value 10 at 25 FPS gives 10 + 50/25 = 12 at frame 100.
                return prevKey.Value + (frame - prevKey.FrameNum) / (double)LfsRecordController.project.FPS;
            }
            // After the last key, or from a Hold key, the value stays flat.
            if (nextKey == null || (prevKey.Options & CustomKeyFrameOptions.Hold) > 0)
            {
                return prevKey.Value;
            }

            // Example: keys at frames 10 (value 0) and 20 (value 100) with NoEase on both sides
            // give t = 0.5 at frame 15; the eased time is 0.5, so the value is 50.
            double normalizedTime = (double)(frame - prevKey.FrameNum) / (nextKey.FrameNum - prevKey.FrameNum);
            double easedTime = CustomDoubleEase.EasingCore(normalizedTime, prevKey.EaseOutValue, nextKey.EaseInValue);
            return prevKey.Value + (nextKey.Value - prevKey.Value) * easedTime;
        }

        public override CustomKeyFrame OnCurrentValueChange()
        {
            if (!IsAnimated)
            {
                IsEdited = true;
                return null;
            }

            CustomDoubleKeyFrame key = (CustomDoubleKeyFrame)GetKeyAtTime(LfsRecordController.FrameIndex);
            if (key == null)
            {
                // This happens when the property is animated but has no key here; the new key
                // takes CurrentValue.
                return SetKeyAtCurrentTime(LfsRecordController.FrameIndex);
            }
            key.Value = CurrentValue;
            return null;
        }

        public override bool SetCurrentValue(int frame)
        {
            double value = (double)GetValueAtFrame(frame);
            // The comparison is exact, and returning false avoids a change event.
            if (CurrentValue == value)
            {
                return false;
            }
            CurrentValue = value;
            return true;
        }

        public void KeyFramePropertyChangedHandler(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Value" || e.PropertyName == "FrameNum" || e.PropertyName == "EaseInValue" || e.PropertyName == "EaseOutValue"
                || e.PropertyName == "InterpolationTypeOut" || e.PropertyName == "Options")
            {
                IsEdited = true;
            }
            else if (e.PropertyName == "IsSelected")
            {
                // Only selecting sets the flag; after a deselect, the HasSelectedKeyFrames getter
                // scans the keys again.
                if (((CustomKeyFrame)sender).IsSelected)
                {
                    HasSelectedKeyFrames = true;
                }
                IsSelected = HasSelectedKeyFrames;
                ParentLayer.IsSelected = ParentLayer.HasSelectedProperties();
            }
        }

        public override PropertyDataBase DataStructure()
        {
            // This stores the raw field, with the binding saved only as an index pair.
            PropertyDoubleData data = new PropertyDoubleData()
            {
                ParentLayerIndex = ParentLayer.LayerIndex,
                PropertyIndex = PropertyIndex,
                IsSelected = IsSelected,
                IsAnimated = IsAnimated,
                ValueLock = ValueLock,
                BindingPropertyIndex = BindingPropertyIndex,
                BoundPropertyIgnoreParent = BoundPropertyIgnoreParent,
                NumKeyFrames = KeyFrames.Count,
                KeyFrames = new KeyFrameDataBase[KeyFrames.Count],
                CurrentValue = _currentValue
            };
            for (int i = 0; i < KeyFrames.Count; i++)
            {
                data.KeyFrames[i] = KeyFrames[i].DataStructure();
            }
            return data;
        }
    }
}
