/*
 * Stores one three-axis value of a composition layer: the current X, Y and Z, a list of keyframes
 * kept sorted by frame and, for properties built with an animation path, a cache holding one
 * sampled point per frame. Adding or editing keys goes through AddKeyFrame and
 * KeyFramePropertyChangedHandler, which set the automatic bezier handles (AutoBezierCore) before
 * rebuilding the cache (populatePoint3DCache), because the cache is sampled from those handles.
 * GetValueAtFrame reads a frame from the cache on path properties and interpolates between the
 * surrounding keys otherwise, and SetCurrentValue copies that result into the current values. When
 * bound to another property, its current values are mirrored through its change events, and the
 * parent layer is told which kind of transform changed.
 */
using System;
using System.Windows;
using System.Windows.Media.Media3D;
using System.Linq;
using System.ComponentModel;
using System.Collections.ObjectModel;
using LFSRecord2.Structures;
using LFSRecord2.Misc;
using LFSRecord2.Model.Undo;

namespace LFSRecord2.Model
{
    public class CompLayerPropertyPoint3D : CompLayerPropertyBase
    {
        /// <summary>
        /// Value given at construction, which seeds the three current values.
        /// </summary>
        public Point3D DefaultValue { get; private set; }

        private double _currentXValue;
        private double _currentYValue;
        private double _currentZValue;

        /// <summary>
        /// Fixed at construction; selects cache-based evaluation in GetValueAtFrame and is the only
        /// case in which populatePoint3DCache builds a cache.
        /// </summary>
        public bool HasAnimationPath { get; private set; }

        /// <summary>
        /// One entry per frame from the first key's frame to the last key's frame, read by
        /// GetValueAtFrame at index frame minus the first key's frame; empty when there are no keys
        /// or no animation path.
        /// </summary>
        private Collection<Point3DFrameCacheObject> _point3DFrameCache = new Collection<Point3DFrameCacheObject>();
        public Collection<Point3DFrameCacheObject> Point3DFrameCache
        {
            get { return _point3DFrameCache; }
            private set
            {
                _point3DFrameCache = value;
                OnPropertyChanged("Point3DFrameCache");
            }
        }

        /// <summary>
        /// Auto bezier handles are set to this fraction (one sixth) of the vector AutoBezierCore
        /// passes in.
        /// </summary>
        private double _autoBezierDefaultControlLength = 1.0 / 6;

        public double CurrentXValue
        {
            get { return _currentXValue; }
            set
            {
                double temp = this._currentXValue;
                this._currentXValue = value;

                // For Orientation a value one turn out of range is brought back into [0, 360): -30
                // becomes 330, and 360 becomes 0.
                if (PropertyName == "Orientation")
                {
                    if (this._currentXValue < 0)
                    {
                        this._currentXValue += 360.0;
                    }
                    else if (this._currentXValue >= 360.0)
                    {
                        this._currentXValue -= 360.0;
                    }
                }
                
                OnPropertyChanged("CurrentXValue");

                // With ValueLock on, the other two axes move by the same delta as this one: X
                // going from 10 to 15 moves Y from 3 to 8 and Z from -2 to 3. They are written to
                // their fields directly, so their own setters, and therefore their own lock
                // handling, do not run.
                if (ValueLock)
                {
                    _currentYValue += _currentXValue - temp;
                    _currentZValue += _currentXValue - temp;
                    OnPropertyChanged("CurrentYValue");
                    OnPropertyChanged("CurrentZValue");
                }
            }
        }

        public double CurrentYValue
        {
            get { return _currentYValue; }
            set
            {
                double temp = this._currentYValue;
                this._currentYValue = value;

                if (PropertyName == "Orientation")
                {
                    if (this._currentYValue < 0)
                    {
                        this._currentYValue += 360.0;
                    }
                    else if (this._currentYValue >= 360.0)
                    {
                        this._currentYValue -= 360.0;
                    }
                }
                
                OnPropertyChanged("CurrentYValue");

                if (ValueLock)
                {
                    _currentXValue += _currentYValue - temp;
                    _currentZValue += _currentYValue - temp;
                    OnPropertyChanged("CurrentXValue");
                    OnPropertyChanged("CurrentZValue");
                }
            }
        }

