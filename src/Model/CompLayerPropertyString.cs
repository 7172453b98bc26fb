using System;
using System.ComponentModel;
using System.IO.MemoryMappedFiles;
using System.Linq;

using LFSRecord2.Misc;
using LFSRecord2.Model.Undo;

namespace LFSRecord2.Model
{
	public class CompLayerPropertyString : CompLayerPropertyBase
	{
		private string _currentValue = "";
		public string DefaultValue { get; private set; }
		public string CurrentValue {
			get { return _currentValue; }
			set {
				_currentValue = value;
				// There is no equality check: every assignment raises PropertyChanged, and null is
				// stored as given.
				OnPropertyChanged("CurrentValue");
			}
		}


		// Constructor
		public CompLayerPropertyString(CompLayerBase parentLayer, int propertyIndex, string propertyName, string defaultValue, LayerPropertyValueMeaning propertyValueMeaning) {
			IsEditable = true;

			ParentLayer = parentLayer;
			PropertyIndex = propertyIndex;
			PropertyName = propertyName;

			PropertyValueType = LayerPropertyValueTypes.String;
			PropertyValueMeaning = propertyValueMeaning;

			// Set the Value to the defaultValue for this property
			DefaultValue = defaultValue;
			_currentValue = DefaultValue;
		}


		// Override Dispose
		protected override void Dispose(bool disposing) {
			// Call base's Dispose
			base.Dispose(disposing);
		}


		// Override HandleNewPropertyBinding
		public override void HandleNewPropertyBinding(CompLayerPropertyBase prop) {
			//No support for property bindings
		}

		// Override RemoveCurrentValueListener
		public override void RemoveCurrentValueListener() {
		}

		public override CustomKeyFrame SetKeyAtCurrentTime(int frame) {
			// NOTE: We use the int "frame" as we may want to place the frame not at the current frame. E.g. via mouse right click in the frame editor

			// Check if there is a keyframe at the current time. If yes we return it otherwise we add a new key to the timeline with the current value
			CustomKeyFrame key = GetKeyAtTime(frame);
			// An existing key keeps its own value, and the current value is not written into it.
			if (key != null) return key;

			// No key at this point in time yet so create a new one with the current property value
			key = SetKeyFrame(frame, _currentValue);

			// If not animated already then set this property as animated
			if (!IsAnimated) IsAnimated = true;

			// Return the key
			return key;
		}

		public CustomStringKeyFrame SetKeyFrame(int frame, string newValue) {
			CustomStringKeyFrame newKey = new CustomStringKeyFrame(frame, newValue);
			AddKeyFrame(newKey);
			return newKey;
		}

		// With Override to just call base with autoBezier true
		public override void AddKeyFrame(CustomKeyFrame key) {
			AddKeyFrame(key, true);
		}

		// AddKeyFrame
		// Override as we need to add event for KeyFrame's IsSelected property. We also want to insert it at the right suorting with the lower index first
		public override void AddKeyFrame(CustomKeyFrame key, bool autoBezier) {
			// Only CustomStringKeyFrame keys are accepted; other key types throw
			// InvalidCastException.
			CustomStringKeyFrame newKey = (CustomStringKeyFrame)key;
			// Set this Property and ParentLayer
			newKey.ParentProperty = this;
			newKey.ParentLayer = ParentLayer;

			// Make sure to insert it at the right spot with the lower frames first
			int index = 0;
			bool added = false;
			foreach (CustomKeyFrame keyFrame in KeyFrames)
			{
				// Strict > places the new key after keys at the same frame. For example, inserting
				// frame 20 into 10, 20, 30 gives index 2.
				if (keyFrame.FrameNum > newKey.FrameNum)
				{
					// The loop must break right after Insert, since changing the collection
					// invalidates the enumerator.
					KeyFrames.Insert(index, newKey);
					added = true;
					break;
				}
				index++;
			}

			// Our keyframe is the highest index so far so add it here
			if(!added){
				// Also the path for an empty list.
				KeyFrames.Add(newKey);
			}

			// If selected then add to selected keyframes list of the property and the selected keyframes of the parent layer
			if (newKey.IsSelected) {
				HasSelectedKeyFrames = true;
				IsSelected = true;
				ParentLayer.IsSelected = ParentLayer.HasSelectedProperties();

				// Automatically de-collapse the layer if it's currently collapsed
				if (ParentLayer.IsCollapsed)
					ParentLayer.IsCollapsed = false;
			}

			// If not animated then set this property to animated as this is the first keyframe
			if (!_isAnimated) {
				// Only the first key added raises IsAnimated, since later calls find the field
				// already set.
				_isAnimated = true;
				OnPropertyChanged("IsAnimated");
			}

			// Rewrite all keyframe indices
			RewriteKeyFrameIndices();

			// Set HasPreFrames, HasPostFrames and HasCurrentFrame
			SetHasPreFrames();
			SetHasPostFrames();
			SetHasCurrentFrame();

			// Set this property as edited
			IsEdited = true;

			// Add event as we need to monitor KeyFrame's IsSelected property
			newKey.PropertyChanged += KeyFramePropertyChangedHandler;
		}
		
