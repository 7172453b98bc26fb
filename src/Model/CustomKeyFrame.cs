/*
 * Keeps the state shared by every key frame and turns each change into PropertyChanged
 * notifications, including for the derived flags that views bind to. Setting Options or either
 * ease value announces the affected flags and recomputes KeyImageType. The selection and type
 * setters recompute it too, while the interpolation setters only announce the interpolation flags.
 * KeyImageType raises its own notification only when its value actually changes. Disposing drops
 * the parent links and every PropertyChanged subscriber.
 */
using System;
using System.ComponentModel;
using LFSRecord2.Misc;
using LFSRecord2.Model.Undo;

namespace LFSRecord2.Model
{
    /// <summary>
    /// The base of all key frames: frame, selection, easing, interpolation and options, and the key image and menu states derived from them.
    /// </summary>
    public abstract class CustomKeyFrame : INotifyPropertyChanged, IDisposable
    {
        private int _frameNum;
        private bool _isSelected;
        private CustomKeyFrameTypes _keyFrameType;
        private KeyImageTypes _keyImageType;
        /// <summary>
        /// New keys carry only the AutoBezier option, so HasAutoBezier starts true and HasHoldValue
        /// starts false.
        /// </summary>
        private CustomKeyFrameOptions _options = CustomKeyFrameOptions.AutoBezier;
        /// <summary>
        /// NoEase is the sentinel for no easing; IsEasedIn and IsEasedOut compare against it
        /// exactly, so any other value counts as eased.
        /// </summary>
        private double _easeInValue = CustomDoubleEase.NoEase;
        private double _easeOutValue = CustomDoubleEase.NoEase;
        private KeyFrameInterpolationTypes _interpolationTypeIn;
        private KeyFrameInterpolationTypes _interpolationTypeOut;

        /// <summary>
        /// Initializes a new instance at the given frame, without easing and with auto bezier handles.
        /// </summary>
        /// <param name="frame">The frame.</param>
        protected CustomKeyFrame(int frame)
        {
            // DataStructure copies this ID into the undo data.
            UniqueID = MathHelper.UniqueID;
            _frameNum = frame;
            // KeyFrameType still has its default here; a subclass that then sets KeyFrameType gets
            // the image recomputed by that setter.
            SetKeyImageType();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged; the views also send their own names ("BezierControl", "ReCacheDummy", "ReCacheDummyWithAutoBezierCore").
        /// </summary>
        public void OnPropertyChanged(string propertyName)
        {
            // Copying the delegate to a local means the null check and the call use the same
            // invocation list, even if a handler is removed in between.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public int UniqueID { get; set; }

        public int KeyFrameIndex { get; set; }

        public double DistanceToNextKeyFrame { get; set; }

        public double BezierTime { get; set; }

        public CompLayerPropertyBase ParentProperty { get; set; }

        public CompLayerBase ParentLayer { get; set; }

        public int FrameNum
        {
            get { return _frameNum; }
            set
            {
                // Raised even when the value is unchanged; CompLayerPropertyString's handler marks
                // its property edited on FrameNum and Value.
                _frameNum = value;
                OnPropertyChanged("FrameNum");
            }
        }

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                // The guard keeps repeated sets from raising IsSelected, which
                // CompLayerPropertyString's handler uses to recompute property and layer
                // selection.
                if (_isSelected != value)
                {
                    _isSelected = value;
                    OnPropertyChanged("IsSelected");
                    SetKeyImageType();
                }
            }
        }

        public CustomKeyFrameTypes KeyFrameType
        {
            get { return _keyFrameType; }
            set
            {
                // No notification is raised for KeyFrameType itself; only the image is recomputed,
                // and a String type, for example, forces KFCannotEase.
                _keyFrameType = value;
                SetKeyImageType();
            }
        }

        /// <summary>
        /// Gets or sets the key's image on the timeline; it follows selection, easing and hold.
        /// </summary>
        public KeyImageTypes KeyImageType
        {
            get { return _keyImageType; }
            set
            {
                // Only a real change is announced, so SetKeyImageType recalculations that produce
                // the same image raise nothing.
                if (_keyImageType != value)
                {
                    _keyImageType = value;
                    OnPropertyChanged("KeyImageType");
                }
            }
        }

        public CustomKeyFrameOptions Options
        {
            get { return _options; }
            set
            {
                if (_options != value)
                {
                    _options = value;
                    OnPropertyChanged("Options");
                    // HasHoldValue and HasAutoBezier are read from _options, so they are announced
                    // here along with Options.
                    OnPropertyChanged("HasHoldValue");
                    OnPropertyChanged("HasAutoBezier");
                    SetKeyImageType();
                }
            }
        }

        public double EaseInValue
        {
            get { return _easeInValue; }
            set
            {
                // Unlike IsSelected, there is no equality guard: every set announces the value and
                // the four ease flags.
                _easeInValue = value;
                OnPropertyChanged("EaseInValue");
                OnEaseChanged();
            }
        }

        public double EaseOutValue
        {
            get { return _easeOutValue; }
            set
            {
                _easeOutValue = value;
                OnPropertyChanged("EaseOutValue");
                OnEaseChanged();
            }
        }

