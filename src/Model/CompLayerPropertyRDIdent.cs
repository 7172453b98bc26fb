using System;
using System.Windows.Media.Media3D;

using LFSRecord2.Misc;
using LFSRecord2.Model.Undo;

namespace LFSRecord2.Model
{
	/// <summary>
	/// A property that stores RD stuff.
	/// </summary>
	public class CompLayerPropertyRDIdent : CompLayerPropertyBase
	{
    public RDIdent DefaultValue { get; private set; }

    //
    // Public Properties
    //
    private RDIdent _currentValue = new RDIdent();
    public RDIdent CurrentValue
    {
      get { return _currentValue; }
      set
      {
        // There is no equality check, so every assignment raises PropertyChanged.
        _currentValue = value;
        OnPropertyChanged("CurrentValue");
      }
    }

    protected override void Dispose(bool disposing)
    {
      base.Dispose(disposing);
    }

    //
    // Constructors
    //
    public CompLayerPropertyRDIdent(CompLayerBase parentLayer,
                                                    int propertyIndex,
                                                    string propertyName,
                                                    RDIdent defaultValue,
                                                    LayerPropertyValueMeaning propertyValueMeaning)
    {
      IsEditable = true;

      ParentLayer = parentLayer;
      PropertyIndex = propertyIndex;
      PropertyName = propertyName;
      PropertyValueType = LayerPropertyValueTypes.RDIdent;
      PropertyValueMeaning = propertyValueMeaning;
      DefaultValue = defaultValue;

      _currentValue = DefaultValue;
    }

    //
    // Public functions
    //

    public override void HandleNewPropertyBinding(CompLayerPropertyBase prop)
    {
    }

    /// <summary>
    /// There is nothing to detach, since HandleNewPropertyBinding never subscribes to a bound
    /// property.
    /// </summary>
    public override void RemoveCurrentValueListener()
    {
    }

    /// <summary>
    /// Method to add a keyframe at the given frame with the current value.
    /// 
    /// If a key already exists at the given frame, it will be returned as it is.
    /// 
    /// Always call this method when user-editing a keyframe value so that IsAnimated flag will be set.
    /// </summary>
    /// <param name="frame"></param>
    public override CustomKeyFrame SetKeyAtCurrentTime(int frame)
    {
      //if key already exists, return it
      CustomKeyFrame existingKey = GetKeyAtTime(frame);
      // An existing key keeps its value, and the current value is not written into it.
      if (existingKey != null)
      {
        return existingKey;
      }

      //else create a new key
      CustomKeyFrame key =  SetKeyFrame(frame, _currentValue);
      if (!IsAnimated)
      {
        IsAnimated = true;
      }
      return key;
    }

    public CustomRDKeyFrame SetKeyFrame(int frame, RDIdent newValue)
    {
      CustomRDKeyFrame key = new CustomRDKeyFrame(frame, newValue);

      AddKeyFrame(key);

      return key;
    }

    public override void AddKeyFrame(CustomKeyFrame key)
    {
      AddKeyFrame(key, true);
    }

    public override void AddKeyFrame(CustomKeyFrame key, bool autoBezier)
    {
      // Only CustomRDKeyFrame keys are accepted; other key types throw InvalidCastException.
      CustomRDKeyFrame rdKey = (CustomRDKeyFrame) key;

      rdKey.ParentProperty = this;
      rdKey.ParentLayer = ParentLayer;

      //find the point to insert it in
      int insertIndex = 0;
      bool bInserted = false;
      // Strict > places the new key after keys at the same frame. For example, inserting frame 20
      // into 10, 20, 30 gives index 2.
      foreach (CustomKeyFrame nextKey in KeyFrames)
      {
        if (nextKey.FrameNum > rdKey.FrameNum)
        {
          // The loop must break right after Insert, since changing the collection invalidates the
          // enumerator.
          KeyFrames.Insert(insertIndex, rdKey);
          bInserted = true;
          break;
        }
        insertIndex++;
      }

      // Reached when every key is at or before the new one, and also for an empty list.
      if (!bInserted)
      {
        //key is newest
        KeyFrames.Add(rdKey);
      }

      if (rdKey.IsSelected)
      {
        HasSelectedKeyFrames = true;
        IsSelected = true;
        ParentLayer.IsSelected = ParentLayer.HasSelectedProperties();
        if (ParentLayer.IsCollapsed)
        {
          ParentLayer.IsCollapsed = false;
        }
      }

      // Written through the field with its own notification, so only the first key raises
      // IsAnimated.
      if (!_isAnimated)
      {
        _isAnimated = true;
        OnPropertyChanged("IsAnimated");
      }

      // These run after the insert so they take the new key into account.
      RewriteKeyFrameIndices();
      SetHasPreFrames();
      SetHasPostFrames();
      SetHasCurrentFrame();
      IsEdited = true;

      rdKey.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(KeyFramePropertyChangedHandler);
    }