        public double CurrentZValue
        {
            get { return _currentZValue; }
            set
            {
                double temp = this._currentZValue;
                this._currentZValue = value;

                if (PropertyName == "Orientation")
                {
                    if (this._currentZValue < 0)
                    {
                        this._currentZValue += 360.0;
                    }
                    else if (this._currentZValue >= 360.0)
                    {
                        this._currentZValue -= 360.0;
                    }
                }
                
                OnPropertyChanged("CurrentZValue");

                if (ValueLock)
                {
                    _currentYValue += _currentZValue - temp;
                    _currentXValue += _currentZValue - temp;
                    OnPropertyChanged("CurrentXValue");
                    OnPropertyChanged("CurrentYValue");
                }
            }
        }

        /// <summary>
        /// Clears the frame cache after the base class has disposed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            clearPoint3DFrameCache();
        }

        /// <summary>
        /// Builds a property with no animation path, so it is evaluated by interpolating between
        /// keys.
        /// </summary>
        public CompLayerPropertyPoint3D(CompLayerBase parentLayer, int propertyIndex, string propertyName, Point3D defaultValue, LayerPropertyValueMeaning propertyValueMeaning)
            : this(parentLayer, propertyIndex, propertyName, defaultValue, propertyValueMeaning, false)
        {
        }

        /// <summary>
        /// Writes the current values to their fields rather than through the setters, so no
        /// Orientation wrap, value lock or change notification happens during construction.
        /// </summary>
        public CompLayerPropertyPoint3D(CompLayerBase parentLayer, int propertyIndex, string propertyName, Point3D defaultValue, LayerPropertyValueMeaning propertyValueMeaning, bool hasAnimationPath)
        {
            IsEditable = true;
            ParentLayer = parentLayer;
            PropertyIndex = propertyIndex;
            PropertyName = propertyName;
            PropertyValueType = LayerPropertyValueTypes.Point3D;
            PropertyValueMeaning = propertyValueMeaning;
            HasAnimationPath = hasAnimationPath;
            DefaultValue = defaultValue;
            _currentXValue = DefaultValue.X;
            _currentYValue = DefaultValue.Y;
            _currentZValue = DefaultValue.Z;
        }

        //called on new pbinding from promoting to camera
        public override void HandleNewPropertyBinding(CompLayerPropertyBase prop)
        {
            CompLayerPropertyPoint3D tProp = (CompLayerPropertyPoint3D)prop;
            bool valueLock = _valueLock; //the bound values are taken whole, the lock would shift the other axes
            _valueLock = false;
            CurrentXValue = tProp.CurrentXValue;
            CurrentYValue = tProp.CurrentYValue;
            CurrentZValue = tProp.CurrentZValue;
            _valueLock = valueLock;
            ParentLayer.UpdatedCurrentValues = CompLayerPropertyUpdateTypes.Position | CompLayerPropertyUpdateTypes.Rotation;
            // Flipped rather than assigned, so every call changes the flag's value.
            ParentLayer.DoneUpdatingCurrentValues = !ParentLayer.DoneUpdatingCurrentValues;
            // Detaches the handler from whatever BoundProperty refers to at this point, then
            // attaches it to the new source, so later changes on prop are mirrored through
            // prop_PropertyChanged.
            RemoveCurrentValueListener();
            prop.PropertyChanged += prop_PropertyChanged;
        }