        public KeyFrameInterpolationTypes InterpolationTypeIn
        {
            get { return _interpolationTypeIn; }
            set
            {
                // Interpolation does not affect the key image, so only the interpolation flags are
                // announced.
                _interpolationTypeIn = value;
                OnPropertyChanged("InterpolationTypeIn");
                OnInterpolationChanged();
            }
        }

        public KeyFrameInterpolationTypes InterpolationTypeOut
        {
            get { return _interpolationTypeOut; }
            set
            {
                _interpolationTypeOut = value;
                OnPropertyChanged("InterpolationTypeOut");
                OnInterpolationChanged();
            }
        }

        /// <summary>
        /// This is a bitwise flag test; for example, Options = AutoBezier | Hold makes both
        /// HasHoldValue and HasAutoBezier true.
        /// </summary>
        public bool HasHoldValue { get { return (_options & CustomKeyFrameOptions.Hold) > 0; } }

        public bool HasAutoBezier { get { return (_options & CustomKeyFrameOptions.AutoBezier) > 0; } }

        /// <summary>
        /// The four ease flags split IsEasedIn and IsEasedOut into exclusive cases, so exactly one
        /// of them is true at any time.
        /// </summary>
        public bool HasNoEase { get { return !IsEasedIn && !IsEasedOut; } }

        public bool HasEaseIn { get { return IsEasedIn && !IsEasedOut; } }

        public bool HasEaseOut { get { return !IsEasedIn && IsEasedOut; } }

        public bool HasEaseInOut { get { return IsEasedIn && IsEasedOut; } }

        /// <summary>
        /// These four are exclusive and cover only Linear and Bezier on both sides; if either side
        /// is another type, all four are false.
        /// </summary>
        public bool HasLinearLinear { get { return _interpolationTypeIn == KeyFrameInterpolationTypes.Linear && _interpolationTypeOut == KeyFrameInterpolationTypes.Linear; } }

        public bool HasLinearBezier { get { return _interpolationTypeIn == KeyFrameInterpolationTypes.Linear && _interpolationTypeOut == KeyFrameInterpolationTypes.Bezier; } }

        public bool HasBezierLinear { get { return _interpolationTypeIn == KeyFrameInterpolationTypes.Bezier && _interpolationTypeOut == KeyFrameInterpolationTypes.Linear; } }

        public bool HasBezierBezier { get { return _interpolationTypeIn == KeyFrameInterpolationTypes.Bezier && _interpolationTypeOut == KeyFrameInterpolationTypes.Bezier; } }

        /// <summary>
        /// This flag and HasAddElapsedInterpolation look only at the outgoing side.
        /// </summary>
        public bool HasLinearInterpolation { get { return _interpolationTypeOut == KeyFrameInterpolationTypes.Linear; } }

        public bool HasAddElapsedInterpolation { get { return _interpolationTypeOut == KeyFrameInterpolationTypes.AddElapsed; } }

        private bool IsEasedIn { get { return _easeInValue != CustomDoubleEase.NoEase; } }

        private bool IsEasedOut { get { return _easeOutValue != CustomDoubleEase.NoEase; } }

        private void OnEaseChanged()
        {
            OnPropertyChanged("HasNoEase");
            OnPropertyChanged("HasEaseIn");
            OnPropertyChanged("HasEaseOut");
            OnPropertyChanged("HasEaseInOut");
            SetKeyImageType();
        }

        private void OnInterpolationChanged()
        {
            OnPropertyChanged("HasLinearLinear");
            OnPropertyChanged("HasLinearBezier");
            OnPropertyChanged("HasBezierLinear");
            OnPropertyChanged("HasBezierBezier");
            OnPropertyChanged("HasLinearInterpolation");
            OnPropertyChanged("HasAddElapsedInterpolation");
        }

        /// <summary>
        /// Sets KeyImageType from the key's type, hold option, easing and selection.
        /// </summary>
        private void SetKeyImageType()
        {
            KeyImageTypes image;
            // String and RDIdent keys ignore hold and easing and always use KFCannotEase, adjusted
            // only for selection.
            if (_keyFrameType == CustomKeyFrameTypes.String || _keyFrameType == CustomKeyFrameTypes.RDIdent)
            {
                image = KeyImageTypes.KFCannotEase;
            }
            else if (HasHoldValue)
            {
                // Hold takes precedence over ease out: a held key shows only whether it eases in.
                image = IsEasedIn ? KeyImageTypes.KFEaseInHold : KeyImageTypes.KFHold;
            }
            else if (IsEasedIn)
            {
                // For example, EaseInValue set with EaseOutValue at NoEase gives KFEaseIn, or
                // KFEaseIn + 1 when selected.
                image = IsEasedOut ? KeyImageTypes.KFEaseInOut : KeyImageTypes.KFEaseIn;
            }
            else
            {
                image = IsEasedOut ? KeyImageTypes.KFEaseOut : KeyImageTypes.KFNormal;
            }

            // each image is followed by its selected variant
            KeyImageType = _isSelected ? image + 1 : image;
        }

        /// <summary>
        /// Returns the key frame's data for undo / redo.
        /// </summary>
        public abstract KeyFrameDataBase DataStructure();

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                ParentProperty = null;
                ParentLayer = null;
                // Nulling the event field drops every subscriber, so a disposed key notifies no
                // one.
                PropertyChanged = null;
            }
        }
    }
}
