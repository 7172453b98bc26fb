/*
 * Writes and reads version 2 of the binary project format through a BinaryWriter and a
 * BinaryReader. Save writes a fixed header padded out to byte 256, then each layer's record
 * followed by its properties, each with its current value and its keyframes in a fixed-width
 * layout per value type. Load mirrors that layout from the zeroed slot after the project name
 * onward, so the caller must already have read the magic text, version and name. Load rebuilds
 * layers through the project's Add methods and fills their existing properties in order. A second
 * pass then links bindings and parent layers once every layer exists.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Media.Media3D;
using LFSRecord2.Misc;
using LFSRecord2.View.TimelineStructures;

namespace LFSRecord2.Model.ProjectStorage
{
	public static class ProjectStorageV2
	{
		/// <summary>
		/// Field order and widths here must match Load exactly, because nothing in the stream marks
		/// where a field starts, so any added field must also be read back there.
		/// </summary>
		public static void Save(LfsRecordProject project, FileStream fs, BinaryWriter bfs)
		{
			//Write the header
			bfs.Write(FileHelper.StringToByteArray("LFSRecord\0"));
			bfs.Write((UInt16)2);	//project version (2)

			// PadRight then Substring forces exactly 22 characters: "Cam" becomes "Cam" plus 19
			// NULs, and longer names are cut at 22.
			bfs.Write(FileHelper.StringToByteArray(project.ProjectName.PadRight(22, '\0').Substring(0, 22)));

			// These two zero ints fill the 8 bytes that Load reads as a single UInt64 before the
			// settings.
			bfs.Write(0);	//4

			bfs.Write(0);	//4

			//Write the settings region
			bfs.Write('\0');	//hideTimelines
			bfs.Write('\0');	//gridsOn

			bfs.Write(project.ProjectLength);	//8

			bfs.Write(project.FPS);	//1

			// Three reserved bytes, which Load reads into locals it does not use further.
			bfs.Write('\0');
			bfs.Write('\0');
			bfs.Write('\0');

			//Write inSim data
			bfs.Write(FileHelper.StringToByteArray(project.InSimIP.PadRight(16, '\0').Substring(0, 16)));	//16 bytes
			bfs.Write(project.InSimPort);	//2
			bfs.Write(FileHelper.StringToByteArray(project.InSimAdminPassword.PadRight(16, '\0').Substring(0, 16)));	//16

			// Bit 1 is full-screen override, 2 is hide 2D and 4 is inverted axes, so hide 2D with
			// inverted axes stores 6. Load tests the same bits.
			byte bytevalue = 0;
			if (project.RecordFullScreenOverride) bytevalue++;
			if (project.RecordHide2D) bytevalue += (byte)2;
			if (project.Move3DAxesInvert) bytevalue += (byte)4;
			bfs.Write(bytevalue);
			bfs.Write(project.RecordStopHotkey);
			// The layer count takes one byte, so it ranges 0-255, and it sets how many times
			// Load's layer loop runs.
			bfs.Write((byte)project.Layers.Count);

			//3 bytes
			bfs.Write('\0');
			bfs.Write('\0');
			bfs.Write('\0');

			//Custom aspect
			bfs.Write(project.RecordingWidth);	//2
			bfs.Write(project.RecordingHeight);	//2

			// Pads the header to byte 256. With one byte per character and byte-sized FPS and
			// hotkey, the fields above total 100 bytes, and Load seeks straight to position 256
			// before reading layers.
			for (int i = 0; i < 156; i++)
				bfs.Write('\0');

			//Write structure, by layers
			foreach (CompLayerBase layer in project.Layers)
			{
				//Name
				bfs.Write(FileHelper.StringToByteArray(layer.LayerName.PadRight(24, '\0').Substring(0, 24)));

				bfs.Write((byte)layer.LayerType);
				// Layer flags: 1 collapsed, 2 selected, 4 active camera, the last set only for
				// look and free cameras.
				bytevalue = 0;
				if (layer.IsCollapsed) bytevalue++;
				if (layer.IsSelected) bytevalue += (byte)2;
				if (layer.LayerType == CompLayerTypes.LookCamera)
				{
					if (((CompLayerLookCamera)layer).IsActiveCamera) bytevalue += (byte)4;
				}
				else if (layer.LayerType == CompLayerTypes.FreeCamera)
				{
					if (((CompLayerFreeCamera)layer).IsActiveCamera) bytevalue += (byte)4;
				}
				bfs.Write(bytevalue);
				bfs.Write((byte)layer.Properties.Count);
				// The parent is stored as its index plus one so that 0 means no parent; Load
				// subtracts 1 to get -1 for none.
				bfs.Write((byte)((layer.HasParentLayer) ? layer.ParentLayer.LayerIndex + 1 : 0));

				// 16 reserved bytes, skipped by Load with four ReadUInt32 calls.
				bfs.Write((UInt32)0);
				bfs.Write((UInt32)0);
				bfs.Write((UInt32)0);
				bfs.Write((UInt32)0);

				foreach (CompLayerPropertyBase prop in layer.Properties)
				{
					// Each property header is type, flags, keyframe count, binding location and
					// one pad byte, which Load reads after checking for 8 bytes.
					bfs.Write((byte)prop.PropertyValueType);

					// Property flags: 1 selected, 2 animated, 4 value lock, 128 bound property
					// ignores parent.
					bytevalue = 0;
					if (prop.IsSelected) bytevalue++;
					if (prop.IsAnimated) bytevalue += (byte)2;
					if (prop.ValueLock) bytevalue += (byte)4;
					if (prop.BoundPropertyIgnoreParent) bytevalue += (byte)128;
					bfs.Write(bytevalue);

					bfs.Write((UInt16)prop.KeyFrames.Count);

					// Load reads these as an Int16 layer index and an SByte property index, and
					// binds only when both are zero or more.
					bfs.Write(prop.BindingPropertyIndex.LayerIndex);
					bfs.Write(prop.BindingPropertyIndex.PropertyIndex);

					bfs.Write('\0');

					// Only Point3D, Double and String properties get a value and keyframes here;
					// Load throws on any other type code.
					if (prop.PropertyValueType == LayerPropertyValueTypes.Point3D)
					{
						bfs.Write(((CompLayerPropertyPoint3D)prop).CurrentXValue);
						bfs.Write(((CompLayerPropertyPoint3D)prop).CurrentYValue);
						bfs.Write(((CompLayerPropertyPoint3D)prop).CurrentZValue);

						// Each keyframe is three value doubles, an int frame, two ease doubles,
						// four bytes, six Bezier doubles and 8 pad bytes, 104 bytes in all, as
						// Load's length check expects.
						foreach (CustomPoint3DKeyFrame j in prop.KeyFrames)
						{
							bfs.Write(j.Value.X);
							bfs.Write(j.Value.Y);
							bfs.Write(j.Value.Z);

							bfs.Write(j.FrameNum);
							bfs.Write(j.EaseInValue);
							bfs.Write(j.EaseOutValue);
							bfs.Write((byte)j.InterpolationTypeIn);
							bfs.Write((byte)j.InterpolationTypeOut);
							bfs.Write((byte)j.Options);
							bfs.Write((byte)(j.IsSelected ? 1 : 0));
							bfs.Write(j.BezierControlIn.X);
							bfs.Write(j.BezierControlIn.Y);
							bfs.Write(j.BezierControlIn.Z);
							bfs.Write(j.BezierControlOut.X);
							bfs.Write(j.BezierControlOut.Y);
							bfs.Write(j.BezierControlOut.Z);

							bfs.Write((byte)0);
							bfs.Write((byte)0);
							bfs.Write((byte)0);
							bfs.Write((byte)0);
							bfs.Write((byte)0);
							bfs.Write((byte)0);
							bfs.Write((byte)0);
							bfs.Write((byte)0);
						}
					}
					else if (prop.PropertyValueType == LayerPropertyValueTypes.Double)
					{
						bfs.Write(((CompLayerPropertyDouble)prop).CurrentValue);

						// Each keyframe is value, frame, two eases, four bytes and 8 pad bytes, 40
						// bytes in all.
						foreach (CustomDoubleKeyFrame k in prop.KeyFrames)
						{
							bfs.Write(k.Value);
							bfs.Write(k.FrameNum);
							bfs.Write(k.EaseInValue);
							bfs.Write(k.EaseOutValue);
							bfs.Write((byte)k.InterpolationTypeIn);
							bfs.Write((byte)k.InterpolationTypeOut);
							bfs.Write((byte)k.Options);
							bfs.Write((byte)(k.IsSelected ? 1 : 0));
							//complete
							bfs.Write((byte)0);
							bfs.Write((byte)0);
							bfs.Write((byte)0);
							bfs.Write((byte)0);
							bfs.Write((byte)0);
							bfs.Write((byte)0);
							bfs.Write((byte)0);
							bfs.Write((byte)0);
						}
					}
					else if (prop.PropertyValueType == LayerPropertyValueTypes.String)
					{
						// String values are fixed at 64 characters, padded with NULs or cut.
						bfs.Write(FileHelper.StringToByteArray(((CompLayerPropertyString)prop).CurrentValue.PadRight(64, '\0').Substring(0, 64)));

						foreach (CustomStringKeyFrame l in prop.KeyFrames)
						{
							bfs.Write(FileHelper.StringToByteArray(l.Value.PadRight(64, '\0').Substring(0, 64)));

							//64 + 4 = 68
							bfs.Write(l.FrameNum);
							//68 + 4 = 72
							bfs.Write((byte)l.Options);
							bfs.Write((byte)(l.IsSelected ? 1 : 0));
							//completed
							bfs.Write((byte)0);
							bfs.Write((byte)0);
						}
					}
						
				}
			}
		}

		/// <summary>
		/// Expects the stream just past the header's project name and a project with no layers yet,
		/// because layer i is looked up at project.Layers[i] right after it is added. Throws
		/// ProjectLoadException on an unknown layer or property type, or when a length check finds
		/// too few bytes left.
		/// </summary>
		public static void Load(LfsRecordProject project, FileStream fs, BinaryReader bfs)
		{
			//Header
			ulong filesize = bfs.ReadUInt64();
			byte tv = bfs.ReadByte();
			byte gridson = bfs.ReadByte();
			project.ProjectLength = bfs.ReadDouble();
			project.FPS = bfs.ReadByte();

			// Three reserved bytes, read only to advance the stream.
			byte projectrenderer = bfs.ReadByte();
			byte projectversion = bfs.ReadByte();
			byte infoschannelcount = bfs.ReadByte();

			project.InSimIP = FileHelper.CharArrayToString(bfs.ReadChars(16));
			project.InSimPort = bfs.ReadUInt16();
			project.InSimAdminPassword = FileHelper.CharArrayToString(bfs.ReadChars(16));

			//Flags
			byte flags = bfs.ReadByte();
			project.RecordFullScreenOverride = (flags & 1) > 0;
			project.RecordHide2D = (flags & 2) > 0;
			project.Move3DAxesInvert = (flags & 4) > 0;
			project.RecordStopHotkey = bfs.ReadByte();
			// A stored zero is replaced by a fixed default hotkey.
			if (project.RecordStopHotkey == 0)
				project.RecordStopHotkey = 106;
			byte layerCount = bfs.ReadByte();
			// Three more reserved bytes, read only to advance.
			byte lichannelcount = bfs.ReadByte();
			byte conname = bfs.ReadByte();
			byte miscname = bfs.ReadByte();

			// Holds each layer's binding and parent indexes so they can be resolved after every
			// layer exists.
			LayerInfoObject[] layers = new LayerInfoObject[layerCount];

			//Custom aspect
			project.RecordingWidth = bfs.ReadUInt16();
			project.RecordingHeight = bfs.ReadUInt16();

			//Move to the 256 byte location in case of any update expansion occurs
			fs.Position = 256;

			//Now sit in a loop loading layers.
			for (int i = 0; i < layerCount; i++)
			{
				CompLayerTypes layType;
				int layFlags;
				int layPropCount;
				int layParentLayerIndex = -1;
				string layName;

				if (fs.Position + 36 > fs.Length)
					throw new ProjectLoadException("Error loading project :\n\nFile appears to be missing data");

				layName = FileHelper.CharArrayToString(bfs.ReadChars(24));

				layType = (CompLayerTypes)bfs.ReadByte();
				layFlags = bfs.ReadByte();
				layPropCount = bfs.ReadByte();

				// A stored parent byte of 0 gives -1 (no parent); a stored 3 gives layer index 2.
				layParentLayerIndex = bfs.ReadByte() - 1;

				bfs.ReadUInt32();
				bfs.ReadUInt32();
				bfs.ReadUInt32();
				bfs.ReadUInt32();

				layers[i] = new LayerInfoObject(i, -1, layType, layName, layPropCount, layParentLayerIndex);

				// Adding the layer through the project creates its properties, which the loop
				// below fills by position instead of creating new ones.
				if (layType == CompLayerTypes.LookCamera)
				{
					project.AddLookCamera(layName, -1);
				}
				else if (layType == CompLayerTypes.FreeCamera)
				{
					project.AddFreeCamera(layName, -1);
				}
				else if (layType == CompLayerTypes.Null)
				{
					project.AddNull(layName, -1);
				}
				else if (layType == CompLayerTypes.ReplayControl)
				{
					project.AddReplayControl(layName, -1);
				}
				else
					throw new ProjectLoadException("Error loading project :\n\nInvalid layerType encountered");

				// Assumes the new layer was appended at index i.
				CompLayerBase cLayer = project.Layers[i];
				cLayer.IsCollapsed = (layFlags & 1) > 0;
				cLayer.IsSelected = (layFlags & 2) > 0;

				if (layType == CompLayerTypes.LookCamera)
				{
					((CompLayerLookCamera)cLayer).IsActiveCamera = (layFlags & 4) > 0;
				}
				else if (layType == CompLayerTypes.FreeCamera)
				{
					((CompLayerFreeCamera)cLayer).IsActiveCamera = (layFlags & 4) > 0;
				}

				//Read any properties.
				for (int j = 0; j < layPropCount; j++)
				{
					if (fs.Position + 8 > fs.Length)
						throw new ProjectLoadException("Error loading project :\n\nFile appears to be missing data");

					// Property j in the file is applied to the layer's j-th property, so each
					// layer type's property order must stay the same between save and load.
					CompLayerPropertyBase cProp = cLayer.Properties[j];
					// Initializing stays true while the value and keyframes are set and is cleared
					// at the end of this iteration.
					cProp.Initializing = true;

					byte proptype;
					int propflags;
					int propkfcount;

					proptype = bfs.ReadByte();
					propflags = bfs.ReadByte();
					propkfcount = bfs.ReadUInt16();
					cProp.HasSelectedKeyFrames = propkfcount > 0;

					layers[i].Properties[j] = new PropertyInfoObject(j, (LayerPropertyValueTypes)proptype, "");
					layers[i].Properties[j].BindingPropIndex.LayerIndex = bfs.ReadInt16();
					layers[i].Properties[j].BindingPropIndex.PropertyIndex = bfs.ReadSByte();
					bfs.ReadByte();

					if (proptype == (int)LayerPropertyValueTypes.Point3D)
					{
						//each keyframe is 104 bytes
						if (fs.Position + 24 + (104 * propkfcount) > fs.Length)
							throw new ProjectLoadException("Error loading project :\n\nFile appears to be missing data");

						((CompLayerPropertyPoint3D)cProp).CurrentXValue = bfs.ReadDouble();
						((CompLayerPropertyPoint3D)cProp).CurrentYValue = bfs.ReadDouble();
						((CompLayerPropertyPoint3D)cProp).CurrentZValue = bfs.ReadDouble();

						for (int k = 0; k < propkfcount; k++)
						{
							Point3D val;
							int frame;
							int flag;
							CustomPoint3DKeyFrame nkf;

							val = new Point3D(bfs.ReadDouble(), bfs.ReadDouble(), bfs.ReadDouble());
							frame = bfs.ReadInt32();

							//Create a new kf for ease
							nkf = new CustomPoint3DKeyFrame(frame, val);
							nkf.ParentProperty = cProp;
							nkf.ParentLayer = cLayer;

							nkf.EaseInValue = bfs.ReadDouble();
							nkf.EaseOutValue = bfs.ReadDouble();
							nkf.InterpolationTypeIn = (KeyFrameInterpolationTypes)bfs.ReadByte();
							nkf.InterpolationTypeOut = (KeyFrameInterpolationTypes)bfs.ReadByte();
							nkf.Options = (CustomKeyFrameOptions)bfs.ReadByte();
							flag = bfs.ReadByte();
							nkf.IsSelected = (flag & 1) > 0;
							// A selected keyframe also marks its property as selected.
							if (nkf.IsSelected) cProp.IsSelected = true;

							nkf.BezierControlIn = new Point3D(bfs.ReadDouble(), bfs.ReadDouble(), bfs.ReadDouble());
							nkf.BezierControlOut = new Point3D(bfs.ReadDouble(), bfs.ReadDouble(), bfs.ReadDouble());

							bfs.ReadUInt32();
							bfs.ReadUInt32();

							((CompLayerPropertyPoint3D)cProp).AddKeyFrame(nkf, true);
						}
					}
					else if (proptype == (int)LayerPropertyValueTypes.Double)
					{
						//each keyframe is 40 bytes
						if (fs.Position + 8 + (40 * propkfcount) > fs.Length)
							throw new ProjectLoadException("Error loading project :\n\nFile appears to be missing data");

						((CompLayerPropertyDouble)cProp).CurrentValue = bfs.ReadDouble();

						for (int k = 0; k < propkfcount; k++)
						{
							double val;
							int frame;
							int flag;
							CustomDoubleKeyFrame nkf;

							//8
							val = bfs.ReadDouble();
							//12
							frame = bfs.ReadInt32();

							//Create a new kf for ease
							nkf = new CustomDoubleKeyFrame(frame, val);

							nkf.EaseInValue = bfs.ReadDouble();
							nkf.EaseOutValue = bfs.ReadDouble();
							//28
							nkf.InterpolationTypeIn = (KeyFrameInterpolationTypes)bfs.ReadByte();
							nkf.InterpolationTypeOut = (KeyFrameInterpolationTypes)bfs.ReadByte();
							nkf.Options = (CustomKeyFrameOptions)bfs.ReadByte();
							flag = bfs.ReadByte();
							nkf.IsSelected = (flag & 1) > 0;
							if (nkf.IsSelected) cProp.IsSelected = true;

							bfs.ReadUInt32();
							bfs.ReadUInt32();

							((CompLayerPropertyDouble)cProp).AddKeyFrame(nkf);
						}
					}
					else if (proptype == (int)LayerPropertyValueTypes.String)
					{
						//each keyframe is 72 bytes
						if (fs.Position + 8 + (72 * propkfcount) > fs.Length)
							throw new ProjectLoadException("Error loading project :\n\nFile appears to be missing data");

						((CompLayerPropertyString)cProp).CurrentValue = FileHelper.CharArrayToString(bfs.ReadChars(64));

						for (int k = 0; k < propkfcount; k++)
						{
							//64
							string val = FileHelper.CharArrayToString(bfs.ReadChars(64));
							//68
							int frame = bfs.ReadInt32();
							CustomStringKeyFrame nkf = new CustomStringKeyFrame(frame, val);

							nkf.Options = (CustomKeyFrameOptions)bfs.ReadByte();
							int flag = bfs.ReadByte();
							nkf.IsSelected = (flag & 1) > 0;
							bfs.ReadByte(); bfs.ReadByte(); //71-72 Completed

							((CompLayerPropertyString)cProp).AddKeyFrame(nkf);
						}
					}
					else
						throw new ProjectLoadException("Error loading project :\n\nInvalid layerPropertyValueType encountered");

					// Keyframe selection wins: the stored selected bit is used only if no keyframe
					// selected the property, and a selected property also selects its layer.
					if (!cProp.IsSelected)
						cProp.IsSelected = (propflags & 1) > 0;
					if (cProp.IsSelected) cLayer.IsSelected = true;
					// IsAnimated comes from bit 2 only when keyframes exist; ValueLock comes from
					// bit 4 only for properties that have a lock.
					if (propkfcount > 0)
						cProp.IsAnimated = (propflags & 2) > 0;
					if (cProp.HasValueLock)
						cProp.ValueLock = (propflags & 4) > 0;
					cProp.BoundPropertyIgnoreParent = (propflags & 128) > 0;
					cProp.Initializing = false;
				}
			}

			//now the property bindings and parents are set.
			bool ignParent = false;
			// Runs after every layer is built, because a binding or a parent may point at a layer
			// that comes later in the file.
			for (int layer = 0; layer < layers.Length; layer++)
			{
				for (int prop = 0; prop < layers[layer].NumProperties; prop++)
				{
					if (layers[layer].Properties[prop].BindingPropIndex.LayerIndex > -1 &&
						layers[layer].Properties[prop].BindingPropIndex.PropertyIndex > -1)
					{
						// The ignore-parent flag read from the file is held across the
						// BoundProperty assignment and written back, so the stored value is what
						// remains.
						ignParent = project.Layers[layer].Properties[prop].BoundPropertyIgnoreParent;
						project.Layers[layer].Properties[prop].BoundProperty =
							project.GetProperty(layers[layer].Properties[prop].BindingPropIndex);
						project.Layers[layer].Properties[prop].BoundPropertyIgnoreParent = ignParent;
					}
				}
				if (layers[layer].ParentLayerIndex > -1)
				{
					// ParentLayerIndex is the stored byte minus one, so a stored 0 skips this and
					// a stored n links to layer n-1.
					project.Layers[layer].ParentLayer = project.Layers[layers[layer].ParentLayerIndex];
				}
			}

			long posafter = fs.Position;
			long flen = fs.Length;
		}
	}
}
