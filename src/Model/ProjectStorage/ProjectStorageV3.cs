using System;
using System.IO;
using System.Text;

using LFSRecord2.Misc;
using LFSRecord2.View.TimelineStructures;
using LFSRecord2.Model.Media;

using System.Windows.Media.Media3D;


namespace LFSRecord2.Model.ProjectStorage
{
    /* Version 3 project storage
     * 
     * Header
     *	char[10]	- "LFSRecord\0"	(10 bytes)
     *	ushort 	- version		(2 bytes)
     *	char[22]	- projectName	(22 bytes)
     *	int		 	- reserved		(4 bytes)
     *	int		 	- reserved		(4 bytes)
     *	uchar		 	- reserved		(1 byte)
     *	uchar		 	- reserved		(1 byte)
     *	double	 	- projectLength	(8 bytes)
     *	uchar		 	- fps			(1 byte)
     *	uchar		 	- reserved		(1 byte)
     *	uchar		 	- reserved		(1 byte)
     *	uchar		 	- reserved		(1 byte)
     *	char[16]	- InSimIP		(16 bytes)
     *	ushort	- InSimPort		(2 bytes)
     *	char[16]	- InSimAdminPW	(16 bytes)
     *	byte		- flags			(1 byte)
     *	byte		- StopHotKey	(1 byte)
     *	byte		- numLayers		(1 byte)
     *	byte 		- numMedia		(1 byte)
     *	byte		- numAudio		(1 byte)
     *	byte		- reserved		(1 byte)
     *	ushort	- recordWidth   (2 bytes)
     *	ushort	- recordHeight  (2 bytes)
     *	char[16]	- reserved		(16 bytes)
     *	sbyte		- WaveOutDevice	(1 byte)
     *	sbyte		- WaveInDevice	(1 byte)
     *	byte		-	Num Channels (1 byte)
     *  byte    - WordLength (1 byte)
     *  uint    - Sample Rate (4 bytes)
     *  int     - reserved (4 bytes)
     *  
     * Package containing media objects
     *	LayerMedia[0-(numMedia-1)]
     *		int			- mediaType		(4 bytes)
     *		char[256]	- path			(256 bytes)
     *
     * Package containing layers
     *	LayerInfo[0-(numLayers-1)]
     * 		char[24]	- name			(24 bytes)
     *		uchar		- layerType		(1 byte)
     *		uchar		- flags			(1 byte)
     *			bit 1	- isCollapsed
     *			bit 2	- isSelected
     *			bit 3	- is active camera
     *		uchar		- numProperties	(1 byte)	// total number of properties for this layerType
     *		uchar		- parentIndex	(1 byte)
     * 		uint		- [unused]		(4 bytes)
     * 		uint		- [unused]		(4 bytes)
     * 		uint		- [unused]		(4 bytes)
     * 		uint		- [unused]		(4 bytes)
     *		Package containing all of this layer's properties
     *			PropertyInfo[0-(numPropeties-1)]
     *				uchar		- propertyValueType		(1 byte)
     *				uchar		- flags					(1 byte)
     *					bit 1	- isSelected
     *					bit 2	- isAnimated
     *					bit 3	- hasValueLock
     *				ushort		- number of key frames	(2 bytes)
     *              short       - layer index      (2 bytes)
     *              char         - property index       (1 byte)
     *				char[1]		- [unused]				(1 byte)
     *				if uchar == 0 (Point3D)
     *					if layerType == replaydata && name == "Position"
     *						double		- currentXValue
     *						double		- currentYValue
     *						double		- currentZValue
     *					else
     *						double		- currentXValue
     *						double		- currentYValue
     *						double		- currentZValue
     *	                for each key frame in property
     *							double 	- x				(8 bytes)
     *							double 	- y				(8 bytes)
     *							double 	- z				(8 bytes)
     *							int 	- frame			(4 bytes)
     *							double 	- easeInValue	(8 bytes)
     *							double 	- easeOutValue	(8 bytes)
     *							uchar 	- interpolationIn			(1 byte)
     *							uchar 	- interpolationOut			(1 byte)
     *							uchar 	- option flags				(1 byte)
     *							uchar 	- isSelected				(1 byte)
     *							double 	- bezierControlIn.x 	(8 bytes)
     *							double 	- bezierControlIn.y 	(8 bytes)
     *							double 	- bezierControlIn.z 	(8 bytes)
     *							double 	- bezierControlOut.x 	(8 bytes)
     *							double 	- bezierControlOut.y 	(8 bytes)
     *							double 	- bezierControlOut.z 	(8 bytes)
     *							char	- unused		(8 bytes)
     *				else if uchar == 1 (double)
     *					if layerType == replaydata && name == "Heading"
     *					    double     - currentValue
     *                  else
     *                      double		 - currentValue
     *	                for each key frame in property
     *							double 	- value (8 bytes)
     *							int 	- frame (4 bytes)
     *							double 	- easeInValue	(8 bytes)
     *							double 	- easeOutValue	(8 bytes)
     *							uchar 	- interpolationIn			(1 byte)
     *							uchar 	- interpolationOut			(1 byte)
     *							uchar 	- option flags				(1 byte)
     *							uchar 	- isSelected				(1 byte)
     *							char	- unused		(8 bytes)
     *				else if uchar == 2 (string)
     *				    char[64] - currentValue (64 bytes)
     *					for each key frame in property
     *						char[64]	- value (64 bytes)
     *						int 		- frame (4 bytes)
     *						uchar		- option flags (1 byte)
     *						uchar		- isSelected (1 byte)
     *						char		-	unused (2 bytes)
     *				else if uchar == 3 (RD file identifier)
     *				    char[256]	- currentValueFilePath (256 bytes)
     *				    byte[24]	- currentValuePlayerName, utf-8 (24 bytes)
     *                  int         - currentValuePlayerIndex (4 bytes)
     *					for each key frame in property
     *						char[256]	- value file path (256 bytes)
     *						char[24]	- value player name (24 bytes)
     *						int 		- value player index (4 bytes)
     *						int 		- frame (4 bytes)
     *						uchar		- option flags (1 byte)
     *						uchar		- isSelected (1 byte)
     *						char		-	unused (2 bytes)
     * Package containing audio layers
     * AudioLayerInfo[0-(numAudio-1)]
     * 		char[24]	- name				(24 bytes)
     *		uchar		- layerType			(1 byte)
     *		uchar		- flags				(1 byte)
     *			bit 1	- isCollapsed
     *			bit 2	- isSelected
     *			bit 3	- isMuted
     *		uchar		- numProperties		(1 byte)
     *		uchar		- numContinuityScenes   (1 byte)
     *		int			- audio region count	(4 bytes)
     *		uint		-	[unused]	(4 bytes)
     *		uint		-	[unused]	(4 bytes)
     *		uint    -	[unused]	(4 bytes)
     *		Package containing audio region info
     *		AudioRegionInfo[0-(audioRegionCount-1)]
     *		    char[256] - media path      (256 bytes)
     *              double - timeoffset (8 bytes)
     *              double - start time (8 bytes)
     *              double - end time (8 bytes)
     *              char   - unused (1 byte)
     *              char   - is selected (1 byte)
     *              char   - unused (1 byte)
     *              char   - unused (1 byte)
     */
    public static class ProjectStorageV3
    {
        /// <summary>
        /// Writes the version 3 layout field by field; every write here must match the width and
        /// order of the corresponding read in Load, or every later field shifts.
        /// </summary>
        public static void Save(LfsRecordProject project, FileStream fs, BinaryWriter bfs)
        {
            // write header
            bfs.Write(FileHelper.StringToByteArray("LFSRecord\0"));
            // Each Write overload is chosen by the value's type, so the casts here and below fix
            // the field widths in the file.
            bfs.Write((System.UInt16)3);
            // The name is padded with NULs and then cut, so the field is always exactly 22
            // characters, even for longer names.
            bfs.Write(FileHelper.StringToByteArray(project.ProjectName.PadRight(22, '\0').Substring(0, 22)));       // projectname
            bfs.Write(0);      // reserved
            bfs.Write(0);      // reserved
            bfs.Write((byte)0);     // reserved
            bfs.Write((byte)0);     // reserved
            // The header fields are written with their own property types, so ProjectLength must
            // stay a double and FPS a byte to match Load's ReadDouble and ReadByte.
            bfs.Write(project.ProjectLength);
            bfs.Write(project.FPS);
            bfs.Write((byte)0);     // reserved
            bfs.Write((byte)0);     // reserved
            bfs.Write((byte)0);     // reserved
            // The IP is only padded, never cut, so it must be at most 16 characters to keep the
            // field at 16.
            bfs.Write(FileHelper.StringToByteArray(project.InSimIP.PadRight(16, '\0')));
            // InSimPort must stay a ushort, because Load reads it with ReadUInt16.
            bfs.Write(project.InSimPort);
            bfs.Write(FileHelper.StringToByteArray(project.InSimAdminPassword.PadRight(16, '\0')));
            // Header flag bits are 0x01 full-screen override, 0x02 hide 2D and 0x04 invert 3D
            // axes; Load tests the same masks.
            byte flag = 0x00;
            if (project.RecordFullScreenOverride)
                flag += 0x01;
            if (project.RecordHide2D)
                flag += 0x02;
            if (project.Move3DAxesInvert)
                flag += 0x04;
            bfs.Write(flag);
            bfs.Write(project.RecordStopHotkey);
            // Layer, media and audio-layer counts are single bytes, so each list must hold at most
            // 255 items to read back the same count.
            bfs.Write((byte)project.Layers.Count);
            bfs.Write((byte)project.MediaObjects.Count);
            bfs.Write((byte)project.AudioLayers.Count);
            bfs.Write((byte)0);     // reserved
            // RecordingWidth and RecordingHeight must stay ushort to match Load's ReadUInt16 pair.
            bfs.Write(project.RecordingWidth);
            bfs.Write(project.RecordingHeight);
            for (int n = 0; n < 16; n++)    // Next 16 reserved bytes
                bfs.Write((byte)0);
            // Device indices are stored signed, so negative values round-trip; Load restores only
            // the output device and skips the input device.
            bfs.Write((sbyte)LfsRecordController.Mixer.CurrentWaveOutDevice);
            bfs.Write((sbyte)LfsRecordController.Mixer.CurrentWaveInDevice);
            // NumChannels and WordLength must be bytes and SampleRate a uint, matching the reads
            // before ResetIO in Load.
            bfs.Write(LfsRecordController.Mixer.NumChannels);
            bfs.Write(LfsRecordController.Mixer.WordLength);
            bfs.Write(LfsRecordController.Mixer.SampleRate);
            for (int n = 0; n < 4; n++)     // Next 4 reserved bytes
                bfs.Write((byte)0);

            // write media info
            foreach (MediaBase media in project.MediaObjects)
            {
                // The media type is written as a 4-byte int; Load parses it back through
                // Enum.Parse on its decimal text.
                bfs.Write((Int32)media.MediaType);
                bfs.Write(FileHelper.StringToByteArray(media.FilePath.PadRight(256, '\0')));
            }

            // write layers
            foreach (CompLayerBase l in project.Layers)
            {
                // The layer name is padded but not cut, so it must be at most 24 characters to
                // keep the 44-byte layer header that Load checks for.
                bfs.Write(FileHelper.StringToByteArray(l.LayerName.PadRight(24, '\0')));
                bfs.Write((byte)l.LayerType);
                flag = 0x00;
                if (l.IsCollapsed)
                    flag += 0x01;
                if (l.IsSelected)
                    flag += 0x02;
                // Bit 0x04 is set only for look and free camera layers; Load reads it only for
                // those two types.
                if (l.LayerType == CompLayerTypes.LookCamera)
                {
                    if (((CompLayerLookCamera)l).IsActiveCamera)
                        flag += 0x04;
                }
                else if (l.LayerType == CompLayerTypes.FreeCamera)
                {
                    if (((CompLayerFreeCamera)l).IsActiveCamera)
                        flag += 0x04;
                }
                bfs.Write(flag);
                bfs.Write((byte)l.Properties.Count);
                // The parent is stored as LayerIndex + 1 so that 0 means no parent; Load subtracts
                // 1, giving -1. This limits the parent index to 254.
                bfs.Write((byte)(l.HasParentLayer ? l.ParentLayer.LayerIndex + 1 : 0x00));
                bfs.Write((uint)0);     // reserved
                bfs.Write((uint)0);     // reserved
                bfs.Write((uint)0);     // reserved
                bfs.Write((uint)0);     // reserved

                // write properties
                foreach (CompLayerPropertyBase p in l.Properties)
                {
                    // Load matches properties by position, not by name, so they must be written in
                    // the same order the layer's Add method creates them.
                    bfs.Write((byte)p.PropertyValueType);
                    flag = 0x00;
                    if (p.IsSelected)
                        flag += 0x01;
                    if (p.IsAnimated)
                        flag += 0x02;
                    if (p.ValueLock)
                        flag += 0x04;
                    // Bit 0x80 is kept apart from the low selection, animation and lock bits so
                    // those can grow without clashing.
                    if (p.BoundPropertyIgnoreParent)
                        flag += 0x80;
                    bfs.Write(flag);
                    bfs.Write((ushort)p.KeyFrames.Count);
                    // LayerIndex must stay a short and PropertyIndex an sbyte, because Load reads
                    // them with ReadInt16 and ReadSByte; -1 in either means no binding.
                    bfs.Write(p.BindingPropertyIndex.LayerIndex);
                    bfs.Write(p.BindingPropertyIndex.PropertyIndex);
                    bfs.Write((sbyte)0); // serves no purpose

                    // write property values
                    if (p.PropertyValueType == LayerPropertyValueTypes.Point3D)
                    {
                        // The replay-data Position is a CompLayerPropertyPoint3DRD rather than a
                        // CompLayerPropertyPoint3D, so the cast depends on this exact
                        // type-and-name test, which Load repeats.
                        if (l.LayerType == CompLayerTypes.ReplayData && p.PropertyName == "Position")
                        {
                            bfs.Write(((CompLayerPropertyPoint3DRD)p).CurrentXValue);
                            bfs.Write(((CompLayerPropertyPoint3DRD)p).CurrentYValue);
                            bfs.Write(((CompLayerPropertyPoint3DRD)p).CurrentZValue);
                        }
                        else
                        {
                            bfs.Write(((CompLayerPropertyPoint3D)p).CurrentXValue);
                            bfs.Write(((CompLayerPropertyPoint3D)p).CurrentYValue);
                            bfs.Write(((CompLayerPropertyPoint3D)p).CurrentZValue);
                        }

                        // write key frames
                        foreach (CustomPoint3DKeyFrame key in p.KeyFrames)
                        {
                            bfs.Write(key.Value.X);				// x position of point
                            bfs.Write(key.Value.Y);				// y position of point
                            bfs.Write(key.Value.Z);				// z position of point
                            // FrameNum must stay an int, because Load reads it with ReadInt32.
                            bfs.Write(key.FrameNum);				// frame number of key
                            bfs.Write(key.EaseInValue);			// ease in percentage
                            bfs.Write(key.EaseOutValue);		// ease out percentage
                            bfs.Write((byte)key.InterpolationTypeIn);	// interpolation type in
                            bfs.Write((byte)key.InterpolationTypeOut);	// interpolation type out
                            bfs.Write((byte)key.Options);				// key options
                            // Only bit 0 of this byte carries selection; Load masks with 0x01.
                            bfs.Write((byte)(key.IsSelected ? 1 : 0));	// selected key
                            bfs.Write(key.BezierControlIn.X);	// bezier control point in x
                            bfs.Write(key.BezierControlIn.Y);	// bezier control point in y
                            bfs.Write(key.BezierControlIn.Z);	// bezier control point in z
                            bfs.Write(key.BezierControlOut.X);	// bezier control point out x
                            bfs.Write(key.BezierControlOut.Y);	// bezier control point out y
                            bfs.Write(key.BezierControlOut.Z);	// bezier control point out z
                            // scratch space pointer - don't save
                            for (int n = 0; n < 8; n++)
                                bfs.Write((byte)0);
                        }
                    }
                    else if (p.PropertyValueType == LayerPropertyValueTypes.Double)
                    {
                        // The same type-and-name test as for Position; replay-data Heading is a
                        // CompLayerPropertyDoubleRD.
                        if (l.LayerType == CompLayerTypes.ReplayData && p.PropertyName == "Heading")
                        {
                            bfs.Write(((CompLayerPropertyDoubleRD)p).CurrentValue);
                        }
                        else
                        {
                            bfs.Write(((CompLayerPropertyDouble)p).CurrentValue);
                        }

                        // write key frames
                        foreach (CustomDoubleKeyFrame key in p.KeyFrames)
                        {
                            bfs.Write(key.Value);				// value
                            bfs.Write(key.FrameNum);				// frame number of key
                            bfs.Write(key.EaseInValue);			// ease in percentage
                            bfs.Write(key.EaseOutValue);		// ease out percentage
                            bfs.Write((byte)key.InterpolationTypeIn);	// interpolation type in
                            bfs.Write((byte)key.InterpolationTypeOut);	// interpolation type out
                            bfs.Write((byte)key.Options);				// key options
                            bfs.Write((byte)(key.IsSelected ? 1 : 0));	// selected key
                            // scratch space pointer - don't save
                            for (int n = 0; n < 8; n++)
                                bfs.Write((byte)0);
                        }
                    }
                    else if (p.PropertyValueType == LayerPropertyValueTypes.String)
                    {
                        bfs.Write(FileHelper.StringToByteArray(((CompLayerPropertyString)p).CurrentValue.PadRight(64, '\0')));

                        // write key frames
                        foreach (CustomStringKeyFrame key in p.KeyFrames)
                        {
                            bfs.Write(FileHelper.StringToByteArray(key.Value.PadRight(64, '\0')));
                            bfs.Write(key.FrameNum);				// frame number of key
                            bfs.Write((byte)key.Options);				// key options		
                            bfs.Write((byte)(key.IsSelected ? 1 : 0));	// selected key
                            // scratch space pointer - don't save
                            for (int n = 0; n < 2; n++)
                                bfs.Write((byte)0);
                        }
                    }
                    else if (p.PropertyValueType == LayerPropertyValueTypes.RDIdent)
                    {
                        bfs.Write(FileHelper.StringToByteArray(((CompLayerPropertyRDIdent)p).CurrentValue.ReplayFilePath.PadRight(256, '\0')));
                        // player name as utf-8, cut off or padded to 24 bytes
                        byte[] playerNameBytes = new UTF8Encoding().GetBytes(((CompLayerPropertyRDIdent)p).CurrentValue.PlayerName);
                        // Names longer than 24 UTF-8 bytes are cut, and shorter ones are
                        // zero-filled to exactly 24 bytes.
                        for (int n = 0; n < 24; n++)
                            bfs.Write((byte)(n < playerNameBytes.Length ? playerNameBytes[n] : 0));
                        bfs.Write(((CompLayerPropertyRDIdent)p).CurrentValue.PlayerIndex);
                        
                        // write key frames
                        foreach (CustomRDKeyFrame key in p.KeyFrames)
                        {
                            bfs.Write(FileHelper.StringToByteArray(key.Value.ReplayFilePath.PadRight(256, '\0')));
                            // Key-frame player names go through StringToByteArray and are read
                            // back with ReadChars, not the UTF-8 path used for the current value;
                            // each writer must stay paired with its reader.
                            bfs.Write(FileHelper.StringToByteArray(key.Value.PlayerName.PadRight(24, '\0')));
                            bfs.Write(key.Value.PlayerIndex);
                            bfs.Write(key.FrameNum);				// frame number of key
                            bfs.Write((byte)key.Options);				// key options		
                            bfs.Write((byte)(key.IsSelected ? 1 : 0));	// selected key
                            // scratch space pointer - don't save
                            for (int n = 0; n < 2; n++)
                                bfs.Write((byte)0);
                        }
                    }
                }
            }

            // write audio tracks
            foreach (AudioLayer audioLayer in project.AudioLayers)
            {
                bfs.Write(FileHelper.StringToByteArray(audioLayer.LayerName.PadRight(24, '\0')));
                bfs.Write((byte)audioLayer.LayerType);
                flag = 0x00;
                if (audioLayer.IsCollapsed)
                    flag += 0x01;
                if (audioLayer.IsSelected)
                    flag += 0x02;
                if (audioLayer.IsMuted)
                    flag += 0x04;
                bfs.Write(flag);
                bfs.Write((byte)audioLayer.Properties.Count);    // total number of properties for this layerType
                // This is always written as 0, and Load skips it.
                bfs.Write((byte)0);     // numContinuityScenes
                // The region count is an int here, so it is 4 bytes, unlike the byte-sized counts
                // elsewhere.
                bfs.Write(audioLayer.AudioRegions.Count);
                bfs.Write((uint)0);     // reserved
                bfs.Write((uint)0);     // reserved
                bfs.Write((uint)0);     // reserved
                // Each region takes 284 bytes: a 256-byte path, three doubles and 4 flag bytes.
                // This matches the check in Load.
                foreach (AudioRegion reg in audioLayer.AudioRegions)
                {
                    bfs.Write(FileHelper.StringToByteArray(reg.AudioFilePath.PadRight(256, '\0')));
                    bfs.Write(reg.TimeOffset);
                    bfs.Write(reg.StartTime);
                    bfs.Write(reg.EndTime);
                    bfs.Write((byte)0);     // currently unused
                    bfs.Write((byte)(reg.IsSelected ? 1 : 0));
                    bfs.Write((byte)0);     // currently unused
                    bfs.Write((byte)0);     // currently unused
                }
            }
        }

