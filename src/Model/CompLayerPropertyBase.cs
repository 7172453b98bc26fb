using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using LFSRecord2.Model.Undo;

namespace LFSRecord2.Model
{
    /// <summary>
    /// The base of all layer properties: identity, selection, animation state, key frames, key walker toggles and the binding to another property.
    /// </summary>
    public abstract class CompLayerPropertyBase : INotifyPropertyChanged, IDisposable
    {
        protected bool _isAnimated;
        private bool _isSelected;
        private bool _hasSelectedKeyFrames;
        protected bool _valueLock;
        private bool _boundPropertyIgnoreParent;
        private bool _hasPreFrames;
        private bool _hasPostFrames;
        private bool _hasCurrentFrame;
        private CompLayerPropertyBase _boundProperty;
        private readonly ObservableCollection<CustomKeyFrame> _keyFrames = new ObservableCollection<CustomKeyFrame>();

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Gets or sets whether the property is being restored (loading, undo / redo): then IsAnimated adds or removes no key frames.
        /// </summary>
        public bool Initializing { get; set; }

        public CompLayerBase ParentLayer { get; protected set; }

        public int PropertyIndex { get; protected set; }

        public string PropertyName { get; protected set; }

        public LayerPropertyValueTypes PropertyValueType { get; protected set; }

        public LayerPropertyValueMeaning PropertyValueMeaning { get; protected set; }

        public bool IsEditable { get; protected set; }

        public bool IsEdited { get; set; }

