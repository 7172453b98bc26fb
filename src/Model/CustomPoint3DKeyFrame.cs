using System.Windows.Media.Media3D;
using LFSRecord2.Model.Undo;
using LFSRecord2.Misc;
using LFSRecord2.Structures;

namespace LFSRecord2.Model
{
	/// <summary>
	/// The Custom Point3DKey Frame class
	/// </summary>
	public class CustomPoint3DKeyFrame : CustomKeyFrame
	{
		private Point3D _value;

		/// <summary>
		/// Gets or sets the value.
		/// </summary>
		/// <value>
		/// The value.
		/// </value>
		public Point3D Value
		{
			get
			{
				return _value;
			}
			set
			{
				_value = value;

				// Orientation axes are moved by at most one turn: -90 becomes 270 and 370 becomes
				// 10. This applies only once ParentProperty is set; the constructor writes _value
				// without it.
				if ((ParentProperty != null) && (ParentProperty.PropertyName == "Orientation"))
				{
					if (_value.X < 0.0)
						_value.X += 360;
					else if (_value.X >= 360)
						_value.X -= 360;

					if (_value.Y < 0.0)
						_value.Y += 360;
					else if (_value.Y >= 360)
						_value.Y -= 360;

					if (_value.Z < 0.0)
						_value.Z += 360;
					else if (_value.Z >= 360)
						_value.Z -= 360;
				}

				OnPropertyChanged("Value");
			}
		}

		/// <summary>
		/// Gets or sets the x value.
		/// </summary>
		/// <value>
		/// The x value.
		/// </value>
		public double xValue
		{
			get
			{
				return _value.X;
			}
			set
			{
				// This goes through Value, so wrapping and the change notification apply to single
				// axes too.
				Value = new Point3D(value, _value.Y, _value.Z);
			}
		}

		/// <summary>
		/// Gets or sets the y value.
		/// </summary>
		/// <value>
		/// The y value.
		/// </value>
		public double yValue
		{
			get
			{
				return _value.Y;
			}
			set
			{
				Value = new Point3D(_value.X, value, _value.Z);
			}
		}

		/// <summary>
		/// Gets or sets the z value.
		/// </summary>
		/// <value>
		/// The z value.
		/// </value>
		public double zValue
		{
			get
			{
				return _value.Z;
			}
			set
			{
				Value = new Point3D(_value.X, _value.Y, value);
			}
		}

		/// <summary>
		/// Handles are offsets from Value, not absolute points.
		/// </summary>
		private Point3D _bezierControlIn = new Point3D();
		public Point3D BezierControlIn
		{
			get
			{
				return _bezierControlIn;
			}
			set
			{
				_bezierControlIn = value;
				OnPropertyChanged("BezierControlIn");
			}
		}

		private Point3D _bezierControlOut = new Point3D();
		public Point3D BezierControlOut
		{
			get
			{
				return _bezierControlOut;
			}
			set
			{
				_bezierControlOut = value;
				OnPropertyChanged("BezierControlOut");
			}
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="CustomPoint3DKeyFrame" /> class.
		/// </summary>
		/// <param name="frame">The frame.</param>
		public CustomPoint3DKeyFrame(int frame, Point3D newValue)
			: base(frame)
		{
			_value = newValue;
			KeyFrameType = CustomKeyFrameTypes.Point3D;
			// Point3D keys take the project's default interpolation, so
			// LfsRecordController.project must exist before any key is created.
			InterpolationTypeIn = LfsRecordController.project.DefaultInterpolationType;
			InterpolationTypeOut = LfsRecordController.project.DefaultInterpolationType;
		}

		/// <summary>
		/// Releases unmanaged and - optionally - managed resources
		/// </summary>
		/// <param name="disposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);
		}

		/// <summary>
		/// Clones this instance.
		/// </summary>
		/// <returns>A CustomPoint3DKeyFrame instance.</returns>
		public CustomPoint3DKeyFrame Clone()
		{
			// The constructor assigns the value without wrapping. UniqueID is new, and parents,
			// DistanceToNextKeyFrame and BezierTime are not copied.
			return new CustomPoint3DKeyFrame(this.FrameNum, new Point3D(xValue, yValue, zValue))
			{
				BezierControlIn = new Point3D(BezierControlIn.X, BezierControlIn.Y, BezierControlIn.Z),
				BezierControlOut = new Point3D(BezierControlOut.X, BezierControlOut.Y, BezierControlOut.Z),
				Options = this.Options,
				KeyFrameType = KeyFrameType,
				IsSelected = IsSelected,
				KeyImageType = KeyImageType,
				KeyFrameIndex = KeyFrameIndex,
				EaseInValue = EaseInValue,
				EaseOutValue = EaseOutValue,
				InterpolationTypeIn = InterpolationTypeIn,
				InterpolationTypeOut = InterpolationTypeOut,
			};
		}

		/// <summary>
		/// Datas the structure.
		/// </summary>
		/// <returns></returns>
		public override KeyFrameDataBase DataStructure()
		{
			// Reads ParentProperty and ParentLayer, so this needs the key to be attached. Dispose
			// sets both to null.
			return new KeyFramePoint3DData()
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
				Options = this.Options,
				DistanceToNextKeyFrame = DistanceToNextKeyFrame,
				BezierTime = BezierTime,
				Value = _value,
				BezierControlIn = BezierControlIn,
				BezierControlOut = BezierControlOut
			};
		}
	}
}