		// DeleteAllKeyframes
		public override void DeleteAllKeyframes() {
			KeyFrames.Clear();
			IsEdited = true;
		}
		
		public override object GetValueAtFrame(int frame) {
			// Check if there are no keyframes
			if (KeyFrames.Count == 0)
			{
				// With no keys, the current value is returned even when IsAnimated is set.
				return CurrentValue;
			}

			// Make sure the desired frame is higher or equal than first keyframe
			if (frame < KeyFrames[0].FrameNum)
				return "";

			// Loop through all keyframes
			CustomStringKeyFrame lastKey = null;
			// Before the first key the result is "", not the first key's value. After that, each
			// key's value holds until the next key, and among keys sharing a frame the last one
			// wins.
			foreach (CustomStringKeyFrame key in KeyFrames)
			{
				if (frame < key.FrameNum) {
					break;
				}
				lastKey = key;
			}

			// If lastKey is still null then return an empty string; otherwise simply return it's current value
			if (lastKey == null)
			{
				return "";
			}
			else
			{
				return lastKey.Value;
			}
		}

		// Returns null or a keyframe
		public override CustomKeyFrame OnCurrentValueChange()
		{
			if (!IsAnimated) { IsEdited = true; return null; }

			// Try to create or change a keyframe at the current time
			CustomStringKeyFrame key = (CustomStringKeyFrame)GetKeyAtTime(LfsRecordController.FrameIndex);
			if (key == null) {
				// Returns the newly created key. Updating an existing key below returns null.
				return SetKeyAtCurrentTime(LfsRecordController.FrameIndex);
			}
			else {
				key.Value = CurrentValue;
				return null;
			}
		}

		// Returns true if the value changes meaning the UpdatedCurrentValues is changed
		// Returns false if the value didn't change meaning the UpdatedCurrentValues remains the same
		public override bool SetCurrentValue(int frame)
		{
			// The string == operator compares content, so an equal string held in a different
			// instance returns false.
			string valNew = (string)GetValueAtFrame(frame);

			// If value didn't change then return false
			if (CurrentValue == valNew)
				return false;

			CurrentValue = valNew;
			return true;
		}

		// Key Frame PropertyChanged Handler
		public void KeyFramePropertyChangedHandler(object sender, PropertyChangedEventArgs e)
		{
			// Only value, frame or IsAnimated changes mark the property edited. IsSelected is
			// handled below, and all other names are ignored.
			if (e.PropertyName == "Value" || e.PropertyName == "FrameNum" || e.PropertyName == "IsAnimated")
			{
				IsEdited = true;
			}

			// If selection changed then calc HasSelectedKeyFrames which updates this property and its parent's IsMarked value
			else if (e.PropertyName == "IsSelected")
			{
				// If set to true then OR it with current HasSelectedKeyFrames value because it couldn't be false before it got set to true
				// If set to false then HasSelectedKeyFrames needs yet to be calculated
				if (((CustomKeyFrame)sender).IsSelected) { HasSelectedKeyFrames = true; }
				// HasSelectedKeyFrames is only raised here. On deselection, IsSelected copies
				// whatever it already reports.
				IsSelected = HasSelectedKeyFrames;
				ParentLayer.IsSelected = ParentLayer.HasSelectedProperties();
			}
		}

		public override PropertyDataBase DataStructure()
		{
			PropertyStringData data = new PropertyStringData{	ParentLayerIndex = ParentLayer.LayerIndex, PropertyIndex = PropertyIndex, IsSelected = IsSelected,
				IsAnimated = IsAnimated, ValueLock = ValueLock, BindingPropertyIndex = BindingPropertyIndex, BoundPropertyIgnoreParent = BoundPropertyIgnoreParent,
				NumKeyFrames = KeyFrames.Count, KeyFrames = new KeyFrameDataBase[KeyFrames.Count], CurrentValue = CurrentValue };

			// Key snapshots keep the KeyFrames order, matching NumKeyFrames.
			for (int i = 0; i < KeyFrames.Count; ++i) {
				data.KeyFrames[i] = KeyFrames[i].DataStructure();
			}

			return data;
		}
	}
}