        /// <summary>
        /// Gets the key frames, ordered by frame.
        /// </summary>
        public ObservableCollection<CustomKeyFrame> KeyFrames
        {
            get { return _keyFrames; }
        }

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                if (_isSelected != value)
                {
                    _isSelected = value;
                    OnPropertyChanged("IsSelected");
                }
            }
        }

        /// <summary>
        /// Gets or sets whether the property is animated. Switching it on (when not initializing) sets a key frame at the current frame
        /// if there is none; switching it off removes all key frames.
        /// </summary>
        public bool IsAnimated
        {
            get { return _isAnimated; }
            set
            {
                if (_isAnimated == value)
                {
                    return;
                }
                _isAnimated = value;
                if (!Initializing)
                {
                    if (_isAnimated && KeyFrames.Count == 0)
                    {
                        SetKeyAtCurrentTime(LfsRecordController.FrameIndex);
                    }
                    else if (!_isAnimated)
                    {
                        DeleteAllKeyframes();
                    }
                }
                OnPropertyChanged("IsAnimated");
            }
        }

        /// <summary>
        /// Gets or sets whether any key frame is selected. Setting true marks it; the getter re-checks the key frames while it is marked.
        /// </summary>
        public bool HasSelectedKeyFrames
        {
            get
            {
                if (_hasSelectedKeyFrames)
                {
                    _hasSelectedKeyFrames = KeyFrames.Any(kf => kf.IsSelected);
                }
                return _hasSelectedKeyFrames;
            }
            set { _hasSelectedKeyFrames = value; }
        }

        /// <summary>
        /// Gets whether the property offers a value lock (the three values of "Scale" change together).
        /// </summary>
        public bool HasValueLock
        {
            get { return PropertyValueType == LayerPropertyValueTypes.Point3D && PropertyName == "Scale"; }
        }

        public bool ValueLock
        {
            get { return _valueLock; }
            set
            {
                _valueLock = value;
                OnPropertyChanged("ValueLock");
            }
        }

        /// <summary>
        /// Gets or sets the property this one takes its value from (null: none).
        /// </summary>
        public CompLayerPropertyBase BoundProperty
        {
            get { return _boundProperty; }
            set
            {
                RemoveCurrentValueListener();
                _boundProperty = value;
                if (_boundProperty != null)
                {
                    HandleNewPropertyBinding(_boundProperty);
                }
                OnPropertyChanged("BoundProperty");
                OnPropertyChanged("HasBoundProperty");
            }
        }

        public bool HasBoundProperty
        {
            get { return _boundProperty != null; }
        }

        public bool BoundPropertyIgnoreParent
        {
            get { return _boundPropertyIgnoreParent; }
            set
            {
                _boundPropertyIgnoreParent = value;
                OnPropertyChanged("BoundPropertyIgnoreParent");
            }
        }

        /// <summary>
        /// Gets the layer and property index of the bound property, or -1 / -1 when the property is not bound.
        /// </summary>
        public LayerPropIndex BindingPropertyIndex
        {
            get
            {
                if (_boundProperty == null)
                {
                    return new LayerPropIndex { LayerIndex = -1, PropertyIndex = -1 };
                }
                return new LayerPropIndex { LayerIndex = _boundProperty.ParentLayer.LayerIndex, PropertyIndex = (sbyte)_boundProperty.PropertyIndex };
            }
        }

        /// <summary>
        /// Gets whether there are key frames before the current frame (key walker).
        /// </summary>
        public bool HasPreFrames
        {
            get { return _hasPreFrames; }
        }

        /// <summary>
        /// Gets whether there are key frames after the current frame (key walker).
        /// </summary>
        public bool HasPostFrames
        {
            get { return _hasPostFrames; }
        }

        /// <summary>
        /// Gets whether there is a key frame at the current frame (key walker).
        /// </summary>
        public bool HasCurrentFrame
        {
            get { return _hasCurrentFrame; }
        }

        public void SetHasPreFrames()
        {
            bool value = KeyFrames.Any(kf => kf.FrameNum < LfsRecordController.FrameIndex);
            if (_hasPreFrames != value)
            {
                _hasPreFrames = value;
                OnPropertyChanged("HasPreFrames");
            }
        }

        public void SetHasPostFrames()
        {
            bool value = KeyFrames.Any(kf => kf.FrameNum > LfsRecordController.FrameIndex);
            if (_hasPostFrames != value)
            {
                _hasPostFrames = value;
                OnPropertyChanged("HasPostFrames");
            }
        }

        public void SetHasCurrentFrame()
        {
            bool value = KeyFrames.Any(kf => kf.FrameNum == LfsRecordController.FrameIndex);
            if (_hasCurrentFrame != value)
            {
                _hasCurrentFrame = value;
                OnPropertyChanged("HasCurrentFrame");
            }
        }

        /// <summary>
        /// Returns the frame of the last key frame before the current frame (the current frame if there is none).
        /// </summary>
        public int FrameNumOfPreviousKey()
        {
            int frame = LfsRecordController.FrameIndex;
            return KeyFrames.Where(kf => kf.FrameNum < frame).Select(kf => kf.FrameNum).DefaultIfEmpty(frame).Max();
        }

        /// <summary>
        /// Returns the frame of the first key frame after the current frame (the current frame if there is none).
        /// </summary>
        public int FrameNumOfNextKey()
        {
            int frame = LfsRecordController.FrameIndex;
            return KeyFrames.Where(kf => kf.FrameNum > frame).Select(kf => kf.FrameNum).DefaultIfEmpty(frame).Min();
        }

        /// <summary>
        /// Returns the key frame at the given frame, or null.
        /// </summary>
        public CustomKeyFrame GetKeyAtTime(int frame)
        {
            return KeyFrames.FirstOrDefault(kf => kf.FrameNum == frame);
        }

        /// <summary>
        /// Writes each key frame's index in KeyFrames into its KeyFrameIndex.
        /// </summary>
        public void RewriteKeyFrameIndices()
        {
            for (int i = 0; i < KeyFrames.Count; i++)
            {
                KeyFrames[i].KeyFrameIndex = i;
            }
        }

        public void selectAllKeyFrames()
        {
            foreach (CustomKeyFrame kf in KeyFrames)
            {
                kf.IsSelected = true;
            }
        }

        /// <summary>
        /// Takes over the value of a newly bound property and follows its changes.
        /// </summary>
        public abstract void HandleNewPropertyBinding(CompLayerPropertyBase prop);

        /// <summary>
        /// Stops following the bound property's changes.
        /// </summary>
        public abstract void RemoveCurrentValueListener();

        /// <summary>
        /// Sets a key frame with the current value at the given frame (returns the existing one if there is one) and makes the property animated.
        /// </summary>
        public abstract CustomKeyFrame SetKeyAtCurrentTime(int frame);

        public abstract void AddKeyFrame(CustomKeyFrame key);

        public abstract void AddKeyFrame(CustomKeyFrame key, bool autoBezier);

        public abstract void DeleteAllKeyframes();

        /// <summary>
        /// Returns the (boxed) value at the given frame.
        /// </summary>
        public abstract object GetValueAtFrame(int frame);

        /// <summary>
        /// Applies a user change of the current value to the key frames; returns a newly created key frame, or null.
        /// </summary>
        public abstract CustomKeyFrame OnCurrentValueChange();

        /// <summary>
        /// Sets the current value to the value at the given frame; returns whether it changed.
        /// </summary>
        public abstract bool SetCurrentValue(int frame);

        /// <summary>
        /// Returns the property's data for undo / redo.
        /// </summary>
        public abstract PropertyDataBase DataStructure();

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                RemoveCurrentValueListener();
                foreach (CustomKeyFrame kf in KeyFrames)
                {
                    kf.Dispose();
                }
                KeyFrames.Clear();
                PropertyChanged = null;
            }
        }
    }
}