    public override void DeleteAllKeyframes()
    {
      KeyFrames.Clear();
      IsEdited = true;
    }

    /// <summary>
    /// Calculate the value of this property at the given frame.
    /// </summary>
    /// <param name="frame"></param>
    public override object GetValueAtFrame(int frame)
    {
      //if no keyframes, just return current value
      if (KeyFrames.Count == 0)
      {
        // With no keys, the current value is returned even when IsAnimated is set.
        return CurrentValue;
      }

      //if current frame is before first keyframe, return an empty ident
      if (frame < KeyFrames[0].FrameNum)
      {
        // Before the first key, the result is an empty RDIdent, not the first key's value.
        return new RDIdent();
      }

      CustomRDKeyFrame keyToUse = null;

      // Values step rather than blend: each key holds until the next key, and among keys sharing a
      // frame the last one wins.
      foreach (CustomRDKeyFrame key in KeyFrames)
      {
        if (frame < key.FrameNum)
        {
          break;
        }

        //keep track of the previous frame's value to use
        keyToUse = key;
      }

      if(keyToUse == null)
      {
        return new RDIdent();
      }

      return keyToUse.Value;
    }

    /// <summary>
    /// Should be called by any code that will make a user change to a variable.
    /// 
    /// An example would be an editbox that the user could make a change in.
    /// </summary>
    public override CustomKeyFrame OnCurrentValueChange()
    {
      //-If we are animted (autoinsert is on) and the current value does not match any keyframe (should be the case if the user is messing with the value)
      //  -create a new keyframe at the current time matching this value.
      //-If it is animated and the current value does match a keyframe, set isEdited and return.
      //-If it is not animated, just set isEdited and return.
      if (!IsAnimated)
      {
        IsEdited = true;
        return null;
      }

      //if no key exists at this time yet, create it
      CustomRDKeyFrame keyFrame = (CustomRDKeyFrame)GetKeyAtTime(LfsRecordController.FrameIndex);
      if (keyFrame == null)
      {
        return SetKeyAtCurrentTime(LfsRecordController.FrameIndex);
      }

      //otherwise, just update the key's value with the current value
      keyFrame.Value = CurrentValue;
      return null;
    }

    public override bool SetCurrentValue(int frame)
    {
      RDIdent newValue = (RDIdent) GetValueAtFrame(frame);
      if (CurrentValue != newValue)
      {
        CurrentValue = newValue;
        return true;
      }
      return false;
    }

    public void KeyFramePropertyChangedHandler(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
      // Only value, frame or IsAnimated changes mark the property edited. IsSelected is handled
      // below, and all other names are ignored.
      if (e.PropertyName == "Value" ||
          e.PropertyName == "FrameNum" ||
          e.PropertyName == "IsAnimated")
      {
        IsEdited = true;
        return;
      }

      if (e.PropertyName == "IsSelected")
      {
        if (((CustomKeyFrame)sender).IsSelected)
        {
          HasSelectedKeyFrames = true;
        }
        IsSelected = HasSelectedKeyFrames;
        ParentLayer.IsSelected = ParentLayer.HasSelectedProperties();
        return;
      }
    }

    /// <summary>
    /// Creates a data structure of this compLayerProperty to help in undo/redo stack and commands.
    /// </summary>
    public override PropertyDataBase DataStructure()
    {
      // Key snapshots keep the KeyFrames order, matching NumKeyFrames.
      PropertyRDIdentData structure = new PropertyRDIdentData
      {
        ParentLayerIndex = ParentLayer.LayerIndex,
        PropertyIndex = PropertyIndex,
        IsSelected = IsSelected,
        IsAnimated = IsAnimated,
        ValueLock = ValueLock,
        BindingPropertyIndex = this.BindingPropertyIndex,
        BoundPropertyIgnoreParent = this.BoundPropertyIgnoreParent,
        NumKeyFrames = KeyFrames.Count,
        KeyFrames = new KeyFrameDataBase[KeyFrames.Count],
        CurrentValue = CurrentValue
      };

      for (int i = 0; i < KeyFrames.Count; i++)
      {
        structure.KeyFrames[i] = KeyFrames[i].DataStructure();
      }

      return structure;
    }
	}
}