        /// <summary>
        /// Mirrors one axis of the bound source, then sets the parent layer's update type from the
        /// source's name: Look At and Orientation give Rotation, Scale gives Scale, and any other
        /// name gives Position. It recomputes the transform matrix before flipping
        /// DoneUpdatingCurrentValues.
        /// </summary>
        private void prop_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            bool valueLock = _valueLock; //the bound values are taken whole, the lock would shift the other axes
            _valueLock = false;
            if (e.PropertyName == "CurrentXValue")
            {
                this.CurrentXValue = ((CompLayerPropertyPoint3D)sender).CurrentXValue;
            }
            if (e.PropertyName == "CurrentYValue")
            {
                this.CurrentYValue = ((CompLayerPropertyPoint3D)sender).CurrentYValue;
            }
            if (e.PropertyName == "CurrentZValue")
            {
                this.CurrentZValue = ((CompLayerPropertyPoint3D)sender).CurrentZValue;
            }
            _valueLock = valueLock;
            if (e.PropertyName == "CurrentXValue" || e.PropertyName == "CurrentYValue" || e.PropertyName == "CurrentZValue")
            {
                if (((CompLayerPropertyPoint3D)sender).PropertyName == "Look At")
                {
                    this.ParentLayer.UpdatedCurrentValues = CompLayerPropertyUpdateTypes.Rotation;
                }
                else if (((CompLayerPropertyPoint3D)sender).PropertyName == "Orientation")
                {
                    this.ParentLayer.UpdatedCurrentValues = CompLayerPropertyUpdateTypes.Rotation;
                }
                else if (((CompLayerPropertyPoint3D)sender).PropertyName == "Scale")
                {
                    this.ParentLayer.UpdatedCurrentValues = CompLayerPropertyUpdateTypes.Scale;
                }
                else
                {
                    this.ParentLayer.UpdatedCurrentValues = CompLayerPropertyUpdateTypes.Position;
                }
                //set current transform matrix
                this.ParentLayer.SetCurrentTransformMatrix();
                this.ParentLayer.DoneUpdatingCurrentValues = !this.ParentLayer.DoneUpdatingCurrentValues;
            }
        }

        public override void RemoveCurrentValueListener()
        {
            if (this.BoundProperty != null)
            {
                this.BoundProperty.PropertyChanged -= prop_PropertyChanged;
            }
        }

        /// <summary>
        /// Returns null for a negative frame. An existing key at that frame is returned unchanged
        /// and keeps its stored value; otherwise a new key is made from the current X, Y and Z.
        /// </summary>
        public override CustomKeyFrame SetKeyAtCurrentTime(int frame)
        {
            if (frame < 0) { return null; }

            CustomKeyFrame key = GetKeyAtTime(frame);
            if (key != null)
            {
                return key;
            }
            key = SetKeyFrame(frame, new Point3D(this._currentXValue, this._currentYValue, this._currentZValue));

            if (!IsAnimated)
            {
                IsAnimated = true;
            }
            return key;
        }

        public CustomPoint3DKeyFrame SetKeyFrame(int frame, Point3D newValue)
        {
            CustomPoint3DKeyFrame key = new CustomPoint3DKeyFrame(frame, newValue);
            AddKeyFrame(key);
            return key;
        }
       

        public override void AddKeyFrame(CustomKeyFrame key)
        {
            AddKeyFrame(key, true);
        }

        /// <summary>
        /// Inserts the key before the first key with a strictly greater frame, so with keys at 0,
        /// 10 and 20 a new key at 10 lands at index 2, after the existing one.
        /// </summary>
        public override void AddKeyFrame(CustomKeyFrame key, bool autoBezier)
        {
            CustomPoint3DKeyFrame key3d = (CustomPoint3DKeyFrame)key;
            
            key3d.ParentProperty = this;
            key3d.ParentLayer = this.ParentLayer;

            //find where to put the key frame
            int index = 0;
            bool inserted = false;
            foreach (CustomKeyFrame kf in KeyFrames)
            {
                if (kf.FrameNum > key3d.FrameNum)
                {
                    KeyFrames.Insert(index, key3d);
                    inserted = true;
                    break;
                }
                index++;
            }
            if (!inserted)
            {
                KeyFrames.Add(key3d);
            }
            // KeyFrameIndex must match list positions before the auto bezier code below, which
            // looks up neighbours by that index.
            RewriteKeyFrameIndices();

            //handling has pre(post frames so that the auto bezier core works correctly in the populatecache function
            SetHasPreFrames();
            SetHasPostFrames();
            SetHasCurrentFrame();
            
            //auto bezier core
            CustomPoint3DKeyFrame kf1, kf3;
            // From here on, edits to this key are routed through KeyFramePropertyChangedHandler.
            key3d.PropertyChanged += new PropertyChangedEventHandler(KeyFramePropertyChangedHandler);
            if (autoBezier)
            {
                // An end key gets its handles from AutoBezierCore. An inner key gets them from its
                // two neighbours and the cache, which at this point still holds the path from
                // before the insert, since populatePoint3DCache only runs afterwards.
                if (key3d.KeyFrameIndex == 0 || key3d.KeyFrameIndex == KeyFrames.Count - 1)
                {
                    AutoBezierCore(key3d);
                }
                else
                {
                    kf1 = (CustomPoint3DKeyFrame)KeyFrames[key3d.KeyFrameIndex - 1];
                    kf3 = (CustomPoint3DKeyFrame)KeyFrames[key3d.KeyFrameIndex + 1];
                    CustomPoint3DInterpolation.writeHandlesForInsertedBezierPoint(key3d, kf1, kf3, Point3DFrameCache, KeyFrames[0].FrameNum);
                }
            }

            populatePoint3DCache();

            // A selected key marks the property as selected, updates the layer's selection from
            // its properties and expands a collapsed layer so the key shows.
            if (key3d.IsSelected)
            {
                HasSelectedKeyFrames = true;
                IsSelected = true;
                ParentLayer.IsSelected = ParentLayer.HasSelectedProperties();
                if (ParentLayer.IsCollapsed)
                {
                    ParentLayer.IsCollapsed = false;
                }
            }

            // Sets the backing field and raises IsAnimated by hand, so any logic in the IsAnimated
            // setter is not run here.
            if (!_isAnimated)
            {
                _isAnimated = true;
                OnPropertyChanged("IsAnimated");
            }

            IsEdited = true;
        }

        /// <summary>
        /// IsAnimated is left as it is; with no keys, GetValueAtFrame returns the current values
        /// anyway.
        /// </summary>
        public override void DeleteAllKeyframes()
        {
            KeyFrames.Clear();
            clearPoint3DFrameCache();
            IsEdited = true;
        }

        /// <summary>
        /// A bound property defers wholly to its source. Otherwise the value is the current values
        /// when there is no animation, the first key's value before the first key, and the last
        /// key's value at or after the last key.
        /// </summary>
        public override object GetValueAtFrame(int frame)
        {
            if (this.HasBoundProperty)
            {
                return this.BoundProperty.GetValueAtFrame(frame);
            }
            else
            {
                if (!IsAnimated || KeyFrames.Count == 0)
                {
                    return new Point3D(CurrentXValue, CurrentYValue, CurrentZValue);
                }
                else if (frame < KeyFrames[0].FrameNum)
                {
                    return ((CustomPoint3DKeyFrame)KeyFrames[0]).Value;
                }
                else if (frame >= KeyFrames[KeyFrames.Count - 1].FrameNum)
                {
                    return ((CustomPoint3DKeyFrame)KeyFrames[KeyFrames.Count - 1]).Value;
                }

                if (HasAnimationPath)
                {
                    // Cache index is relative to the first key: with the first key at frame 20,
                    // frame 25 reads entry 5.
                    return Point3DFrameCache[frame - KeyFrames[0].FrameNum].Value;
                }
                else
                {
                    // The frame is strictly between the first and last keys here, so the scan
                    // finds nextKey as the first key after the frame, and prevKey as the key
                    // before it.
                    CustomPoint3DKeyFrame prevKey = new CustomPoint3DKeyFrame(0, ((CustomPoint3DKeyFrame)KeyFrames[0]).Value); ;
                    CustomPoint3DKeyFrame nextKey = null;
                    foreach (CustomPoint3DKeyFrame currKey in KeyFrames)
                    {
                        if (frame < currKey.FrameNum)
                        {
                            nextKey = currKey;
                            if (prevKey != null) { break; }
                            else
                            {
                                prevKey = currKey;
                                break;
                            }
                        }
                        prevKey = currKey;
                    }
                    // A hold key keeps its value until the next key.
                    if ((prevKey.Options & CustomKeyFrameOptions.Hold) > 0)
                    {
                        return prevKey.Value;
                    }

                    // Example: prevKey at 10, nextKey at 20 and frame 14 give 4 / 10 = 0.4, which
                    // is then reshaped by the ease-out of prevKey and the ease-in of nextKey.
                    frame -= prevKey.FrameNum;
                    int frameDuration = nextKey.FrameNum - prevKey.FrameNum;
                    double normalizedTime = (double)frame / frameDuration;
                    double easedTime = CustomDoubleEase.EasingCore(normalizedTime, prevKey.EaseOutValue, nextKey.EaseInValue);

                    // Each orientation axis takes the shortest way round the circle; other
                    // properties interpolate the points in a straight line.
                    if (PropertyName == "Orientation")
                    {
                        Point3D p = prevKey.Value;
                        return new Point3D(CustomDoubleInterpolation.InterpolateLinearOrientationShortestRoute(p.X, nextKey.Value.X, easedTime),
                            CustomDoubleInterpolation.InterpolateLinearOrientationShortestRoute(prevKey.Value.Y, nextKey.Value.Y, easedTime),
                            CustomDoubleInterpolation.InterpolateLinearOrientationShortestRoute(prevKey.Value.Z, nextKey.Value.Z, easedTime));
                    }
                    else
                    {
                        return CustomPoint3DInterpolation.InterpolateLinear(prevKey.Value, nextKey.Value, easedTime);
                    }
                }
            }
        }

        /// <summary>
        /// Returns a newly created keyframe object if one is created.
        /// </summary>
        public override CustomKeyFrame OnCurrentValueChange()
        {
            // Without animation the change only marks the property edited. With animation it
            // creates a key at the controller's current frame, or updates the existing one and
            // re-runs auto bezier and the cache.
            if (!IsAnimated)
            {
                IsEdited = true;
                return null;
            }
            else
            {
                CustomPoint3DKeyFrame currKeyFrame = (CustomPoint3DKeyFrame)GetKeyAtTime(LfsRecordController.FrameIndex);
                if (currKeyFrame == null)
                {
                    currKeyFrame = (CustomPoint3DKeyFrame)SetKeyAtCurrentTime(LfsRecordController.FrameIndex);
                    return currKeyFrame;
                }
                else
                {
                    currKeyFrame.Value = new Point3D(CurrentXValue, CurrentYValue, CurrentZValue);
                    AutoBezierCore(currKeyFrame);
                    populatePoint3DCache();
                    return null;
                }
            }

        }

        /// <summary>
        /// Returns true only when the value at the frame differs from the current values by exact
        /// comparison, in which case it copies that value in.
        /// </summary>
        public override bool SetCurrentValue(int frame)
        {
            Point3D pt = (Point3D)GetValueAtFrame(frame);
            if (this.CurrentXValue == pt.X && this.CurrentYValue == pt.Y && this.CurrentZValue == pt.Z)
            {
                return false;
            }
            else
            {
                // The lock is switched off while the three axes are written, so each axis takes
                // its value from pt instead of being shifted by the other assignments, then it is
                // put back.
                bool valueLock = _valueLock; //the key's point is taken whole, the lock would shift the other axes
                _valueLock = false;
                this.CurrentXValue = pt.X;
                this.CurrentYValue = pt.Y;
                this.CurrentZValue = pt.Z;
                _valueLock = valueLock;
                return true;
            }
        }

        /// <summary>
        /// Only path properties get a cache. Each pair of neighbouring keys adds one entry per
        /// frame between them, from the earlier key up to the frame before the later one, and a
        /// final entry holds the last key's value. Position and Look At then refresh the layer's
        /// transform matrix, since these read the new path.
        /// </summary>
        public void populatePoint3DCache()
        {
            if (!this.HasAnimationPath)
            {
                return;
            }

            // With no keys the cache is emptied.
            if (ActualDuration() == 0)
            {
                Point3DFrameCache = new Collection<Point3DFrameCacheObject>();
                if (this.PropertyName == "Position" || this.PropertyName == "Look At")
                {
                    this.ParentLayer.SetCurrentTransformMatrix();
                }
                return;
            }

            Collection<Point3DFrameCacheObject> positions = new Collection<Point3DFrameCacheObject>();
            Point3DFrameCacheObject[] section;
            CustomPoint3DKeyFrame prevKey = null;

            foreach (CustomPoint3DKeyFrame currKey in KeyFrames)
            {
                // Keys sharing a frame number add no entries; the last of them becomes prevKey.
                if (prevKey == null || prevKey.FrameNum == currKey.FrameNum)
                {
                    prevKey = currKey;
                }
                else
                {
                    // Keys one frame apart give a single entry whose BezierTime is the distance
                    // between their points.
                    if (prevKey.FrameNum + 1 == currKey.FrameNum)
                    {
                        Point3DFrameCacheObject t = new Point3DFrameCacheObject()
                        {
                            Value = prevKey.Value,
                            BezierTime = MathHelper.PointDistance(prevKey.Value, currKey.Value)
                        };
                        positions.Add(t);
                        prevKey = currKey;
                        continue;
                    }

                    // Hold fills the span with copies of the earlier value: keys at 10 and 13 give
                    // 3 entries, for frames 10, 11 and 12.
                    if ((prevKey.Options & CustomKeyFrameOptions.Hold) > 0)
                    {
                        int diff = (currKey.FrameNum - prevKey.FrameNum);
                        section = new Point3DFrameCacheObject[diff];
                        for (int i = 0; i < diff; i++)
                        {
                            section[i] = new Point3DFrameCacheObject() { Value = prevKey.Value };
                        }
                    }
                    else if (prevKey.InterpolationTypeOut == KeyFrameInterpolationTypes.Bezier || currKey.InterpolationTypeIn == KeyFrameInterpolationTypes.Bezier)
                    {
                        section = CustomPoint3DInterpolation.createBezierSection(prevKey, currKey);
                    }
                    else
                    {
                        // Only the linear branch stores the distance to the next key.
                        prevKey.DistanceToNextKeyFrame = MathHelper.PointDistance(prevKey.Value, currKey.Value);
                        section = CustomPoint3DInterpolation.createLinearSection(prevKey, currKey);
                    }
                    prevKey = currKey;
                    for (int i = 0; i < section.Length; i++)
                    {
                        positions.Add(section[i]);
                    }
                }
            }

            //lastframe
            Point3DFrameCacheObject lastFrame = new Point3DFrameCacheObject();
            // Closes the cache with the last key's frame, so its length runs from the first key's
            // frame to the last key's frame inclusive.
            lastFrame.Value = prevKey.Value;
            lastFrame.BezierTime = 0.0;
            positions.Add(lastFrame);

            Point3DFrameCache = positions;
            if (this.PropertyName == "Position" || this.PropertyName == "Look At")
            {
                this.ParentLayer.SetCurrentTransformMatrix();
            }
        }

        /// <summary>
        /// Assigns a new empty collection through the setter, which raises the change event for
        /// Point3DFrameCache.
        /// </summary>
        public void clearPoint3DFrameCache()
        {
            Point3DFrameCache = new Collection<Point3DFrameCacheObject>();
        }

        /// <summary>
        /// Last key's frame number plus one, or 0 when there are no keys; populatePoint3DCache uses
        /// 0 to mean no keys.
        /// </summary>
        public int ActualDuration()
        {
            if (KeyFrames.Count == 0)
            {
                return 0;
            }
            else
            {
                return KeyFrames[KeyFrames.Count - 1].FrameNum + 1;
            }
        }

        /// <summary>
        /// Re-runs the handle calculation around every key in list order.
        /// </summary>
        public void AutoBezierWholePath()
        {
            foreach (CustomPoint3DKeyFrame kf in KeyFrames)
            {
                AutoBezierCore(kf);
            }
        }

        /// <summary>
        /// Recomputes auto bezier handles only on keys that have the AutoBezier option. At the
        /// first or last key it updates the key itself and its single neighbour. At an inner key it
        /// updates only the two neighbours and leaves the key's own handles unchanged. A lone key
        /// has nothing to aim at, so it returns at once.
        /// </summary>
        public void AutoBezierCore(CustomPoint3DKeyFrame kf)
        {
            if (KeyFrames.Count == 1)
            {
                return;
            }
            Vector3D vec1;
            CustomPoint3DKeyFrame kf2;
            if (kf.KeyFrameIndex == 0 || kf.KeyFrameIndex == this.KeyFrames.Count - 1)
            {
                if (kf.KeyFrameIndex == 0)
                {
                    kf2 = (CustomPoint3DKeyFrame)this.KeyFrames[1];
                    if ((kf.Options & CustomKeyFrameOptions.AutoBezier) > 0)
                    {
                        // Here vec1 is this key minus the next key. With this key at (0,0,0) and
                        // the next at (6,0,0), the out handle becomes (1,0,0) and the in handle
                        // (-1,0,0).
                        vec1 = new Vector3D(kf.Value.X - kf2.Value.X, kf.Value.Y - kf2.Value.Y, kf.Value.Z - kf2.Value.Z);
                        AutoBezierCoreSetControls(kf, vec1);
                    }
                    if ((kf2.Options & CustomKeyFrameOptions.AutoBezier) > 0)
                    {
                        if (kf2.KeyFrameIndex == KeyFrames.Count - 1)
                        {
                            // The neighbour's tangent runs from its previous key toward its next
                            // key. When the neighbour is the last key, that previous key is the
                            // current key.
                            vec1 = new Vector3D(kf.Value.X - kf2.Value.X, kf.Value.Y - kf2.Value.Y, kf.Value.Z - kf2.Value.Z);
                        }
                        else
                        {
                            CustomPoint3DKeyFrame kf3 = (CustomPoint3DKeyFrame)KeyFrames[kf2.KeyFrameIndex + 1];
                            vec1 = new Vector3D(kf.Value.X - kf3.Value.X, kf.Value.Y - kf3.Value.Y, kf.Value.Z - kf3.Value.Z);
                        }
                        AutoBezierCoreSetControls(kf2, vec1);
                    }
                }
                else
                {
                    // Mirror of the first-key case, using the previous key.
                    kf2 = (CustomPoint3DKeyFrame)KeyFrames[kf.KeyFrameIndex - 1];
                    if ((kf.Options & CustomKeyFrameOptions.AutoBezier) > 0)
                    {
                        vec1 = new Vector3D(kf2.Value.X - kf.Value.X, kf2.Value.Y - kf.Value.Y, kf2.Value.Z - kf.Value.Z);
                        AutoBezierCoreSetControls(kf, vec1);
                    }
                    if ((kf2.Options & CustomKeyFrameOptions.AutoBezier) > 0)
                    {
                        if (kf2.KeyFrameIndex == 0)
                        {
                            vec1 = new Vector3D(kf2.Value.X - kf.Value.X, kf2.Value.Y - kf.Value.Y, kf2.Value.Z - kf.Value.Z);
                        }
                        else
                        {
                            CustomPoint3DKeyFrame kf3 = (CustomPoint3DKeyFrame)KeyFrames[kf2.KeyFrameIndex - 1];
                            vec1 = new Vector3D(kf3.Value.X - kf.Value.X, kf3.Value.Y - kf.Value.Y, kf3.Value.Z - kf.Value.Z);
                        }
                        AutoBezierCoreSetControls(kf2, vec1);
                    }
                }
            }
            else
            {
                // The previous neighbour's tangent spans its own previous key, or the neighbour
                // itself at index 0, to this key.
                kf2 = (CustomPoint3DKeyFrame)KeyFrames[kf.KeyFrameIndex - 1];
                if ((kf2.Options & CustomKeyFrameOptions.AutoBezier) > 0)
                {
                    if (kf2.KeyFrameIndex == 0)
                    {
                        vec1 = new Vector3D(kf2.Value.X - kf.Value.X, kf2.Value.Y - kf.Value.Y, kf2.Value.Z - kf.Value.Z);
                    }
                    else
                    {
                        CustomPoint3DKeyFrame kf3 = (CustomPoint3DKeyFrame)KeyFrames[kf2.KeyFrameIndex - 1];
                        vec1 = new Vector3D(kf3.Value.X - kf.Value.X, kf3.Value.Y - kf.Value.Y, kf3.Value.Z - kf.Value.Z);
                    }
                    AutoBezierCoreSetControls(kf2, vec1);
                }
                // The next neighbour's tangent spans this key to the key after it, or to the
                // neighbour itself when it is last.
                kf2 = (CustomPoint3DKeyFrame)KeyFrames[kf.KeyFrameIndex + 1];
                if ((kf2.Options & CustomKeyFrameOptions.AutoBezier) > 0)
                {
                    if (kf2.KeyFrameIndex == KeyFrames.Count - 1)
                    {
                        vec1 = new Vector3D(kf.Value.X - kf2.Value.X, kf.Value.Y - kf2.Value.Y, kf.Value.Z - kf2.Value.Z);
                    }
                    else
                    {
                        CustomPoint3DKeyFrame kf3 = (CustomPoint3DKeyFrame)KeyFrames[kf2.KeyFrameIndex + 1];
                        vec1 = new Vector3D(kf.Value.X - kf3.Value.X, kf.Value.Y - kf3.Value.Y, kf.Value.Z - kf3.Value.Z);
                    }
                    AutoBezierCoreSetControls(kf2, vec1);
                }
            }
        }

        /// <summary>
        /// Out handle is -vec1/6 and in handle is +vec1/6. With vec1 = (-12,0,0), the out handle
        /// becomes (2,0,0) and the in handle (-2,0,0), pointing along the line from the previous
        /// key to the next.
        /// </summary>
        private void AutoBezierCoreSetControls(CustomPoint3DKeyFrame kf, Vector3D vec1)
        {
            kf.BezierControlOut = new Point3D(vec1.X * -_autoBezierDefaultControlLength, vec1.Y * -_autoBezierDefaultControlLength, vec1.Z * -_autoBezierDefaultControlLength);
            kf.BezierControlIn = new Point3D(vec1.X * _autoBezierDefaultControlLength, vec1.Y * _autoBezierDefaultControlLength, vec1.Z * _autoBezierDefaultControlLength);
        }

        /// <summary>
        /// Reacts to edits on a key, identified by the change-event name. Value and FrameNum
        /// changes update stored distances for non-path properties, handle and ease changes rebuild
        /// the cache, and option changes re-run auto bezier before rebuilding.
        /// </summary>
        public void KeyFramePropertyChangedHandler(object sender, PropertyChangedEventArgs e)
        {
            CustomPoint3DKeyFrame kf;

            //if editing a keyframe, don't know if actual value or framenum was edited
            if (e.PropertyName == "Value" || e.PropertyName == "FrameNum")
            {
                this.IsEdited = true;

                //update the keyframe's distance and the previous keyframe's distance to the next keyframe
                if (!HasAnimationPath)
                {
                    // Updates this key's distance to the next key, using 0 when it is the last
                    // key, and the previous key's distance to this one.
                    kf = (CustomPoint3DKeyFrame)sender;
                    CustomPoint3DKeyFrame kf2;
                    if (kf.KeyFrameIndex < KeyFrames.Count - 1)
                    {
                        kf2 = (CustomPoint3DKeyFrame)KeyFrames[kf.KeyFrameIndex + 1];
                        kf.DistanceToNextKeyFrame = MathHelper.PointDistance(kf2.Value, kf.Value);
                    }
                    else
                    {
                        kf.DistanceToNextKeyFrame = 0.0;
                    }

                    if (kf.KeyFrameIndex > 0)
                    {
                        kf2 = (CustomPoint3DKeyFrame)KeyFrames[kf.KeyFrameIndex - 1];
                        kf2.DistanceToNextKeyFrame = MathHelper.PointDistance(kf.Value, kf2.Value);
                    }
                }
            }
            else if (e.PropertyName == "IsAnimated")
            {
                IsEdited = true;
            }
            else if (e.PropertyName == "BezierControl")
            {
                populatePoint3DCache();
                IsEdited = true;
            }
            else if (e.PropertyName == "EaseInValue" || e.PropertyName == "EaseOutValue" || e.PropertyName == "HasHoldValue" )
            {
                populatePoint3DCache();
                IsEdited = true;
            }
            else if (e.PropertyName == "InterpolationTypeIn" || e.PropertyName == "InterpolationTypeOut" || e.PropertyName == "Options")
            {
                // Besides this key's own recomputation, an AutoBezier key also refreshes its
                // previous neighbour, or its next neighbour when it is the first key.
                kf = (CustomPoint3DKeyFrame)sender;
                AutoBezierCore(kf);
                if ((kf.Options & CustomKeyFrameOptions.AutoBezier) > 0)
                {
                    if (kf.KeyFrameIndex > 0)
                    {
                        AutoBezierCore((CustomPoint3DKeyFrame)KeyFrames[kf.KeyFrameIndex - 1]);
                    }
                    else if (kf.KeyFrameIndex < KeyFrames.Count - 1)
                    {
                        AutoBezierCore((CustomPoint3DKeyFrame)KeyFrames[kf.KeyFrameIndex + 1]);
                    }
                }
                populatePoint3DCache();
                IsEdited = true;
            }
            else if (e.PropertyName == "ReCacheDummy")
            {
                populatePoint3DCache();
            }
            else if (e.PropertyName == "ReCacheDummyWithAutoBezierCore")
            {
                AutoBezierCore((CustomPoint3DKeyFrame)sender);
                populatePoint3DCache();
                IsEdited = true;
            }
            else if (e.PropertyName == "IsSelected")
            {
                // HasSelectedKeyFrames is only ever raised here, never cleared.
                if (((CustomKeyFrame)sender).IsSelected)
                {
                    HasSelectedKeyFrames = true;
                }
                IsSelected = HasSelectedKeyFrames;
                ParentLayer.IsSelected = ParentLayer.HasSelectedProperties();
            }
        }

        /// <summary>
        /// Snapshot used for undo and saving; the keyframes are stored in list order, each through
        /// its own DataStructure.
        /// </summary>
        public override PropertyDataBase DataStructure()
        {
            PropertyPoint3DData p = new PropertyPoint3DData()
            {
                ParentLayerIndex = this.ParentLayer.LayerIndex,
                PropertyIndex = this.PropertyIndex,
                IsSelected = this.IsSelected,
                IsAnimated = this.IsAnimated,
                ValueLock = this.ValueLock,
                BindingPropertyIndex = this.BindingPropertyIndex,
                BoundPropertyIgnoreParent = this.BoundPropertyIgnoreParent,
                NumKeyFrames = this.KeyFrames.Count,
                KeyFrames = new KeyFrameDataBase[this.KeyFrames.Count],
                HasAnimationPath = this.HasAnimationPath,
                CurrentXValue = this._currentXValue,
                CurrentYValue = this._currentYValue,
                CurrentZValue = this._currentZValue,
            };
            for (int i = 0; i < this.KeyFrames.Count; i++)
            {
                p.KeyFrames[i] = this.KeyFrames[i].DataStructure();
            }
            return p;
        }
    }
}
