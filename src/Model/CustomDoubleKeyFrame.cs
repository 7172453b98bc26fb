/*
 * Holds a key frame with a double value and raises a Value notification on every set. New keys
 * start with linear interpolation on both sides. Clone copies the frame, value, options,
 * selection, index, easing and interpolation, but not the parent links, distance or bezier time,
 * and the clone gets its ID from the base constructor. DataStructure packs the state and the
 * parents' indices into a KeyFrameDoubleData.
 */
using System;
using System.Windows;

using LFSRecord2.Model.Undo;

namespace LFSRecord2.Model
{
	public class CustomDoubleKeyFrame : CustomKeyFrame
	{
		private double _value;
		public double Value {
			get { return _value; }
			set {
				_value = value;
				OnPropertyChanged("Value");
			}
		}


		// Constructor
		public CustomDoubleKeyFrame(int frame, double newValue)
			: base(frame)
		{
			_value = newValue;
			KeyFrameType = CustomKeyFrameTypes.Double;

			// Set default interpolation types to linear
			InterpolationTypeIn = KeyFrameInterpolationTypes.Linear;
			InterpolationTypeOut = KeyFrameInterpolationTypes.Linear;
		}

		// Override Dispose
		protected override void Dispose(bool disposing) {
			// Call base's Dispose
			base.Dispose(disposing);
		}

		// Clone Method
		public CustomDoubleKeyFrame Clone()
		{
			CustomDoubleKeyFrame theClone = new CustomDoubleKeyFrame(FrameNum, Value);

			// Copy across other values
			theClone.Options = Options;
			theClone.KeyFrameType = KeyFrameType;
			theClone.IsSelected = IsSelected;
			theClone.KeyImageType = KeyImageType;
			theClone.KeyFrameIndex = KeyFrameIndex;
			// The ease setters recompute KeyImageType from the copied state, replacing the value
			// assigned just above.
			theClone.EaseInValue = EaseInValue;
			theClone.EaseOutValue = EaseOutValue;
			theClone.InterpolationTypeIn = InterpolationTypeIn;
			theClone.InterpolationTypeOut = InterpolationTypeOut;

			// Return the clone
			return theClone;
		}

		// Data Structure for undo/redo redo functionality
		public override KeyFrameDataBase DataStructure()
		{
			// ParentProperty and ParentLayer must be set before this is called, since their
			// indices are read.
			return new KeyFrameDoubleData { UniqueID = UniqueID, KeyFrameType = KeyFrameType, ParentPropertyIndex = ParentProperty.PropertyIndex,	
				ParentLayerIndex = ParentLayer.LayerIndex, IsSelected = IsSelected, FrameNum = FrameNum, KeyFrameIndex = KeyFrameIndex, EaseInValue = EaseInValue,
				EaseOutValue = EaseOutValue, InterpolationTypeIn = InterpolationTypeIn, InterpolationTypeOut = InterpolationTypeOut, Options = Options,
				DistanceToNextKeyFrame = DistanceToNextKeyFrame, BezierTime = BezierTime, Value = _value };
		}
	}
}
