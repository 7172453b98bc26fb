/*
 * Holds the project's settings, its composition layers, its audio layers and its media bin, and
 * acts as the model's entry point for changing them. Layers are added, deleted and rebuilt from
 * undo data here, as are key frames and audio regions. After every insertion or removal, a layer's
 * LayerIndex is rewritten to match its position, because undo data and LayerPropIndex find layers
 * by that number. Each timeline or viewport drag has two methods: a Move or Translate method that
 * changes the model live, and a Submit method that only records user actions through
 * LfsRecordController.RecordUserAction. Audio layer and region insertions and removals take
 * _audioLock, the same object handed to every new AudioLayer.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Media.Media3D;
using LFSRecord2.Model.Media;
using LFSRecord2.Model.Undo;
using LFSRecord2.Model.UserActions;
using LFSRecord2.Structures;

namespace LFSRecord2.Model
{
    /// <summary>
    /// The project: its settings, its composition layers, its audio layers and its media bin
    /// </summary>
    public class LfsRecordProject : INotifyPropertyChanged
    {
        /// <summary>
        /// Guards the audio layers and their regions against the mixer reading them
        /// </summary>
        private readonly object _audioLock = new object();

        #region Settings

        private string _projectName = "";
        public string ProjectName
        {
            get { return _projectName; }
            set
            {
                _projectName = value;
                OnPropertyChanged("ProjectName");
            }
        }

        /// <summary>
        /// The file the project was loaded from or saved to ("" if none)
        /// </summary>
        public string ProjectFilePath { get; set; }

        /// <summary>
        /// Seconds, not frames. Multiplied by FPS it gives the last frame, for example 30 s at 25
        /// fps is frame 750 in CreateNullFromReplayData.
        /// </summary>
        private double _projectLength;
        /// <summary>
        /// Length of the project in seconds
        /// </summary>
        public double ProjectLength
        {
            get { return _projectLength; }
            set
            {
                _projectLength = value;
                OnPropertyChanged("ProjectLength");
            }
        }

        private byte _fps;
        /// <summary>
        /// A byte, so at most 255. Besides the frame count, it converts audio region offsets in
        /// seconds to frames in GetFirstSelectedFrameNum.
        /// </summary>
        public byte FPS
        {
            get { return _fps; }
            set
            {
                _fps = value;
                OnPropertyChanged("FPS");
            }
        }

        public string InSimIP { get; set; }
        public ushort InSimPort { get; set; }
        public string InSimAdminPassword { get; set; }

        /// <summary>
        /// Recording options. The defaults are off for the full screen override and on for hiding
        /// 2D.
        /// </summary>
        public bool RecordFullScreenOverride { get; set; }
        public bool RecordHide2D { get; set; }

        /// <summary>
        /// Virtual key code that stops recording
        /// </summary>
        public byte RecordStopHotkey { get; set; }

        /// <summary>
        /// Recording size in pixels, 1280 by 720 for a new project.
        /// </summary>
        public ushort RecordingWidth { get; set; }
        public ushort RecordingHeight { get; set; }

        /// <summary>
        /// Inverts the mouse movement of the 3D viewport camera
        /// </summary>
        public bool Move3DAxesInvert { get; set; }

        /// <summary>
        /// Interpolation of new Point3D key frames
        /// </summary>
        public KeyFrameInterpolationTypes DefaultInterpolationType { get; set; }

        /// <summary>
        /// DeleteAll resets this to false along with the file path.
        /// </summary>
        private bool _edited;
        /// <summary>
        /// Whether the project has changed since it was loaded or saved
        /// </summary>
        public bool Edited
        {
            get { return _edited; }
            set
            {
                _edited = value;
                OnPropertyChanged("Edited");
            }
        }

        #endregion

        /// <summary>
        /// After InsertLayer and DeleteLayer, each layer's LayerIndex equals its position here.
        /// GetProperty, ReinstateKeyFrame and DeleteKeyFrame index this collection by that number.
        /// </summary>
        public ObservableCollection<CompLayerBase> Layers { get; private set; }
        /// <summary>
        /// Audio layers have their own numbering starting at 0, separate from Layers, and are
        /// renumbered the same way inside _audioLock.
        /// </summary>
        public ObservableCollection<AudioLayer> AudioLayers { get; private set; }
        /// <summary>
        /// Paths are matched case-insensitively everywhere in this class, as in HasMediaFile.
        /// </summary>
        public ObservableCollection<MediaBase> MediaObjects { get; private set; }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            // The handler is copied to a local first, so an unsubscribe between the null check and
            // the call cannot leave a null delegate to invoke.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public LfsRecordProject()
        {
            Layers = new ObservableCollection<CompLayerBase>();
            AudioLayers = new ObservableCollection<AudioLayer>();
            MediaObjects = new ObservableCollection<MediaBase>();
            // An empty string means the project has no file yet. DeleteAll sets it back to this.
            ProjectFilePath = "";
            // Runs after the collections exist, so only settings are touched. Layers and media
            // start empty.
            SetDefaultValues();
        }

        /// <summary>
        /// Sets the project settings to those of a new project
        /// </summary>
        public void SetDefaultValues()
        {
            ProjectLength = 30.0;
            FPS = 25;
            InSimIP = "127.0.0.1";
            InSimPort = 29999;
            InSimAdminPassword = "";
            RecordFullScreenOverride = false;
            RecordHide2D = true;
            RecordStopHotkey = 106;
            RecordingWidth = 1280;
            RecordingHeight = 720;
            Move3DAxesInvert = false;
            // New Point3D key frames default to bezier interpolation.
            DefaultInterpolationType = KeyFrameInterpolationTypes.Bezier;
        }

        /// <summary>
        /// Removes all layers, audio layers and media (for a new or loaded project)
        /// </summary>
        public void DeleteAll()
        {
            // Each layer is disposed before the collection is cleared. Settings are not reset
            // here; a caller wanting defaults also calls SetDefaultValues.
            foreach (CompLayerBase layer in Layers)
            {
                layer.Dispose();
            }
            Layers.Clear();

            // Disposing and clearing happen inside the lock, so the mixer never reads an audio
            // layer halfway through disposal.
            lock (_audioLock)
            {
                foreach (AudioLayer layer in AudioLayers)
                {
                    layer.Dispose();
                }
                AudioLayers.Clear();
            }

            // Media are only removed from the bin, not disposed.
            MediaObjects.Clear();
            ProjectFilePath = "";
            Edited = false;
        }

        #region Layers

        public CompLayerLookCamera AddLookCamera(string name = null, int index = -1)
        {
            // Every Add method appends when index is -1 or out of range. A null or empty name
            // becomes a numbered default counted before the insert; for example, with two Null
            // layers the new one is "Null 3".
            return (CompLayerLookCamera)InsertLayer(new CompLayerLookCamera(0, NameOrDefault(name, "Look Camera ", CompLayerTypes.LookCamera)), index);
        }

        public CompLayerFreeCamera AddFreeCamera(string name = null, int index = -1)
        {
            return (CompLayerFreeCamera)InsertLayer(new CompLayerFreeCamera(0, NameOrDefault(name, "Free Camera ", CompLayerTypes.FreeCamera)), index);
        }

        public CompLayerNull AddNull(string name = null, int index = -1)
        {
            return (CompLayerNull)InsertLayer(new CompLayerNull(0, NameOrDefault(name, "Null ", CompLayerTypes.Null)), index);
        }

        public CompLayerReplayControl AddReplayControl(string name = null, int index = -1)
        {
            return (CompLayerReplayControl)InsertLayer(new CompLayerReplayControl(0, NameOrDefault(name, "Replay Control ", CompLayerTypes.ReplayControl)), index);
        }

        public CompLayerReplayData AddReplayData(string name = null, int index = -1)
        {
            return (CompLayerReplayData)InsertLayer(new CompLayerReplayData(0, NameOrDefault(name, "Replay Data ", CompLayerTypes.ReplayData)), index);
        }

        /// <summary>
        /// The name is computed outside the lock. Insertion and renumbering happen inside it, so
        /// the mixer cannot see the new layer with a stale LayerIndex.
        /// </summary>
        public AudioLayer AddAudio(string name = null, int index = -1)
        {
            AudioLayer layer = new AudioLayer(0, NameOrDefault(name, "Audio ", CompLayerTypes.Audio), _audioLock);
            lock (_audioLock)
            {
                // Out-of-range indices, including -1, append. For example, index 7 with 3 audio
                // layers inserts at 3.
                if (index < 0 || index > AudioLayers.Count)
                {
                    index = AudioLayers.Count;
                }
                AudioLayers.Insert(index, layer);
                for (int i = 0; i < AudioLayers.Count; i++)
                {
                    AudioLayers[i].LayerIndex = (short)i;
                }
            }
            return layer;
        }

        private string NameOrDefault(string name, string prefix, CompLayerTypes type)
        {
            // The number comes from NumLayersOfType, so audio names count AudioLayers and all
            // other names count matching composition layers.
            return string.IsNullOrEmpty(name) ? prefix + (NumLayersOfType(type) + 1) : name;
        }

        /// <summary>
        /// Inserts a layer at index (at the end if index is -1) and renumbers the layers
        /// </summary>
        private CompLayerBase InsertLayer(CompLayerBase layer, int index)
        {
            // Same clamp as AddAudio: anything below 0 or past the end appends.
            if (index < 0 || index > Layers.Count)
            {
                index = Layers.Count;
            }
            Layers.Insert(index, layer);
            // Every layer is renumbered, because an insert shifts all later layers. For example,
            // inserting at 1 among three layers moves the old layers 1 and 2 to 2 and 3.
            RewriteLayerIndices();
            return layer;
        }

        private void RewriteLayerIndices()
        {
            for (int i = 0; i < Layers.Count; i++)
            {
                // The cast to short matches LayerPropIndex.LayerIndex, which is an Int16 in
                // project files.
                Layers[i].LayerIndex = (short)i;
            }
        }

        public int NumLayersOfType(CompLayerTypes type)
        {
            // Audio layers are not in Layers, so they are counted from their own collection.
            if (type == CompLayerTypes.Audio)
            {
                return AudioLayers.Count;
            }
            return Layers.Count(l => l.LayerType == type);
        }

        /// <summary>
        /// Removes a layer; layers parented to it lose their parent and properties bound to its properties lose their binding
        /// </summary>
        public void DeleteLayer(CompLayerBase layer)
        {
            // A layer that is not in the project is ignored, and it is not disposed.
            int index = Layers.IndexOf(layer);
            if (index < 0)
            {
                return;
            }

            // Links are cleared while the layer is still in the list. Its children lose their
            // parent and get a new transform, and each binding that points into the deleted layer
            // is dropped, as are the deleted layer's own bindings (l == layer).
            foreach (CompLayerBase l in Layers)
            {
                if (l.ParentLayer == layer)
                {
                    l.ParentLayer = null;
                    // Without a parent, the child's matrix must be rebuilt from its own values
                    // only. All flags are raised so its view redraws completely.
                    l.SetCurrentTransformMatrix();
                    l.UpdatedCurrentValues = CompLayerPropertyUpdateTypes.All;
                }
                foreach (CompLayerPropertyBase prop in l.Properties)
                {
                    if (prop.BoundProperty != null && (l == layer || prop.BoundProperty.ParentLayer == layer))
                    {
                        prop.BoundProperty = null;
                    }
                }
            }

            // Removal, renumbering and disposal come last, after no other layer refers to this
            // one.
            Layers.RemoveAt(index);
            RewriteLayerIndices();
            layer.Dispose();
        }

        public void DeleteLayer(AudioLayer layer)
        {
            // Removal and renumbering share one lock. If the layer was not found, nothing is
            // disposed. Disposal itself runs after the lock is released.
            lock (_audioLock)
            {
                if (!AudioLayers.Remove(layer))
                {
                    return;
                }
                for (int i = 0; i < AudioLayers.Count; i++)
                {
                    AudioLayers[i].LayerIndex = (short)i;
                }
            }
            layer.Dispose();
        }

        /// <summary>
        /// Recreates a deleted layer at its old index, with its properties, key frames, binding and parent
        /// </summary>
        public void ReinstateLayer(LayerData data)
        {
            CompLayerBase layer;
            // Only the five composition layer types are rebuilt. Audio and any other type return
            // without creating anything; audio layers use the AudioLayerData overload.
            switch (data.LayerType)
            {
                case CompLayerTypes.LookCamera:
                    // Passing the saved name and index puts the layer back in its old slot. Later
                    // layers shift up and are renumbered by InsertLayer.
                    layer = AddLookCamera(data.LayerName, data.LayerIndex);
                    break;
                case CompLayerTypes.FreeCamera:
                    layer = AddFreeCamera(data.LayerName, data.LayerIndex);
                    break;
                case CompLayerTypes.Null:
                    layer = AddNull(data.LayerName, data.LayerIndex);
                    break;
                case CompLayerTypes.ReplayControl:
                    layer = AddReplayControl(data.LayerName, data.LayerIndex);
                    break;
                case CompLayerTypes.ReplayData:
                    layer = AddReplayData(data.LayerName, data.LayerIndex);
                    break;
                default:
                    return;
            }

            layer.UniqueID = data.UniqueID;
            layer.IsCollapsed = data.IsCollapsed;
            layer.IsActiveCamera = data.IsActiveCamera;

            // Stops at the shorter of the saved and the actual property list, so a mismatch in
            // counts restores only the common part.
            for (int i = 0; i < data.NumProperties && i < layer.Properties.Count; i++)
            {
                ReinstateProperty(layer.Properties[i], data.Properties[i]);
            }

            // The parent is looked up in the current Layers by its saved index. An index of -1 or
            // out of range leaves the layer unparented.
            if (data.ParentLayerIndex > -1 && data.ParentLayerIndex < Layers.Count)
            {
                layer.ParentLayer = Layers[data.ParentLayerIndex];
            }

            layer.IsSelected = data.IsSelected;
            // The transform is rebuilt only after values, key frames and parent are in place, so
            // the matrix reflects all of them.
            layer.SetCurrentTransformMatrix();
            layer.UpdatedCurrentValues = CompLayerPropertyUpdateTypes.All;
        }

        private void ReinstateProperty(CompLayerPropertyBase prop, PropertyDataBase data)
        {
            // Set for the whole restore and cleared on the last line, around every change made to
            // the property.
            prop.Initializing = true;

            // The saved current value is copied only when the data type matches the property type.
            // Otherwise the property keeps the value it was constructed with.
            PropertyPoint3DData point3DData = data as PropertyPoint3DData;
            PropertyDoubleData doubleData = data as PropertyDoubleData;
            PropertyStringData stringData = data as PropertyStringData;
            PropertyRDIdentData rdData = data as PropertyRDIdentData;
            if (point3DData != null && prop is CompLayerPropertyPoint3D)
            {
                ((CompLayerPropertyPoint3D)prop).CurrentXValue = point3DData.CurrentXValue;
                ((CompLayerPropertyPoint3D)prop).CurrentYValue = point3DData.CurrentYValue;
                ((CompLayerPropertyPoint3D)prop).CurrentZValue = point3DData.CurrentZValue;
            }
            else if (doubleData != null && prop is CompLayerPropertyDouble)
            {
                ((CompLayerPropertyDouble)prop).CurrentValue = doubleData.CurrentValue;
            }
            else if (stringData != null && prop is CompLayerPropertyString)
            {
                ((CompLayerPropertyString)prop).CurrentValue = stringData.CurrentValue;
            }
            else if (rdData != null && prop is CompLayerPropertyRDIdent)
            {
                ((CompLayerPropertyRDIdent)prop).CurrentValue = rdData.CurrentValue;
            }

            // Each key frame is added in saved order. AddKeyFrameFromData refreshes a Point3D path
            // after each one.
            if (data.KeyFrames != null)
            {
                foreach (KeyFrameDataBase keyData in data.KeyFrames)
                {
                    AddKeyFrameFromData(prop, keyData);
                }
            }

            if (prop.IsAnimated != data.IsAnimated)
            {
                prop.IsAnimated = data.IsAnimated;
            }
            // Only properties that support a value lock take the saved lock state.
            if (prop.HasValueLock)
            {
                prop.ValueLock = data.ValueLock;
            }
            // -1 / -1 marks an unbound property. The target is found through GetProperty in the
            // current layers, so a target that does not exist yet yields a null binding.
            if (data.BindingPropertyIndex.LayerIndex > -1 && data.BindingPropertyIndex.PropertyIndex > -1)
            {
                prop.BoundProperty = GetProperty(data.BindingPropertyIndex);
                prop.BoundPropertyIgnoreParent = data.BoundPropertyIgnoreParent;
            }
            prop.IsSelected = data.IsSelected;

            prop.Initializing = false;
        }

        /// <summary>
        /// Recreates an audio layer at its old index, with its regions
        /// </summary>
        public void ReinstateLayer(AudioLayerData data)
        {
            // AddAudio puts the layer back at its saved index, or appends when that index is out
            // of range.
            AudioLayer layer = AddAudio(data.LayerName, data.LayerIndex);
            layer.UniqueID = data.UniqueID;
            layer.IsCollapsed = data.IsCollapsed;
            layer.IsSelected = data.IsSelected;

            if (data.AudioRegions != null)
            {
                foreach (AudioRegionData regionData in data.AudioRegions)
                {
                    layer.ReinstateAudioRegion(regionData);
                }
            }
        }

        /// <summary>
        /// Returns the property idx points at, null if there is none
        /// </summary>
        public CompLayerPropertyBase GetProperty(LayerPropIndex idx)
        {
            // Both indices are range-checked. For example, the unbound marker (-1, -1) and a
            // property index past the layer's property count both return null.
            if (idx.LayerIndex < 0 || idx.LayerIndex >= Layers.Count)
            {
                return null;
            }
            CompLayerBase layer = Layers[idx.LayerIndex];
            if (idx.PropertyIndex < 0 || idx.PropertyIndex >= layer.Properties.Count)
            {
                return null;
            }
            return layer.Properties[idx.PropertyIndex];
        }

        #endregion

        #region Selection

        /// <summary>
        /// Deselects all layers, properties, key frames, audio layers and audio regions
        /// </summary>
        public void DeselectAll()
        {
            foreach (CompLayerBase layer in Layers)
            {
                foreach (CompLayerPropertyBase prop in layer.Properties)
                {
                    // HasSelectedKeyFrames is cleared along with each key's flag, so the
                    // property's summary stays consistent with its keys.
                    prop.HasSelectedKeyFrames = false;
                    foreach (CustomKeyFrame kf in prop.KeyFrames)
                    {
                        kf.IsSelected = false;
                    }
                    prop.IsSelected = false;
                }
                layer.IsSelected = false;
            }

            foreach (AudioLayer layer in AudioLayers)
            {
                foreach (AudioRegion region in layer.AudioRegions)
                {
                    region.IsSelected = false;
                }
                layer.IsSelected = false;
            }
        }

        /// <summary>
        /// Unlike DeselectAll, leaves layers, properties and audio selections as they are.
        /// </summary>
        public void DeselectAllKeyFrames()
        {
            foreach (CompLayerBase layer in Layers)
            {
                foreach (CompLayerPropertyBase prop in layer.Properties)
                {
                    prop.HasSelectedKeyFrames = false;
                    foreach (CustomKeyFrame kf in prop.KeyFrames)
                    {
                        kf.IsSelected = false;
                    }
                }
            }
        }

        public void DeselectAllMedia()
        {
            foreach (MediaBase media in MediaObjects)
            {
                media.IsSelected = false;
            }
        }

        /// <summary>
        /// Lazy iterator over the live collections. A caller must not add, remove or move key
        /// frames while enumerating it.
        /// </summary>
        private IEnumerable<CustomKeyFrame> SelectedKeyFrames()
        {
            foreach (CompLayerBase layer in Layers)
            {
                foreach (CompLayerPropertyBase prop in layer.Properties)
                {
                    foreach (CustomKeyFrame kf in prop.KeyFrames)
                    {
                        if (kf.IsSelected)
                        {
                            yield return kf;
                        }
                    }
                }
            }
        }

        private IEnumerable<AudioRegion> SelectedAudioRegions()
        {
            foreach (AudioLayer layer in AudioLayers)
            {
                foreach (AudioRegion region in layer.AudioRegions)
                {
                    if (region.IsSelected)
                    {
                        yield return region;
                    }
                }
            }
        }

        #endregion

        #region Key frames

        /// <summary>
        /// Recreates a key frame from its undo data and adds it to a property
        /// </summary>
        public void ReinstateKeyFrame(int layerIndex, int propertyIndex, KeyFrameDataBase data)
        {
            // Both indices must be valid, since they are used unchecked. All flags are raised so
            // the layer's view redraws.
            AddKeyFrameFromData(Layers[layerIndex].Properties[propertyIndex], data);
            Layers[layerIndex].UpdatedCurrentValues = CompLayerPropertyUpdateTypes.All;
        }

        private static void AddKeyFrameFromData(CompLayerPropertyBase prop, KeyFrameDataBase data)
        {
            CustomKeyFrame kf;
            // Dispatches on the data type. Anything that is not Point3D, Double or String data is
            // cast to KeyFrameRDData.
            if (data is KeyFramePoint3DData)
            {
                KeyFramePoint3DData point3DData = (KeyFramePoint3DData)data;
                // Only Point3D key frames carry bezier handles. They are copied as stored,
                // relative to the key's value.
                kf = new CustomPoint3DKeyFrame(data.FrameNum, point3DData.Value)
                {
                    BezierControlIn = point3DData.BezierControlIn,
                    BezierControlOut = point3DData.BezierControlOut
                };
            }
            else if (data is KeyFrameDoubleData)
            {
                kf = new CustomDoubleKeyFrame(data.FrameNum, ((KeyFrameDoubleData)data).Value);
            }
            else if (data is KeyFrameStringData)
            {
                kf = new CustomStringKeyFrame(data.FrameNum, ((KeyFrameStringData)data).Value);
            }
            else
            {
                kf = new CustomRDKeyFrame(data.FrameNum, ((KeyFrameRDData)data).Value);
            }

            // Shared fields are copied after construction, so UniqueID and selection match the
            // saved key. This lets later undo steps find it by UniqueID.
            kf.UniqueID = data.UniqueID;
            kf.EaseInValue = data.EaseInValue;
            kf.EaseOutValue = data.EaseOutValue;
            kf.InterpolationTypeIn = data.InterpolationTypeIn;
            kf.InterpolationTypeOut = data.InterpolationTypeOut;
            kf.Options = data.Options;
            kf.IsSelected = data.IsSelected;
            kf.DistanceToNextKeyFrame = data.DistanceToNextKeyFrame;
            kf.BezierTime = data.BezierTime;

            prop.AddKeyFrame(kf, false);
            // For Point3D properties this recomputes auto handles and the path cache to include
            // the new key.
            RefreshPath(prop);
        }

        /// <summary>
        /// Removes the key frame with the given unique id from a property
        /// </summary>
        public void DeleteKeyFrame(int layerIndex, int propertyIndex, int uniqueID)
        {
            CompLayerPropertyBase prop = Layers[layerIndex].Properties[propertyIndex];
            // Keys are found by UniqueID rather than by index, because indices shift when keys are
            // added or sorted. An unknown id does nothing.
            CustomKeyFrame kf = prop.KeyFrames.FirstOrDefault(k => k.UniqueID == uniqueID);
            if (kf == null)
            {
                return;
            }
            RemoveKeyFrame(prop, kf);
            Layers[layerIndex].UpdatedCurrentValues = CompLayerPropertyUpdateTypes.All;
        }

        private static void RemoveKeyFrame(CompLayerPropertyBase prop, CustomKeyFrame kf)
        {
            // After removal, indices and the previous/current/next toggles are recomputed.
            // HasSelectedKeyFrames is re-derived from the remaining keys, so removing the only
            // selected key clears it.
            prop.KeyFrames.Remove(kf);
            prop.RewriteKeyFrameIndices();
            prop.SetHasPreFrames();
            prop.SetHasPostFrames();
            prop.SetHasCurrentFrame();
            prop.HasSelectedKeyFrames = prop.KeyFrames.Any(k => k.IsSelected);
            RefreshPath(prop);
            prop.IsEdited = true;
        }

        /// <summary>
        /// Redoes the auto bezier handles and the path of a Point3D property after its key frames changed
        /// </summary>
        private static void RefreshPath(CompLayerPropertyBase prop)
        {
            CompLayerPropertyPoint3D point3DProp = prop as CompLayerPropertyPoint3D;
            if (point3DProp != null)
            {
                // The auto bezier handles are recomputed before the cache is rebuilt. Non-Point3D
                // properties have no path and are skipped.
                point3DProp.AutoBezierWholePath();
                point3DProp.populatePoint3DCache();
            }
        }

        /// <summary>
        /// Puts a property's key frames back in frame order after their frame numbers changed
        /// </summary>
        public void SortKeyFrames(CompLayerPropertyBase prop)
        {
            // OrderBy is stable, so keys on the same frame keep their relative order. Each key is
            // then moved into place. For example, frames [10, 5, 20] sort to [5, 10, 20] with one
            // Move(1, 0) and no further moves.
            List<CustomKeyFrame> sorted = prop.KeyFrames.OrderBy(k => k.FrameNum).ToList();
            for (int i = 0; i < sorted.Count; i++)
            {
                int oldIndex = prop.KeyFrames.IndexOf(sorted[i]);
                if (oldIndex != i)
                {
                    // Move is used instead of clearing and re-adding, so the same key objects stay
                    // in the collection.
                    prop.KeyFrames.Move(oldIndex, i);
                }
            }

            prop.RewriteKeyFrameIndices();
            prop.SetHasPreFrames();
            prop.SetHasPostFrames();
            prop.SetHasCurrentFrame();
            RefreshPath(prop);
        }

        /// <summary>
        /// Moves all selected key frames in time (the timeline drag; recorded by SubmitUserActionMoveSelectedKeyFrames)
        /// </summary>
        public void MoveSelectedKeyFrames(int frameOffset)
        {
            // A zero offset changes nothing, so sorting and refresh are skipped.
            if (frameOffset == 0)
            {
                return;
            }

            List<CompLayerPropertyBase> movedProps = new List<CompLayerPropertyBase>();
            foreach (CustomKeyFrame kf in SelectedKeyFrames())
            {
                // Only FrameNum changes inside this loop. Sorting is deferred to the second loop
                // because SortKeyFrames moves items in the KeyFrames collections that
                // SelectedKeyFrames is still enumerating.
                kf.FrameNum += frameOffset;
                // Each property is sorted once, however many of its keys moved.
                if (!movedProps.Contains(kf.ParentProperty))
                {
                    movedProps.Add(kf.ParentProperty);
                }
            }

            foreach (CompLayerPropertyBase prop in movedProps)
            {
                SortKeyFrames(prop);
                prop.ParentLayer.UpdatedCurrentValues = CompLayerPropertyUpdateTypes.All;
            }
        }

        public void SubmitUserActionMoveSelectedKeyFrames(int frameOffset)
        {
            // Records one move per selected key, identified by UniqueID, with the whole offset. It
            // does not move anything itself.
            foreach (CustomKeyFrame kf in SelectedKeyFrames())
            {
                LfsRecordController.RecordUserAction(new UserActionMoveKeyFrame
                {
                    LayerIndex = kf.ParentLayer.LayerIndex,
                    PropertyIndex = kf.ParentProperty.PropertyIndex,
                    UniqueID = kf.UniqueID,
                    FrameOffset = frameOffset
                });
            }
        }

        /// <summary>
        /// Deletes the unselected key frames that lie on the frame of a selected key frame of the same property
        /// (after a timeline drag), recording each deletion
        /// </summary>
        public void DeleteOverlappingKeyFrames()
        {
            foreach (CompLayerBase layer in Layers)
            {
                foreach (CompLayerPropertyBase prop in layer.Properties)
                {
                    // An unselected key is overlapped when any selected key of the same property
                    // has its frame. For example, a selected key dragged onto frame 20 removes the
                    // unselected key already at 20. The list is materialized because
                    // RemoveKeyFrame changes prop.KeyFrames.
                    List<CustomKeyFrame> overlapped = prop.KeyFrames
                        .Where(k => !k.IsSelected && prop.KeyFrames.Any(s => s.IsSelected && s.FrameNum == k.FrameNum))
                        .ToList();

                    foreach (CustomKeyFrame kf in overlapped)
                    {
                        // The deletion is recorded before removal, while the key still has its
                        // parent property and layer, which DataStructure reads.
                        LfsRecordController.RecordUserAction(new UserActionDeleteKeyFrame
                        {
                            LayerIndex = layer.LayerIndex,
                            PropertyIndex = prop.PropertyIndex,
                            KeyFrame = kf.DataStructure()
                        });
                        RemoveKeyFrame(prop, kf);
                    }
                    // Only layers that actually lost a key are flagged for a full redraw.
                    if (overlapped.Count > 0)
                    {
                        layer.UpdatedCurrentValues = CompLayerPropertyUpdateTypes.All;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the lowest frame of the selected key frames and audio regions (0 if nothing is selected)
        /// </summary>
        public int GetFirstSelectedFrameNum()
        {
            // int.MaxValue stands for "nothing seen yet" and becomes 0 at the end, so no selection
            // and a selection at frame 0 both return 0.
            int first = int.MaxValue;
            foreach (CustomKeyFrame kf in SelectedKeyFrames())
            {
                first = Math.Min(first, kf.FrameNum);
            }
            foreach (AudioRegion region in SelectedAudioRegions())
            {
                // Region offsets are seconds. Math.Round rounds halves to even, for example 2.3 s
                // at 25 fps is 57.5, which rounds to 58.
                first = Math.Min(first, (int)Math.Round(region.TimeOffset * FPS));
            }
            return (first == int.MaxValue) ? 0 : first;
        }

        /// <summary>
        /// Moves the values of all selected Point3D key frames by -(dx, dy, dz) (the viewport drag;
        /// recorded by SubmitUserActionSelectedKeyFramePoint3DValueChange)
        /// </summary>
        public void TranslateSelectedKeyFrames(double dx, double dy, double dz)
        {
            Vector3D offset = new Vector3D(dx, dy, dz);
            // Enumerates a snapshot of the selection. Non-Point3D keys are skipped, so double,
            // string and replay data keys stay put.
            foreach (CustomKeyFrame kf in SelectedKeyFrames().ToList())
            {
                CustomPoint3DKeyFrame point3DKf = kf as CustomPoint3DKeyFrame;
                if (point3DKf == null)
                {
                    continue;
                }
                // Subtracts the offset, so a positive dx moves keys toward negative X.
                point3DKf.Value = Point3D.Subtract(point3DKf.Value, offset);
                point3DKf.OnPropertyChanged("ReCacheDummyWithAutoBezierCore");
            }
            // Re-evaluates all properties at the controller's current frame, so the moved keys
            // show at once.
            SetCurrentValues(LfsRecordController.FrameIndex);
        }

        public void SubmitUserActionSelectedKeyFramePoint3DValueChange(Vector3D offset)
        {
            // Records one value change per selected Point3D key with the same offset. Keys are
            // identified by KeyFrameIndex here, not by UniqueID as for moves.
            foreach (CustomKeyFrame kf in SelectedKeyFrames())
            {
                if (kf is CustomPoint3DKeyFrame)
                {
                    LfsRecordController.RecordUserAction(new UserActionKeyFramePoint3DValueChanged
                    {
                        LayerIndex = kf.ParentLayer.LayerIndex,
                        PropertyIndex = kf.ParentProperty.PropertyIndex,
                        KeyFrameIndex = kf.KeyFrameIndex,
                        ValueOffset = offset
                    });
                }
            }
        }

        #endregion

        #region Frame evaluation

        /// <summary>
        /// Sets the current values of all properties to their values at frame and tells the layers' views what changed
        /// </summary>
        public void SetCurrentValues(int frame)
        {
            foreach (CompLayerBase layer in Layers)
            {
                CompLayerPropertyUpdateTypes updated = CompLayerPropertyUpdateTypes.None;
                foreach (CompLayerPropertyBase prop in layer.Properties)
                {
                    // A property counts as changed only when SetCurrentValue returns true. The
                    // flags are built from property names: Position and Scale get their own flag,
                    // and every other property name (for example Fov) raises Rotation.
                    if (prop.SetCurrentValue(frame))
                    {
                        if (prop.PropertyName == "Position")
                        {
                            updated |= CompLayerPropertyUpdateTypes.Position;
                        }
                        else if (prop.PropertyName == "Scale")
                        {
                            updated |= CompLayerPropertyUpdateTypes.Scale;
                        }
                        else
                        {
                            updated |= CompLayerPropertyUpdateTypes.Rotation;
                        }
                    }
                }
                // Overwritten, not combined, so a layer whose properties did not change gets None.
                layer.UpdatedCurrentValues = updated;
            }

            // second pass, so that a layer's view sees what its parent updated
            foreach (CompLayerBase layer in Layers)
            {
                // A layer with a parent is rebuilt even when its own values did not change, since
                // its parent's may have.
                if (layer.UpdatedCurrentValues != CompLayerPropertyUpdateTypes.None || layer.HasParentLayer)
                {
                    layer.SetCurrentTransformMatrix();
                }
                // Flipped rather than set, so its value changes on every call for anything that
                // watches it.
                layer.DoneUpdatingCurrentValues = !layer.DoneUpdatingCurrentValues;
            }
        }

        /// <summary>
        /// Updates the key walker toggles (previous / on / next key frame) of all properties for the current frame
        /// </summary>
        public void SetKeyWalkerToggles()
        {
            foreach (CompLayerBase layer in Layers)
            {
                foreach (CompLayerPropertyBase prop in layer.Properties)
                {
                    // Recomputes the previous, on and next key frame state of every property for
                    // the current frame.
                    prop.SetHasPreFrames();
                    prop.SetHasCurrentFrame();
                    prop.SetHasPostFrames();
                }
            }
        }

        /// <summary>
        /// Whether a Replay Control layer names a replay
        /// </summary>
        public bool HasReplay()
        {
            // True if any Replay Control layer reports a replay.
            return Layers.Any(l => l.LayerType == CompLayerTypes.ReplayControl && ((CompLayerReplayControl)l).HasReplay());
        }

        /// <summary>
        /// Replay name and replay time (seconds) of the Replay Control layer at the current frame.
        /// The Has...Event flags tell whether the property has a key frame at the current frame, where the replay or its time is set anew
        /// (between key frames an AddElapsed time runs on with the replay).
        /// </summary>
        public ReplayInfo GetCurrentReplayInfo()
        {
            ReplayInfo info = new ReplayInfo() { ReplayName = "" };
            // Only the first Replay Control layer is read. Without one, the name is empty, the
            // offset keeps its default and both event flags stay false.
            CompLayerBase layer = Layers.FirstOrDefault(l => l.LayerType == CompLayerTypes.ReplayControl);
            if (layer == null)
            {
                return info;
            }

            int frame = LfsRecordController.FrameIndex;
            CompLayerPropertyBase nameProp = layer.Properties[(int)CompLayerReplayControl.PropertyTypes.ReplayName];
            CompLayerPropertyBase offsetProp = layer.Properties[(int)CompLayerReplayControl.PropertyTypes.TimeOffset];

            // The values at the frame are cast to string and double, so these two properties must
            // yield those types.
            info.ReplayName = (string)nameProp.GetValueAtFrame(frame);
            info.ReplayOffset = (double)offsetProp.GetValueAtFrame(frame);
            info.HasReplayNameEvent = nameProp.GetKeyAtTime(frame) != null;
            info.HasReplayOffsetEvent = offsetProp.GetKeyAtTime(frame) != null;
            return info;
        }

        #endregion

        #region Active camera

        /// <summary>
        /// The active Look or Free camera layer, null if there is none
        /// </summary>
        public CompLayerBase GetActiveCameraLayer()
        {
            // The first layer flagged active is used. The flag on any other layer type is ignored.
            return Layers.FirstOrDefault(l => l.IsActiveCamera && (l.LayerType == CompLayerTypes.LookCamera || l.LayerType == CompLayerTypes.FreeCamera));
        }

        public CameraTypes GetActiveCameraType()
        {
            CompLayerBase layer = GetActiveCameraLayer();
            if (layer == null)
            {
                return CameraTypes.NoCamera;
            }
            return (layer.LayerType == CompLayerTypes.LookCamera) ? CameraTypes.LookCamera : CameraTypes.FreeCamera;
        }

        public void DeselectActiveCamera()
        {
            // Writes only layers that are set, leaving the others untouched.
            foreach (CompLayerBase layer in Layers)
            {
                if (layer.IsActiveCamera)
                {
                    layer.IsActiveCamera = false;
                }
            }
        }

        /// <summary>
        /// The active camera at frame in world coordinates, null if there is no active camera
        /// </summary>
        public LfsCamera GetActiveCameraAtIndex(int frame)
        {
            CompLayerBase layer = GetActiveCameraLayer();
            if (layer == null)
            {
                return null;
            }

            // Position is property 0 of both camera layers
            Matrix3D parentMatrix = layer.GetParentedTransformMatrixAtFrame(frame, false);
            // The position is taken into world space through the parent chain at that frame.
            Point3D position = parentMatrix.Transform((Point3D)layer.Properties[0].GetValueAtFrame(frame));

            LfsCamera cam;
            if (layer.LayerType == CompLayerTypes.LookCamera)
            {
                cam = new LfsCamera(CameraTypes.LookCamera);
                // The Look At value uses its own matrix, which is the identity when its binding
                // ignores the parent.
                cam.LookAt = LookAtMatrix(layer, parentMatrix).Transform((Point3D)layer.Properties[(int)CompLayerLookCamera.PropertyTypes.LookAt].GetValueAtFrame(frame));

                Vector3D direction = Point3D.Subtract(cam.LookAt, position);
                // Heading in degrees from the view direction, with +Y as 0. For example, direction
                // (0, 1, 0) gives 90 - 90 = 0, and (1, 0, 0) gives 0 - 90 = -90.
                cam.Heading = Math.Atan2(direction.Y, direction.X) * (180 / Math.PI) - 90;
                // Pitch is the negated elevation angle, so looking up is negative. For example,
                // direction (1, 0, 1) gives -45.
                cam.Pitch = -Math.Atan2(direction.Z, Math.Sqrt(direction.X * direction.X + direction.Y * direction.Y)) * (180 / Math.PI);

                cam.Roll = (double)layer.Properties[(int)CompLayerLookCamera.PropertyTypes.Roll].GetValueAtFrame(frame);
                cam.FOV = (double)layer.Properties[(int)CompLayerLookCamera.PropertyTypes.Fov].GetValueAtFrame(frame);
            }
            else
            {
                cam = new LfsCamera(CameraTypes.FreeCamera);
                // A free camera stores heading and pitch directly as properties, so nothing is
                // derived.
                cam.Heading = (double)layer.Properties[(int)CompLayerFreeCamera.PropertyTypes.Heading].GetValueAtFrame(frame);
                cam.Pitch = (double)layer.Properties[(int)CompLayerFreeCamera.PropertyTypes.Pitch].GetValueAtFrame(frame);
                cam.Roll = (double)layer.Properties[(int)CompLayerFreeCamera.PropertyTypes.Roll].GetValueAtFrame(frame);
                cam.FOV = (double)layer.Properties[(int)CompLayerFreeCamera.PropertyTypes.Fov].GetValueAtFrame(frame);
            }

            cam.PosX = position.X;
            cam.PosY = position.Y;
            cam.PosZ = position.Z;
            return cam;
        }

        /// <summary>
        /// Writes a camera (world coordinates) into the current values of the active camera layer.
        /// With setKeyFrames, animated properties get a key frame at the current frame (new key frames are recorded as user actions).
        /// </summary>
        public void SetActiveCameraValues(LfsCamera cam, bool setKeyFrames)
        {
            CompLayerBase layer = GetActiveCameraLayer();
            if (layer == null || cam == null)
            {
                return;
            }

            Matrix3D parentMatrix = layer.GetParentedTransformMatrixAtFrame(LfsRecordController.FrameIndex, false);
            Matrix3D toLocal = parentMatrix;
            // Invert runs only when an inverse exists, because Matrix3D.Invert throws on a
            // singular matrix. Otherwise the parent matrix is used unchanged.
            if (toLocal.HasInverse)
            {
                toLocal.Invert();
            }
            // The world position is taken back into the layer's local space before it is written
            // to Position.
            SetCameraPoint3D(layer.Properties[0], toLocal.Transform(new Point3D(cam.PosX, cam.PosY, cam.PosZ)), setKeyFrames);

            // For a look camera, cam.Heading and cam.Pitch are not written: its view comes from
            // the Look At point. A free camera has no Look At to write.
            if (layer.LayerType == CompLayerTypes.LookCamera)
            {
                Matrix3D lookAtToLocal = LookAtMatrix(layer, parentMatrix);
                if (lookAtToLocal.HasInverse)
                {
                    lookAtToLocal.Invert();
                }
                SetCameraPoint3D(layer.Properties[(int)CompLayerLookCamera.PropertyTypes.LookAt], lookAtToLocal.Transform(cam.LookAt), setKeyFrames);
                SetCameraDouble(layer.Properties[(int)CompLayerLookCamera.PropertyTypes.Roll], cam.Roll, setKeyFrames);
                SetCameraDouble(layer.Properties[(int)CompLayerLookCamera.PropertyTypes.Fov], cam.FOV, setKeyFrames);
            }
            else
            {
                SetCameraDouble(layer.Properties[(int)CompLayerFreeCamera.PropertyTypes.Heading], cam.Heading, setKeyFrames);
                SetCameraDouble(layer.Properties[(int)CompLayerFreeCamera.PropertyTypes.Pitch], cam.Pitch, setKeyFrames);
                SetCameraDouble(layer.Properties[(int)CompLayerFreeCamera.PropertyTypes.Roll], cam.Roll, setKeyFrames);
                SetCameraDouble(layer.Properties[(int)CompLayerFreeCamera.PropertyTypes.Fov], cam.FOV, setKeyFrames);
            }

            layer.SetCurrentTransformMatrix();
            // Flags Position and Rotation, the two groups a camera change can touch. The flip of
            // DoneUpdatingCurrentValues then makes the change visible.
            layer.UpdatedCurrentValues = CompLayerPropertyUpdateTypes.Position | CompLayerPropertyUpdateTypes.Rotation;
            layer.DoneUpdatingCurrentValues = !layer.DoneUpdatingCurrentValues;
        }

        /// <summary>
        /// The matrix that takes a look camera's Look At value to world coordinates (no parenting if the bound value ignores it)
        /// </summary>
        private static Matrix3D LookAtMatrix(CompLayerBase layer, Matrix3D parentMatrix)
        {
            CompLayerPropertyBase lookAt = layer.Properties[(int)CompLayerLookCamera.PropertyTypes.LookAt];
            // A parented camera whose Look At is bound with the ignore-parent option already holds
            // world coordinates, so no parent transform applies.
            if (layer.HasParentLayer && lookAt.HasBoundProperty && lookAt.BoundPropertyIgnoreParent)
            {
                return Matrix3D.Identity;
            }
            return parentMatrix;
        }

        private static void SetCameraPoint3D(CompLayerPropertyBase prop, Point3D value, bool setKeyFrame)
        {
            // Direct cast: Position and Look At must be Point3D properties. Bound properties and
            // unchanged values are left alone, so no key frame is made for them.
            CompLayerPropertyPoint3D point3DProp = (CompLayerPropertyPoint3D)prop;
            if (point3DProp.HasBoundProperty
                || (point3DProp.CurrentXValue == value.X && point3DProp.CurrentYValue == value.Y && point3DProp.CurrentZValue == value.Z))
            {
                return;
            }
            point3DProp.CurrentXValue = value.X;
            point3DProp.CurrentYValue = value.Y;
            point3DProp.CurrentZValue = value.Z;
            if (setKeyFrame)
            {
                // OnCurrentValueChange returns the new key frame or null. Null is passed on and
                // ignored by RecordNewKeyFrame.
                RecordNewKeyFrame(point3DProp.OnCurrentValueChange());
            }
        }

        private static void SetCameraDouble(CompLayerPropertyBase prop, double value, bool setKeyFrame)
        {
            CompLayerPropertyDouble doubleProp = prop as CompLayerPropertyDouble;
            // Skips properties that are not doubles, are bound, or already hold exactly this
            // value.
            if (doubleProp == null || doubleProp.HasBoundProperty || doubleProp.CurrentValue == value)
            {
                return;
            }
            doubleProp.CurrentValue = value;
            if (setKeyFrame)
            {
                RecordNewKeyFrame(doubleProp.OnCurrentValueChange());
            }
        }

        private static void RecordNewKeyFrame(CustomKeyFrame kf)
        {
            if (kf == null)
            {
                return;
            }
            // The key is recorded as a DataStructure snapshot, with its layer and property index
            // at this moment.
            LfsRecordController.RecordUserAction(new UserActionAddKeyframe
            {
                LayerIndex = kf.ParentLayer.LayerIndex,
                PropertyIndex = kf.ParentProperty.PropertyIndex,
                KeyFrame = kf.DataStructure()
            });
        }

        #endregion

        #region Replay data

        /// <summary>
        /// Bakes a replay data layer into a new Null layer: a Position key (and a Z rotation key from the heading)
        /// every frameThinning + 1 frames (0: every frame) over the project length. Records the new layer and its key frames as user actions.
        /// </summary>
        /// <returns>false if the layer has no loaded replay data</returns>
        public bool CreateNullFromReplayData(CompLayerReplayData layer, int frameThinning)
        {
            // No replay data at frame 0 returns false before anything is created or recorded.
            if (layer.CurrentReplayPlayerData(0) == null)
            {
                return false;
            }
            if (frameThinning < 0)
            {
                frameThinning = 0;
            }

            // The name is cut to 18 characters, then " Null" is added.
            string name = layer.LayerName.Length > 18 ? layer.LayerName.Substring(0, 18) : layer.LayerName;
            CompLayerNull nullLayer = AddNull(name + " Null", -1);
            LfsRecordController.RecordUserAction(new UserActionAddLayer
            {
                LayerType = nullLayer.LayerType,
                LayerIndex = nullLayer.LayerIndex,
                LayerName = nullLayer.LayerName
            });

            CompLayerPropertyPoint3D position = (CompLayerPropertyPoint3D)nullLayer.Properties[(int)CompLayerNull.PropertyTypes.Position];
            CompLayerPropertyDouble rotateZ = (CompLayerPropertyDouble)nullLayer.Properties[(int)CompLayerNull.PropertyTypes.ZRotation];
            CompLayerPropertyBase rdPosition = layer.Properties[(int)CompLayerReplayData.PropertyTypes.Position];
            CompLayerPropertyBase rdHeading = layer.Properties[(int)CompLayerReplayData.PropertyTypes.Heading];

            // The cast truncates. For example, 30.5 s at 25 fps gives 762. With frameThinning 4,
            // keys fall on frames 0, 5, ... 750, 151 keys for 30 s.
            int lastFrame = (int)(ProjectLength * FPS);
            double prevHeading = 0;
            for (int frame = 0; frame <= lastFrame; frame += frameThinning + 1)
            {
                position.AddKeyFrame(new CustomPoint3DKeyFrame(frame, (Point3D)rdPosition.GetValueAtFrame(frame)), true);

                // keep the heading continuous so that it is not interpolated the long way round
                double heading = (double)rdHeading.GetValueAtFrame(frame);
                if (frame > 0)
                {
                    // Shifts the heading by whole turns toward the previous key. For example,
                    // previous 350 and raw 5 give (350 - 5) / 360 ≈ 0.96, which rounds to 1, so 5
                    // becomes 365.
                    heading += Math.Round((prevHeading - heading) / 360.0) * 360.0;
                }
                prevHeading = heading;
                rotateZ.AddKeyFrame(new CustomDoubleKeyFrame(frame, heading), true);
            }

            // record the keys once all are in, with their final bezier handles
            foreach (CustomKeyFrame kf in position.KeyFrames.Concat(rotateZ.KeyFrames))
            {
                RecordNewKeyFrame(kf);
            }

            // Evaluates both new properties at the current frame, so the new layer shows at the
            // right place immediately.
            position.SetCurrentValue(LfsRecordController.FrameIndex);
            rotateZ.SetCurrentValue(LfsRecordController.FrameIndex);
            nullLayer.SetCurrentTransformMatrix();
            nullLayer.UpdatedCurrentValues = CompLayerPropertyUpdateTypes.All;
            nullLayer.DoneUpdatingCurrentValues = !nullLayer.DoneUpdatingCurrentValues;
            return true;
        }

        #endregion

        #region Media

        /// <summary>
        /// Returns the media bin index of the file, -1 if it is not in the bin
        /// </summary>
        public int HasMediaFile(string filePath)
        {
            for (int i = 0; i < MediaObjects.Count; i++)
            {
                // Returns the first match, compared case-insensitively. The index is into
                // MediaObjects.
                if (string.Equals(MediaObjects[i].FilePath, filePath, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Points the audio regions and replay data idents that use oldPath at newPath (the media file was renamed or relocated)
        /// </summary>
        public void RenameMedia(string oldPath, string newPath)
        {
            // Audio regions are updated under the lock, because the mixer reads their paths.
            lock (_audioLock)
            {
                foreach (AudioLayer layer in AudioLayers)
                {
                    foreach (AudioRegion region in layer.AudioRegions)
                    {
                        if (string.Equals(region.AudioFilePath, oldPath, StringComparison.OrdinalIgnoreCase))
                        {
                            region.AudioFilePath = newPath;
                        }
                    }
                }
            }

            foreach (CompLayerBase layer in Layers)
            {
                if (layer.LayerType != CompLayerTypes.ReplayData)
                {
                    continue;
                }
                // Only Replay Data layers' DataSelection property holds replay paths. RDIdent is
                // rebuilt with the new path and the same player name and index, both for the
                // current value and for each key.
                CompLayerPropertyRDIdent prop = (CompLayerPropertyRDIdent)layer.Properties[(int)CompLayerReplayData.PropertyTypes.DataSelection];
                if (string.Equals(prop.CurrentValue.ReplayFilePath, oldPath, StringComparison.OrdinalIgnoreCase))
                {
                    prop.CurrentValue = new RDIdent(newPath, prop.CurrentValue.PlayerName, prop.CurrentValue.PlayerIndex);
                }
                // Every key of DataSelection is cast to CustomRDKeyFrame by this foreach.
                foreach (CustomRDKeyFrame kf in prop.KeyFrames)
                {
                    if (string.Equals(kf.Value.ReplayFilePath, oldPath, StringComparison.OrdinalIgnoreCase))
                    {
                        kf.Value = new RDIdent(newPath, kf.Value.PlayerName, kf.Value.PlayerIndex);
                    }
                }
            }
        }

        /// <summary>
        /// Reads a media file anew; the audio regions that use it get the new sample data
        /// </summary>
        public void ReloadMediaObject(MediaBase media)
        {
            // The file is read again first, so FileStatus and AudioStream below reflect the new
            // read.
            media.ReloadFile();

            MediaAudio audio = media as MediaAudio;
            if (audio == null)
            {
                return;
            }
            lock (_audioLock)
            {
                foreach (AudioLayer layer in AudioLayers)
                {
                    foreach (AudioRegion region in layer.AudioRegions)
                    {
                        if (string.Equals(region.AudioFilePath, audio.FilePath, StringComparison.OrdinalIgnoreCase))
                        {
                            // Regions get the new stream only when the file loaded. Otherwise
                            // their stream is set to null.
                            region.AudioStream = (audio.FileStatus == MediaFileStatus.Loaded) ? audio.AudioStream : null;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Removes the selected media from the bin, with the audio regions that use them
        /// </summary>
        public void DeleteSelectedMediaObjects()
        {
            // A snapshot, because MediaObjects changes inside the loop. Non-audio media only leave
            // the bin, and none of these removals are recorded as user actions here.
            List<MediaBase> selected = MediaObjects.Where(m => m.IsSelected).ToList();
            foreach (MediaBase media in selected)
            {
                MediaObjects.Remove(media);
                if (media.MediaType != MediaTypes.Audio)
                {
                    continue;
                }
                foreach (AudioLayer layer in AudioLayers)
                {
                    // The matching regions are snapshotted per layer, because RemoveAudioRegion
                    // changes AudioRegions.
                    foreach (AudioRegion region in layer.AudioRegions.Where(r => string.Equals(r.AudioFilePath, media.FilePath, StringComparison.OrdinalIgnoreCase)).ToList())
                    {
                        RemoveAudioRegion(layer, region);
                    }
                }
            }
        }

        /// <summary>
        /// Removes the audio region with the given unique id from an audio layer
        /// </summary>
        public void DeleteAudioRegion(int layerIndex, int uniqueID)
        {
            // layerIndex is used unchecked. An unknown uniqueID does nothing.
            AudioLayer layer = AudioLayers[layerIndex];
            AudioRegion region = layer.AudioRegions.FirstOrDefault(r => r.UniqueID == uniqueID);
            if (region != null)
            {
                RemoveAudioRegion(layer, region);
            }
        }

        private void RemoveAudioRegion(AudioLayer layer, AudioRegion region)
        {
            lock (_audioLock)
            {
                // Removal and reindexing happen in one lock, so the mixer never sees the region
                // list with stale indices.
                layer.AudioRegions.Remove(region);
                layer.WriteRegionIndexes();
            }
        }

        /// <summary>
        /// Moves all selected audio regions in time (the timeline drag; recorded by SubmitUserActionMoveSelectedAudioRegions)
        /// </summary>
        public void MoveSelectedAudioRegions(double secondsOffset)
        {
            lock (_audioLock)
            {
                // The offset is added as is. A negative offset moves regions earlier, with no
                // limit applied here.
                foreach (AudioRegion region in SelectedAudioRegions())
                {
                    region.TimeOffset += secondsOffset;
                }
            }
        }

        public void SubmitUserActionMoveSelectedAudioRegions(double secondsOffset)
        {
            // One move per selected region, identified by its layer's LayerIndex and the region's
            // UniqueID.
            foreach (AudioRegion region in SelectedAudioRegions())
            {
                LfsRecordController.RecordUserAction(new UserActionMoveAudioRegion
                {
                    LayerIndex = region.ParentLayer.LayerIndex,
                    RegionUniqueID = region.UniqueID,
                    MoveOffset = secondsOffset
                });
            }
        }

        #endregion
    }
}