        /// <summary>
        /// Expects the stream to be positioned just past the 34 bytes of magic, version and project
        /// name, which this method does not read; it starts at the two reserved ints. The project
        /// must also start with no layers, because each layer added is fetched back by its loop
        /// index.
        /// </summary>
        public static void Load(LfsRecordProject project, FileStream fs, BinaryReader bfs)
        {
            // read header
            bfs.ReadUInt64();       // reserved
            // ReadUInt64 has consumed the two reserved ints, so these are the two reserved single
            // bytes.
            bfs.ReadByte();         // reserved
            bfs.ReadByte();         // reserved
            project.ProjectLength = bfs.ReadDouble();
            project.FPS = bfs.ReadByte();
            bfs.ReadByte();         // reserved
            bfs.ReadByte();         // reserved
            bfs.ReadByte();         // reserved
            project.InSimIP = FileHelper.CharArrayToString(bfs.ReadChars(16));
            project.InSimPort = bfs.ReadUInt16();
            project.InSimAdminPassword = FileHelper.CharArrayToString(bfs.ReadChars(16));
            byte flag = bfs.ReadByte();
            project.RecordFullScreenOverride = (flag & 0x01) > 0;
            project.RecordHide2D = (flag & 0x02) > 0;
            project.Move3DAxesInvert = (flag & 0x04) > 0;
            project.RecordStopHotkey = bfs.ReadByte();
            // A zero hotkey byte is replaced with 106, so a stop key is always set after loading.
            if (project.RecordStopHotkey == 0)
                project.RecordStopHotkey = 106;
            byte numLayers = bfs.ReadByte();
            byte numMedia = bfs.ReadByte();
            byte numAudio = bfs.ReadByte();
            bfs.ReadByte();         // reserved
            // This collects binding and parent indices so they can be resolved after every layer
            // exists, because a layer may point to a layer stored later in the file.
            LayerInfoObject[] layerInfo = new LayerInfoObject[numLayers];
            project.RecordingWidth = bfs.ReadUInt16();
            project.RecordingHeight = bfs.ReadUInt16();
            for (int n = 0; n < 16; n++)    // Next 16 reserved bytes
                bfs.ReadByte();
            int waveOutDevice = bfs.ReadSByte();
            bfs.ReadSByte();        // wave in device
            byte numChannels = bfs.ReadByte();
            byte wordLength = bfs.ReadByte();
            uint sampleRate = bfs.ReadUInt32();
            // Playback is stopped before ResetIO reconfigures the mixer's output device and
            // format.
            if (LfsRecordController.PlaybackState != PlaybackStates.Stopped)
                LfsRecordController.StopPlayback();
            LfsRecordController.Mixer.ResetIO(waveOutDevice, numChannels, wordLength, sampleRate);
            for (int n = 0; n < 4; n++)     // Next 4 reserved bytes
                bfs.ReadByte();

            // read media info
            for (int mediaNum = 0; mediaNum < numMedia; mediaNum++)
            {
                MediaTypes mediaType;
                try
                {
                    // Numeric text parses even when it names no defined member, so unknown types
                    // usually reach the switch rather than the catch.
                    mediaType = (MediaTypes)Enum.Parse(typeof(MediaTypes), bfs.ReadInt32().ToString());
                }
                catch
                {
                    mediaType = MediaTypes.None;
                }
                // The path is read for every entry, including skipped types, so the stream stays
                // aligned for the next entry.
                string mediaPath = FileHelper.CharArrayToString(bfs.ReadChars(256));
                int mediaIndex;

                // Types other than ReplayData and Audio add nothing.
                switch (mediaType)
                {
                    case MediaTypes.ReplayData:
                        MediaReplayData replayData = new MediaReplayData(mediaPath);
                        // An existing media entry with the same path is replaced in place rather
                        // than added a second time.
                        mediaIndex = LfsRecordController.project.HasMediaFile(mediaPath);
                        if (mediaIndex > -1)
                            LfsRecordController.project.MediaObjects[mediaIndex] = replayData;
                        else
                            LfsRecordController.project.MediaObjects.Add(replayData);
                        break;
                    case MediaTypes.Audio:
                        MediaAudio audio = new MediaAudio(mediaPath);
                        mediaIndex = LfsRecordController.project.HasMediaFile(mediaPath);
                        if (mediaIndex > -1)
                            LfsRecordController.project.MediaObjects[mediaIndex] = audio;
                        else
                            LfsRecordController.project.MediaObjects.Add(audio);
                        break;
                }
            }

            // read layers
            for (int layerIndex = 0; layerIndex < numLayers; layerIndex++)
            {
                // 44 bytes is the fixed layer header: 24 name, 4 single bytes and 16 reserved.
                if (fs.Position + 44 > fs.Length)
                    throw new ProjectLoadException("Error loading project :\n\nFile appears to be missing data");

                string layerName = FileHelper.CharArrayToString(bfs.ReadChars(24));
                CompLayerTypes layerType = (CompLayerTypes)bfs.ReadByte();
                int layerFlags = bfs.ReadByte();
                int numProperties = bfs.ReadByte();
                // This undoes Save's +1, so a stored 0 becomes -1, meaning no parent.
                int parentIndex = bfs.ReadByte() - 1;
                bfs.ReadUInt32();       // reserved
                bfs.ReadUInt32();       // reserved
                bfs.ReadUInt32();       // reserved
                bfs.ReadUInt32();       // reserved

                // Binding indices are filled in per property below; the parent index is kept here
                // until all layers are loaded.
                layerInfo[layerIndex] = new LayerInfoObject(layerIndex, -1, layerType, layerName, numProperties, parentIndex);

                // The layer type decides which properties the layer creates, so the property
                // records that follow must match that type's count and order.
                if (layerType == CompLayerTypes.LookCamera)
                    project.AddLookCamera(layerName, -1);
                else if (layerType == CompLayerTypes.FreeCamera)
                    project.AddFreeCamera(layerName, -1);
                else if (layerType == CompLayerTypes.Null)
                    project.AddNull(layerName, -1);
                else if (layerType == CompLayerTypes.ReplayControl)
                    project.AddReplayControl(layerName, -1);
                else if (layerType == CompLayerTypes.ReplayData)
                    project.AddReplayData(layerName, -1);
                else
                    throw new ProjectLoadException("Error loading project :\n\nInvalid layerType encountered");

                // This relies on each Add call appending, so the new layer sits at layerIndex.
                CompLayerBase layer = project.Layers[layerIndex];
                layer.IsCollapsed = (layerFlags & 0x01) > 0;
                layer.IsSelected = (layerFlags & 0x02) > 0;
                if (layerType == CompLayerTypes.LookCamera)
                    ((CompLayerLookCamera)layer).IsActiveCamera = (layerFlags & 0x04) > 0;
                else if (layerType == CompLayerTypes.FreeCamera)
                    ((CompLayerFreeCamera)layer).IsActiveCamera = (layerFlags & 0x04) > 0;

                // read properties
                for (int propIndex = 0; propIndex < numProperties; propIndex++)
                {
                    // 8 bytes is the property header: type, flags, key count (2), layer index (2),
                    // property index and one unused byte.
                    if (fs.Position + 8 > fs.Length)
                        throw new ProjectLoadException("Error loading project :\n\nFile appears to be missing data");

                    CompLayerPropertyBase prop = layer.Properties[propIndex];
                    // Initializing stays true while current values, keys and flags are set, and is
                    // cleared at the end of this property.
                    prop.Initializing = true;
                    LayerPropertyValueTypes valueType = (LayerPropertyValueTypes)bfs.ReadByte();
                    int propFlags = bfs.ReadByte();
                    int numKeyFrames = bfs.ReadUInt16();
                    prop.HasSelectedKeyFrames = numKeyFrames > 0;
                    layerInfo[layerIndex].Properties[propIndex] = new PropertyInfoObject(propIndex, valueType, "");
                    layerInfo[layerIndex].Properties[propIndex].BindingPropIndex.LayerIndex = bfs.ReadInt16();
                    // The property index is signed, so the -1 written for an unbound property
                    // reads back as -1.
                    layerInfo[layerIndex].Properties[propIndex].BindingPropIndex.PropertyIndex = bfs.ReadSByte();
                    bfs.ReadByte();         // unused

                    // read property values
                    if (valueType == LayerPropertyValueTypes.Point3D)
                    {
                        // 24 bytes of current xyz plus 104 per key; for example, 3 keys need 24 +
                        // 312 = 336 bytes.
                        if (fs.Position + 24 + 104 * numKeyFrames > fs.Length)
                            throw new ProjectLoadException("Error loading project :\n\nFile appears to be missing data");

                        // This test must match Save's, so that the current values land on the same
                        // property class they came from.
                        if (layerType == CompLayerTypes.ReplayData && prop.PropertyName == "Position")
                        {
                            ((CompLayerPropertyPoint3DRD)prop).CurrentXValue = bfs.ReadDouble();
                            ((CompLayerPropertyPoint3DRD)prop).CurrentYValue = bfs.ReadDouble();
                            ((CompLayerPropertyPoint3DRD)prop).CurrentZValue = bfs.ReadDouble();
                        }
                        else
                        {
                            ((CompLayerPropertyPoint3D)prop).CurrentXValue = bfs.ReadDouble();
                            ((CompLayerPropertyPoint3D)prop).CurrentYValue = bfs.ReadDouble();
                            ((CompLayerPropertyPoint3D)prop).CurrentZValue = bfs.ReadDouble();
                        }

                        // read key frames
                        for (int keyNum = 0; keyNum < numKeyFrames; keyNum++)
                        {
                            Point3D value = new Point3D(bfs.ReadDouble(), bfs.ReadDouble(), bfs.ReadDouble());
                            int frameNum = bfs.ReadInt32();
                            CustomPoint3DKeyFrame key = new CustomPoint3DKeyFrame(frameNum, value);
                            key.ParentProperty = prop;
                            key.ParentLayer = layer;
                            key.EaseInValue = bfs.ReadDouble();
                            key.EaseOutValue = bfs.ReadDouble();
                            key.InterpolationTypeIn = (KeyFrameInterpolationTypes)bfs.ReadByte();
                            key.InterpolationTypeOut = (KeyFrameInterpolationTypes)bfs.ReadByte();
                            key.Options = (CustomKeyFrameOptions)bfs.ReadByte();
                            int keyFlags = bfs.ReadByte();
                            key.IsSelected = (keyFlags & 0x01) > 0;
                            // Any selected key marks the property selected, before the stored
                            // property flag is considered.
                            if (key.IsSelected)
                                prop.IsSelected = true;
                            key.BezierControlIn = new Point3D(bfs.ReadDouble(), bfs.ReadDouble(), bfs.ReadDouble());
                            key.BezierControlOut = new Point3D(bfs.ReadDouble(), bfs.ReadDouble(), bfs.ReadDouble());
                            // scratch space pointer
                            bfs.ReadUInt32();
                            bfs.ReadUInt32();
                            ((CompLayerPropertyPoint3D)prop).AddKeyFrame(key, true);
                        }
                    }
                    else if (valueType == LayerPropertyValueTypes.Double)
                    {
                        // 8 bytes of current value plus 40 per key; for example, 5 keys need 8 +
                        // 200 = 208 bytes.
                        if (fs.Position + 8 + 40 * numKeyFrames > fs.Length)
                            throw new ProjectLoadException("Error loading project :\n\nFile appears to be missing data");

                        if (layerType == CompLayerTypes.ReplayData && prop.PropertyName == "Heading")
                            ((CompLayerPropertyDoubleRD)prop).CurrentValue = bfs.ReadDouble();
                        else
                            ((CompLayerPropertyDouble)prop).CurrentValue = bfs.ReadDouble();

                        // read key frames
                        for (int keyNum = 0; keyNum < numKeyFrames; keyNum++)
                        {
                            double value = bfs.ReadDouble();
                            int frameNum = bfs.ReadInt32();
                            CustomDoubleKeyFrame key = new CustomDoubleKeyFrame(frameNum, value);
                            key.EaseInValue = bfs.ReadDouble();
                            key.EaseOutValue = bfs.ReadDouble();
                            key.InterpolationTypeIn = (KeyFrameInterpolationTypes)bfs.ReadByte();
                            key.InterpolationTypeOut = (KeyFrameInterpolationTypes)bfs.ReadByte();
                            key.Options = (CustomKeyFrameOptions)bfs.ReadByte();
                            int keyFlags = bfs.ReadByte();
                            key.IsSelected = (keyFlags & 0x01) > 0;
                            if (key.IsSelected)
                                prop.IsSelected = true;
                            // scratch space pointer
                            bfs.ReadUInt32();
                            bfs.ReadUInt32();
                            ((CompLayerPropertyDouble)prop).AddKeyFrame(key);
                        }
                    }
                    else if (valueType == LayerPropertyValueTypes.String)
                    {
                        // 64 current-value characters plus 72 per key, counting each char as one
                        // byte.
                        if (fs.Position + 64 + 72 * numKeyFrames > fs.Length)
                            throw new ProjectLoadException("Error loading project :\n\nFile appears to be missing data");

                        ((CompLayerPropertyString)prop).CurrentValue = FileHelper.CharArrayToString(bfs.ReadChars(64));

                        // read key frames
                        for (int keyNum = 0; keyNum < numKeyFrames; keyNum++)
                        {
                            string value = FileHelper.CharArrayToString(bfs.ReadChars(64));
                            int frameNum = bfs.ReadInt32();
                            CustomStringKeyFrame key = new CustomStringKeyFrame(frameNum, value);
                            key.Options = (CustomKeyFrameOptions)bfs.ReadByte();
                            int keyFlags = bfs.ReadByte();
                            key.IsSelected = (keyFlags & 0x01) > 0;
                            bfs.ReadByte();
                            bfs.ReadByte();
                            ((CompLayerPropertyString)prop).AddKeyFrame(key);
                        }
                    }
                    else if (valueType == LayerPropertyValueTypes.RDIdent)
                    {
                        // 284 = 256 path + 24 name + 4 index for the current value; each key adds
                        // 292 = 284 + 4 frame + 4 flag bytes.
                        if (fs.Position + 284 + 292 * numKeyFrames > fs.Length)
                            throw new ProjectLoadException("Error loading project :\n\nFile appears to be missing data");

                        RDIdent ident = new RDIdent(FileHelper.CharArrayToString(bfs.ReadChars(256)), FileHelper.ByteArrayToUtf8(bfs.ReadBytes(24)), bfs.ReadInt32());
                        ((CompLayerPropertyRDIdent)prop).CurrentValue = ident;

                        // read key frames
                        for (int keyNum = 0; keyNum < numKeyFrames; keyNum++)
                        {
                            ident = new RDIdent(FileHelper.CharArrayToString(bfs.ReadChars(256)), FileHelper.CharArrayToString(bfs.ReadChars(24)), bfs.ReadInt32());
                            int frameNum = bfs.ReadInt32();
                            CustomRDKeyFrame key = new CustomRDKeyFrame(frameNum, ident);
                            key.Options = (CustomKeyFrameOptions)bfs.ReadByte();
                            int keyFlags = bfs.ReadByte();
                            key.IsSelected = (keyFlags & 0x01) > 0;
                            bfs.ReadByte();
                            bfs.ReadByte();
                            ((CompLayerPropertyRDIdent)prop).AddKeyFrame(key);
                        }
                    }
                    else
                    {
                        throw new ProjectLoadException("Error loading project :\n\nInvalid layerPropertyValueType encountered");
                    }

                    // The stored bit can only add selection; a property already selected through
                    // its keys stays selected.
                    if (!prop.IsSelected)
                        prop.IsSelected = (propFlags & 0x01) > 0;
                    // A selected property also marks its layer selected.
                    if (prop.IsSelected)
                        layer.IsSelected = true;
                    // IsAnimated is restored only when keys were loaded, so a property without
                    // keys keeps its default.
                    if (numKeyFrames > 0)
                        prop.IsAnimated = (propFlags & 0x02) > 0;
                    // ValueLock is applied only to properties that support a lock.
                    if (prop.HasValueLock)
                        prop.ValueLock = (propFlags & 0x04) > 0;
                    prop.BoundPropertyIgnoreParent = (propFlags & 0x80) > 0;
                    prop.Initializing = false;
                }
            }

            // read audio tracks
            for (int audioIndex = 0; audioIndex < numAudio; audioIndex++)
            {
                // 44 bytes is the audio layer header: 24 name, 4 single bytes, a 4-byte region
                // count and 12 reserved.
                if (fs.Position + 44 > fs.Length)
                    throw new ProjectLoadException("Error loading project :\n\nFile appears to be missing data");

                string audioLayerName = FileHelper.CharArrayToString(bfs.ReadChars(24));
                bfs.ReadByte();         // layerType
                int audioFlags = bfs.ReadByte();
                bfs.ReadByte();         // numProperties
                bfs.ReadByte();         // numContinuityScenes
                int numRegions = bfs.ReadInt32();
                bfs.ReadUInt32();       // reserved
                bfs.ReadUInt32();       // reserved
                bfs.ReadUInt32();       // reserved

                // Like the layers above, this relies on AddAudio appending, so the new layer sits
                // at audioIndex.
                project.AddAudio(audioLayerName, -1);
                AudioLayer audioLayer = project.AudioLayers[audioIndex];
                audioLayer.IsCollapsed = (audioFlags & 0x01) > 0;
                audioLayer.IsSelected = (audioFlags & 0x02) > 0;
                audioLayer.IsMuted = (audioFlags & 0x04) > 0;

                for (int regionNum = 0; regionNum < numRegions; regionNum++)
                {
                    // 284 bytes per region: 256 path, three doubles and 4 flag bytes.
                    if (fs.Position + 284 > fs.Length)
                        throw new ProjectLoadException("Error loading project :\n\nFile appears to be missing data");

                    string audioFilePath = FileHelper.CharArrayToString(bfs.ReadChars(256));
                    double timeOffset = bfs.ReadDouble();
                    double startTime = bfs.ReadDouble();
                    double endTime = bfs.ReadDouble();
                    bfs.ReadByte();         // currently unused
                    int regionFlags = bfs.ReadByte();
                    bfs.ReadByte();         // currently unused
                    bfs.ReadByte();         // currently unused

                    // A region that AddRegion returns already selected stays selected; the stored
                    // bit can only add selection.
                    AudioRegion reg = audioLayer.AddRegion(audioFilePath, timeOffset, startTime, endTime);
                    if (!reg.IsSelected)
                        reg.IsSelected = (regionFlags & 0x01) > 0;
                }
            }

            // restore property bindings and layer parents
            bool ignoreParent;
            // Bindings and parents are resolved only here, once every layer and property exists,
            // so forward references work.
            for (int i = 0; i < layerInfo.Length; i++)
            {
                for (int j = 0; j < layerInfo[i].NumProperties; j++)
                {
                    // A negative value in either index means the property is unbound.
                    if (layerInfo[i].Properties[j].BindingPropIndex.LayerIndex > -1 &&
                        layerInfo[i].Properties[j].BindingPropIndex.PropertyIndex > -1)
                    {
                        // The flag read from the file is reapplied after BoundProperty is set, so
                        // the loaded value wins over whatever the setter leaves.
                        ignoreParent = project.Layers[i].Properties[j].BoundPropertyIgnoreParent;
                        project.Layers[i].Properties[j].BoundProperty = project.GetProperty(layerInfo[i].Properties[j].BindingPropIndex);
                        project.Layers[i].Properties[j].BoundPropertyIgnoreParent = ignoreParent;
                    }
                }
                // ParentLayerIndex is -1 when the stored byte was 0, meaning no parent.
                if (layerInfo[i].ParentLayerIndex > -1)
                    project.Layers[i].ParentLayer = project.Layers[layerInfo[i].ParentLayerIndex];
            }
        }
    }
}
