using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Windows;
using LFSRecord2.Events;
using LFSRecord2.Structures;
using Spark;
using Spark.Packets;
using LFSRecord2.View.Structures;
using LFSRecord2.View;
using Microsoft.Practices.Composite.Presentation.Events;
using LFSRecord2.ViewModel;
using System.Windows.Media.Media3D;
using LFSRecord2.Model.UserActions;
using System.Windows.Input;
using LFSRecord2.Model.Undo;
using LFSRecord2.Misc;
using System.Diagnostics;
using System.Timers;

namespace LFSRecord2.Model
{
    public static class LFSRecordController
    {
        public static string StartupDirectory = "";

        public static LFSState lfsState;
        public static InSim insim;

        public static KeyboardListener KListener = null;
        private static bool _hasFocus = true;

        public static LFSRecordProject project = new LFSRecordProject();
        private static UInt16 SaveFileVersion = 2;

        public static System.Timers.Timer PlaybackTimer = new System.Timers.Timer();
        private static Stopwatch PlaybackStopWatch = new Stopwatch();

        public static int SafeRecordingDelay = 20; //the duration between when the playhead is set and a screenshot is taken
        public static double TimelineIndex = 0;

        private static int _frameIndex = 0;
        public static int FrameIndex
        {
            get
            {
                return _frameIndex;
            }
            set
            {
                _frameIndex = value;
            }
        }
        public static byte MustSyncNextCPP = 0;

        public static PlaybackStates PlaybackState;

        private static ReplayReplyHandleStates _rrHandleState = ReplayReplyHandleStates.Normal;

        public static UndoManager Undo = new UndoManager();

        private static float _frameTime;

        private static double _viewportScale = 1.0;
        public static double ViewportScale
        {
            get
            {
                return _viewportScale;
            }
            set
            {
                _viewportScale = value;
            }
        }

        private static ViewportViews _viewportView = ViewportViews.Top;
        public static ViewportViews ViewportView
        {
            get
            {
                return _viewportView;
            }
            set
            {
                _viewportView = value;
                setViewportMatrix();
            }
        }

        public static Matrix3D ViewTransformMatrix = new Matrix3D();

        private static void setViewportMatrix()
        {
            ViewTransformMatrix = new Matrix3D();
            switch (_viewportView)
            {
                default:
                case ViewportViews.Top:
                    break;
                case ViewportViews.Left:
                    ViewTransformMatrix.Rotate(new Quaternion(new Vector3D(1, 0, 0), 90.0));
                    ViewTransformMatrix.Rotate(new Quaternion(new Vector3D(0, 1, 0), 90.0));
                    break;
                case ViewportViews.Front:
                    ViewTransformMatrix.Rotate(new Quaternion(new Vector3D(1, 0, 0), 90.0));
                    break;
                case ViewportViews.Bottom:
                    ViewTransformMatrix.Rotate(new Quaternion(new Vector3D(1, 0, 0), 180.0));
                    break;
                case ViewportViews.Right:
                    ViewTransformMatrix.Rotate(new Quaternion(new Vector3D(1, 0, 0), 90.0));
                    ViewTransformMatrix.Rotate(new Quaternion(new Vector3D(0, 1, 0), -90.0));
                    break;
                case ViewportViews.Back:
                    ViewTransformMatrix.Rotate(new Quaternion(new Vector3D(0, 1, 0), 180.0));
                    ViewTransformMatrix.Rotate(new Quaternion(new Vector3D(1, 0, 0), -90.0));
                    break;
            }
        }

        public static void setupElements(ReplayErrorCallback replayErrorCallback)
        {
            _replayErrorCallback = replayErrorCallback;

            StartupDirectory = AppDomain.CurrentDomain.BaseDirectory;

            BitmapCache.initialize();

            defaultComposition("New Project");

            lfsState = new LFSState();
        }

        public static void setupListeners()
        {
            ServicesFactory.EventService.GetEvent<WorldCamChangedEvent>().Subscribe(OnCameraChanged);
            ServicesFactory.EventService.GetEvent<FrameIndexChangedEvent>().Subscribe(OnFrameIndexChanged, ThreadOption.UIThread);
            ServicesFactory.EventService.GetEvent<ViewportScaleChangedEvent>().Subscribe(ViewportScaleChangedHandler);
            ServicesFactory.EventService.GetEvent<ViewportViewChangedEvent>().Subscribe(ViewportViewChangedHandler);
            ServicesFactory.EventService.GetEvent<CompLayerPropertyChangedEvent>().Subscribe(CompLayerPropertyChangedHandler);

            PlaybackTimer.Elapsed += OnNextTimerTick;

            Application.Current.Activated += new EventHandler(Current_Activated);
            Application.Current.Deactivated += new EventHandler(Current_Deactivated);
        }

        static void Current_Deactivated(object sender, EventArgs e)
        {
            _hasFocus = false;
        }

        static void Current_Activated(object sender, EventArgs e)
        {
            _hasFocus = true;
        }

        public static void disposeProject()
        {
            PlaybackTimer.Stop();

            PlaybackState = PlaybackStates.Stopped;
            FrameIndex = 0;
            project.deleteAll();
        }

        public static void defaultComposition(string compName, bool defaultLayers = true)
        {
            project.ProjectName = compName;

            if (defaultLayers)
            {
                project.AddLookCamera().IsActiveCamera = true;
            }
            project.SetDefaultValues();

            PlaybackTimer.Stop();
            SetTimerInterval();

            PlaybackState = PlaybackStates.Stopped;

            TimelineIndex = 0.0;
            FrameIndex = 0;

            Undo.Reset();
        }

        public static bool loadProject(string projectFilePath)
        {
            int f, i, j;
            byte bitMask;
            LayerInfoObject[] layerParents;

            FileStream file;
            BinaryReader binFile;

            try
            {
                file = File.OpenRead(projectFilePath);
                binFile = new BinaryReader(file, Encoding.ASCII);
            }
            catch (Exception e)
            {
                MessageBox.Show(Application.Current.MainWindow, "Error loading project :\n\n" + e.Message, "File Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                return false;
            }

            if ((file.Length < 257) || FileHelper.charArrayToString(binFile.ReadChars(10), false) != "LFSRecord")
            {
                MessageBox.Show(Application.Current.MainWindow, "Error loading project :\n\nFile does not appear to be a LFSRecord project file", "File Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                binFile.Close();
                file.Close();
                return false;
            }

            ushort fileVer = binFile.ReadUInt16();
            if (fileVer != SaveFileVersion)
            {
                MessageBox.Show(Application.Current.MainWindow, "Error loading project :\n\nOutdated file version", "File Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                binFile.Close();
                file.Close();
                return false;
            }

            disposeProject();

            defaultComposition(FileHelper.charArrayToString(binFile.ReadChars(32), true), false);

            project.ProjectLength = binFile.ReadDouble();
            project.FPS = binFile.ReadByte();
            binFile.ReadByte();
            binFile.ReadByte();
            binFile.ReadByte();
            project.InSimIP = FileHelper.charArrayToString(binFile.ReadChars(16), false);
            project.InSimPort = binFile.ReadUInt16();
            project.InSimAdminPassword = FileHelper.charArrayToString(binFile.ReadChars(16), false);

            bitMask = binFile.ReadByte();
            project.RecordFullScreenOverride = ((bitMask & 1) > 0);
            project.RecordHide2D = ((bitMask & 2) > 0);

            project.RecordStopHotkey = binFile.ReadByte();
            if (project.RecordStopHotkey == 0) project.RecordStopHotkey = 0x6A;

            byte numLayers = binFile.ReadByte(); //numLayers
            binFile.ReadByte();
            binFile.ReadByte();
            binFile.ReadByte();
            layerParents = new LayerInfoObject[numLayers];

            project.RecordingWidth = binFile.ReadUInt16();
            project.RecordingHeight = binFile.ReadUInt16();

            file.Position = 256;

            for (f = 0; f < numLayers; f++)
            {
                if (file.Position + 36 > file.Length)
                {
                    MessageBox.Show(Application.Current.MainWindow, "Error loading project :\n\nFile appears to be missing data", "File Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                    binFile.Close();
                    file.Close();
                    disposeProject();
                    defaultComposition("New Project", false);
                    return false;
                }

                string layerName = FileHelper.charArrayToString(binFile.ReadChars(24), false);

                CompLayerTypes layerType;

                layerType = (CompLayerTypes)binFile.ReadByte();

                bitMask = binFile.ReadByte();
                byte numProperties = binFile.ReadByte(); //numProperties
                int layerParent = binFile.ReadByte() - 1;

                binFile.ReadUInt32();
                binFile.ReadUInt32();
                binFile.ReadUInt32();
                binFile.ReadUInt32();

                layerParents[f] = new LayerInfoObject(f, -1, layerType, layerName, numProperties, layerParent);

                if (layerType == CompLayerTypes.LookCamera)
                {
                    project.AddLookCamera(layerName);
                }
                else if (layerType == CompLayerTypes.FreeCamera)
                {
                    project.AddFreeCamera(layerName);
                }
                else if (layerType == CompLayerTypes.Null)
                {
                    project.AddNull(layerName);
                }
                else if (layerType == CompLayerTypes.ReplayControl)
                {
                    project.AddReplayControl(layerName);
                }
                else
                {
                    MessageBox.Show(Application.Current.MainWindow, "Error loading project :\n\nInvalid layerType encountered", "File Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                    binFile.Close();
                    file.Close();
                    disposeProject();
                    defaultComposition("New Project", false);
                    return false;
                }

                CompLayerBase curLayer = project.Layers[f];
                curLayer.IsCollapsed = ((bitMask & 1) > 0);
                curLayer.IsSelected = ((bitMask & 2) > 0);
                if (layerType == CompLayerTypes.LookCamera)
                {
                    ((CompLayerLookCamera)curLayer).IsActiveCamera = ((bitMask & 4) > 0);
                }
                else if (layerType == CompLayerTypes.FreeCamera)
                {
                    ((CompLayerFreeCamera)curLayer).IsActiveCamera = ((bitMask & 4) > 0);
                }

                for (i = 0; i < numProperties; i++)
                {
                    if (file.Position + 8 > file.Length)
                    {
                        MessageBox.Show(Application.Current.MainWindow, "Error loading project :\n\nFile appears to be missing data", "File Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                        binFile.Close();
                        file.Close();
                        disposeProject();
                        defaultComposition("New Project", false);
                        return false;
                    }

                    var curProp = curLayer.Properties[i];
                    curProp.Initializing = true;

                    LayerPropertyValueTypes propertyValueType = (LayerPropertyValueTypes)binFile.ReadByte();

                    bitMask = binFile.ReadByte();

                    int numKeyFrames = binFile.ReadUInt16();

                    curProp.HasSelectedKeyFrames = (numKeyFrames > 0);

                    layerParents[f].Properties[i] = new PropertyInfoObject(i, propertyValueType, "");
                    layerParents[f].Properties[i].BindingPropIndex.LayerIndex = binFile.ReadInt16();
                    layerParents[f].Properties[i].BindingPropIndex.PropertyIndex = binFile.ReadSByte();

                    binFile.ReadByte();

                    if (propertyValueType == LayerPropertyValueTypes.Point3D)
                    {
                        if (file.Position + 24 + (numKeyFrames * 104) > file.Length)
                        {
                            MessageBox.Show(Application.Current.MainWindow, "Error loading project :\n\nFile appears to be missing data", "File Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                            binFile.Close();
                            file.Close();
                            disposeProject();
                            defaultComposition("New Project", false);
                            return false;
                        }

                        ((CompLayerPropertyPoint3D)curProp).CurrentXValue = binFile.ReadDouble();
                        ((CompLayerPropertyPoint3D)curProp).CurrentYValue = binFile.ReadDouble();
                        ((CompLayerPropertyPoint3D)curProp).CurrentZValue = binFile.ReadDouble();

                        for (j = 0; j < numKeyFrames; j++)
                        {
                            Point3D tP = new Point3D(binFile.ReadDouble(), binFile.ReadDouble(), binFile.ReadDouble());
                            var frameNum = binFile.ReadInt32();

                            var newKeyFrame = new CustomPoint3DKeyFrame(frameNum, tP);
                            newKeyFrame.ParentProperty = curProp;
                            newKeyFrame.ParentLayer = curLayer;

                            newKeyFrame.EaseInValue = binFile.ReadDouble();
                            newKeyFrame.EaseOutValue = binFile.ReadDouble();

                            newKeyFrame.InterpolationTypeIn = (KeyFrameInterpolationTypes)binFile.ReadByte();
                            newKeyFrame.InterpolationTypeOut = (KeyFrameInterpolationTypes)binFile.ReadByte();
                            newKeyFrame.Options = (CustomKeyFrameOptions)binFile.ReadByte();

                            bitMask = binFile.ReadByte();
                            newKeyFrame.IsSelected = ((bitMask & 1) > 0);

                            if (newKeyFrame.IsSelected)
                            {
                                curProp.IsSelected = true;
                            }

                            newKeyFrame.BezierControlIn = new Point3D(binFile.ReadDouble(), binFile.ReadDouble(), binFile.ReadDouble());
                            newKeyFrame.BezierControlOut = new Point3D(binFile.ReadDouble(), binFile.ReadDouble(), binFile.ReadDouble());

                            binFile.ReadUInt32();
                            binFile.ReadUInt32();


                            ((CompLayerPropertyPoint3D)curProp).AddKeyFrame(newKeyFrame, true);

                        }
                    }
                    else if (propertyValueType == LayerPropertyValueTypes.Double)
                    {
                        if (file.Position + 8 + (numKeyFrames * 40) > file.Length)
                        {
                            MessageBox.Show(Application.Current.MainWindow, "Error loading project :\n\nFile appears to be missing data", "File Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                            binFile.Close();
                            file.Close();
                            disposeProject();
                            defaultComposition("New Project", false);
                            return false;
                        }

                        ((CompLayerPropertyDouble)curProp).CurrentValue = binFile.ReadDouble();

                        for (j = 0; j < numKeyFrames; j++)
                        {
                            double aDouble = binFile.ReadDouble();
                            var frameNum = binFile.ReadInt32();

                            var newKeyFrame = new CustomDoubleKeyFrame(frameNum, aDouble);
                            newKeyFrame.EaseInValue = binFile.ReadDouble();
                            newKeyFrame.EaseOutValue = binFile.ReadDouble();

                            newKeyFrame.InterpolationTypeIn = (KeyFrameInterpolationTypes)binFile.ReadByte();
                            newKeyFrame.InterpolationTypeOut = (KeyFrameInterpolationTypes)binFile.ReadByte();
                            newKeyFrame.Options = (CustomKeyFrameOptions)binFile.ReadByte();

                            bitMask = binFile.ReadByte();
                            newKeyFrame.IsSelected = ((bitMask & 1) > 0);

                            if (newKeyFrame.IsSelected)
                            {
                                curProp.IsSelected = true;
                            }

                            binFile.ReadUInt32();
                            binFile.ReadUInt32();

                            ((CompLayerPropertyDouble)curProp).AddKeyFrame(newKeyFrame, true);
                        }
                    }
                    else if (propertyValueType == LayerPropertyValueTypes.String)
                    {
                        if (file.Position + 8 + (numKeyFrames * 72) > file.Length)
                        {
                            MessageBox.Show(Application.Current.MainWindow, "Error loading project :\n\nFile appears to be missing data", "File Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                            binFile.Close();
                            file.Close();
                            disposeProject();
                            defaultComposition("New Project", false);
                            return false;
                        }

                        ((CompLayerPropertyString)curProp).CurrentValue = FileHelper.charArrayToString(binFile.ReadChars(64), false);

                        for (j = 0; j < numKeyFrames; j++)
                        {
                            string aString = FileHelper.charArrayToString(binFile.ReadChars(64), false);
                            var frameNum = binFile.ReadInt32();

                            var newKeyFrame = new CustomStringKeyFrame(frameNum, aString);
                            newKeyFrame.Options = (CustomKeyFrameOptions)binFile.ReadByte();

                            bitMask = binFile.ReadByte();
                            newKeyFrame.IsSelected = ((bitMask & 1) > 0);

                            binFile.ReadByte();
                            binFile.ReadByte();

                            ((CompLayerPropertyString)curProp).AddKeyFrame(newKeyFrame, true);
                        }
                    }
                    else
                    {
                        MessageBox.Show(Application.Current.MainWindow, "Error loading project :\n\nInvalid layerPropertyValueType encountered", "File Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                        binFile.Close();
                        file.Close();
                        return false;
                    }

                    if (!curProp.IsSelected)
                    {
                        curProp.IsSelected = ((bitMask & 1) > 0);
                    }
                    if (curProp.IsSelected) curLayer.IsSelected = true;
                    if (numKeyFrames > 0) curProp.IsAnimated = ((bitMask & 2) > 0);
                    if (curProp.HasValueLock)
                    {
                        curProp.ValueLock = ((bitMask & 4) > 0);
                    }
                    curProp.BoundPropertyIgnoreParent = ((bitMask & 128) > 0);

                    curProp.Initializing = false;
                }
            }

            bool keepFlag = false;

            for (f = 0; f < layerParents.Length; f++)
            {
                for (i = 0; i < layerParents[f].NumProperties; i++)
                {
                    if (layerParents[f].Properties[i].BindingPropIndex.LayerIndex > -1 && layerParents[f].Properties[i].BindingPropIndex.PropertyIndex > -1)
                    {
                        keepFlag = project.Layers[f].Properties[i].BoundPropertyIgnoreParent;
                        project.Layers[f].Properties[i].BoundProperty = project.GetProperty(layerParents[f].Properties[i].BindingPropIndex);
                        project.Layers[f].Properties[i].BoundPropertyIgnoreParent = keepFlag;
                    }
                }

                if (layerParents[f].ParentLayerIndex > -1)
                {
                    project.Layers[f].ParentLayer = project.Layers[layerParents[f].ParentLayerIndex];
                }
            }

            binFile.Close();
            file.Close();

            project.ProjectFilePath = projectFilePath;

            Undo.Reset();

            //notify the system which frame to be at
            ServicesFactory.EventService.GetEvent<FrameIndexChangedEvent>().Publish(new FrameIndexChangedEventArgs() { Sender = null, NewFrameIndex = 0, UpdateCurrentValues = true });

            return true;
        }

        public static bool saveProject(string projectFilePath)
        {
            int i;
            byte bitMask;

            FileStream file;
            BinaryWriter binFile;

            try
            {
                file = File.OpenWrite(projectFilePath);
                file.SetLength(0L);
                binFile = new BinaryWriter(file, Encoding.ASCII);
            }
            catch (Exception e)
            {
                MessageBox.Show(Application.Current.MainWindow, "Error saving project :\n\n" + e.Message, "File Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                return false;
            }

            string[] splitStringArray = projectFilePath.Split("\\".ToCharArray());
            int splitStringPos = splitStringArray[splitStringArray.Length - 1].LastIndexOf(".");
            project.ProjectName = splitStringArray[splitStringArray.Length - 1].Substring(0, splitStringPos);
            project.ProjectFilePath = projectFilePath;

            char charZero = '\0';

            //Chars[10] + UInt16
            binFile.Write(FileHelper.stringToByteArray("LFSRecord\0"));
            binFile.Write(SaveFileVersion);

            //Chars[32] + Double + Byte + Byte + Byte + Byte + Chars[16] + UInt16 + Chars[16] + Bitmask + HotKey
            binFile.Write(FileHelper.stringToByteArray(project.ProjectName.PadRight(32, charZero)));
            binFile.Write(project.ProjectLength);
            binFile.Write(project.FPS);
            binFile.Write(charZero);
            binFile.Write(charZero);
            binFile.Write(charZero);

            binFile.Write(FileHelper.stringToByteArray(project.InSimIP.PadRight(16, charZero)));
            binFile.Write(project.InSimPort);
            binFile.Write(FileHelper.stringToByteArray(project.InSimAdminPassword.PadRight(16, charZero)));

            bitMask = 0;
            if (project.RecordFullScreenOverride) bitMask += 1;
            if (project.RecordHide2D) bitMask += 2;

            binFile.Write(bitMask);
            binFile.Write(project.RecordStopHotkey);

            //Byte + Byte + Byte + Byte + UInt16 + UInt16 + Chars[156]
            binFile.Write((byte)project.Layers.Count);
            binFile.Write(charZero);
            binFile.Write(charZero);
            binFile.Write(charZero);

            binFile.Write(project.RecordingWidth);
            binFile.Write(project.RecordingHeight);
            for (i = 0; i < 156; i++) binFile.Write(charZero);

            //256 Bytes

            foreach (CompLayerBase curLayer in project.Layers)
            {
                //Chars[24] + Byte + Byte + Byte + Byte + Chars[16]
                binFile.Write(FileHelper.stringToByteArray(curLayer.LayerName.PadRight(24, charZero)));
                binFile.Write((byte)curLayer.LayerType);
                bitMask = 0;
                if (curLayer.IsCollapsed) bitMask += 1;
                if (curLayer.IsSelected) bitMask += 2;
                if (curLayer.LayerType == CompLayerTypes.LookCamera)
                {
                    if (((CompLayerLookCamera)curLayer).IsActiveCamera) bitMask += 4;
                }
                else if (curLayer.LayerType == CompLayerTypes.FreeCamera)
                {
                    if (((CompLayerFreeCamera)curLayer).IsActiveCamera) bitMask += 4;
                }
                binFile.Write(bitMask);
                binFile.Write((byte)curLayer.Properties.Count);
                binFile.Write((byte)(curLayer.HasParentLayer ? curLayer.ParentLayer.LayerIndex + 1 : 0));
                binFile.Write((uint)0);
                binFile.Write((uint)0);
                binFile.Write((uint)0);
                binFile.Write((uint)0);

                //44 Bytes

                foreach (CompLayerPropertyBase curProp in curLayer.Properties)
                {
                    //Byte + Byte + UInt16 + Int16 + SignedByte + Byte
                    binFile.Write((byte)curProp.PropertyValueType);
                    bitMask = 0;
                    if (curProp.IsSelected) bitMask += 1;
                    if (curProp.IsAnimated) bitMask += 2;
                    if (curProp.ValueLock) bitMask += 4;
                    if (curProp.BoundPropertyIgnoreParent) bitMask += 128;
                    binFile.Write(bitMask);
                    binFile.Write((UInt16)curProp.KeyFrames.Count);
                    binFile.Write(curProp.BindingPropertyIndex.LayerIndex);
                    binFile.Write(curProp.BindingPropertyIndex.PropertyIndex);
                    binFile.Write(charZero);

                    //8 Bytes

                    if (curProp.PropertyValueType == LayerPropertyValueTypes.Point3D)
                    {
                        var propPoint3D = ((CompLayerPropertyPoint3D)curProp);
                        
                        //Double + Double + Double
                        binFile.Write(propPoint3D.CurrentXValue);
                        binFile.Write(propPoint3D.CurrentYValue);
                        binFile.Write(propPoint3D.CurrentZValue);

                        //24 Bytes

                        foreach (CustomPoint3DKeyFrame curKeyFrame in curProp.KeyFrames)
                        {
                            //Double + Double + Double + Int32 + Double + Double + Byte + Byte + Byte + Byte + Double + Double + Double + Double + Double + Double + Chars[8]
                            binFile.Write(curKeyFrame.Value.X);
                            binFile.Write(curKeyFrame.Value.Y);
                            binFile.Write(curKeyFrame.Value.Z);
                            binFile.Write(curKeyFrame.FrameNum);
                            binFile.Write(curKeyFrame.EaseInValue);
                            binFile.Write(curKeyFrame.EaseOutValue);
                            binFile.Write((byte)curKeyFrame.InterpolationTypeIn);
                            binFile.Write((byte)curKeyFrame.InterpolationTypeOut);
                            binFile.Write((byte)curKeyFrame.Options);
                            binFile.Write((byte)(curKeyFrame.IsSelected ? 0x1 : 0x0));
                            binFile.Write(curKeyFrame.BezierControlIn.X);
                            binFile.Write(curKeyFrame.BezierControlIn.Y);
                            binFile.Write(curKeyFrame.BezierControlIn.Z);
                            binFile.Write(curKeyFrame.BezierControlOut.X);
                            binFile.Write(curKeyFrame.BezierControlOut.Y);
                            binFile.Write(curKeyFrame.BezierControlOut.Z);
                            binFile.Write((byte)0);
                            binFile.Write((byte)0);
                            binFile.Write((byte)0);
                            binFile.Write((byte)0);
                            binFile.Write((byte)0);
                            binFile.Write((byte)0);
                            binFile.Write((byte)0);
                            binFile.Write((byte)0);
                        }
                    }
                    else if (curProp.PropertyValueType == LayerPropertyValueTypes.Double)
                    {
                        var propDouble = ((CompLayerPropertyDouble)curProp);

                        //Double
                        binFile.Write(propDouble.CurrentValue);

                        foreach (CustomDoubleKeyFrame curKeyFrame in curProp.KeyFrames)
                        {
                            //Double + Int32 + Double + Double + Byte + Byte + Byte + Byte + Chars[8]
                            binFile.Write((double)curKeyFrame.Value);
                            binFile.Write((int)curKeyFrame.FrameNum);
                            binFile.Write((double)curKeyFrame.EaseInValue);
                            binFile.Write((double)curKeyFrame.EaseOutValue);
                            binFile.Write((byte)curKeyFrame.InterpolationTypeIn);
                            binFile.Write((byte)curKeyFrame.InterpolationTypeOut);
                            binFile.Write((byte)curKeyFrame.Options);
                            binFile.Write((byte)(curKeyFrame.IsSelected ? 0x1 : 0x0));
                            binFile.Write(charZero);
                            binFile.Write(charZero);
                            binFile.Write(charZero);
                            binFile.Write(charZero);
                            binFile.Write(charZero);
                            binFile.Write(charZero);
                            binFile.Write(charZero);
                            binFile.Write(charZero);
                        }
                    }
                    else if (curProp.PropertyValueType == LayerPropertyValueTypes.String)
                    {
                        var propString = ((CompLayerPropertyString)curProp);

                        //Chars[64]
                        binFile.Write(FileHelper.stringToByteArray(propString.CurrentValue.PadRight(64, charZero)));

                        foreach (CustomStringKeyFrame curKeyFrame in curProp.KeyFrames)
                        {
                            //Chars[72] = String[64] + Int32 + Byte + Byte + Byte + Byte
                            binFile.Write(FileHelper.stringToByteArray(curKeyFrame.Value.PadRight(64, charZero)));
                            binFile.Write((int)curKeyFrame.FrameNum);
                            binFile.Write((byte)curKeyFrame.Options);
                            binFile.Write((byte)(curKeyFrame.IsSelected ? 0x1 : 0x0));
                            binFile.Write(charZero);
                            binFile.Write(charZero);
                        }
                    }
                }
            }

            binFile.Close();
            file.Close();

            project.Edited = false;

            return true;
        }

        public static bool ExportLFSRecordCustomPath(string filePath)
        {
            try
            {
                PathExport.ExportLFSRecordCustomPath(project, filePath);
            }
            catch (Exception e)
            {
                MessageBox.Show(Application.Current.MainWindow, "Error exporting custom LFSRecord path :\n\n" + e.Message, "File Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                return false;
            }

            return true;
        }

        public static bool ExportAFXPath(ExportAFXDialogDataTemplate exportSettings, string filePath)
        {
            try
            {
                PathExport.ExportAFXPath(project, exportSettings, filePath);
            }
            catch (Exception e)
            {
                MessageBox.Show(Application.Current.MainWindow, "Error exporting AFX JavaScript file :\n\n" + e.Message, "File Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                return false;
            }
            
            return true;
        }
        
        public static void RecordUserAction(UserActionBase action)
        {
            Undo.AddUserAction(action);
        }

        public static void CreateUndoLevel()
        {
            Undo.CommitUserActions();
            project.Edited = true;
        }

        public static void ApplyUndo()
        {
            bool hasUndone = Undo.DoUndo(project);
            if (!hasUndone) return;
            ServicesFactory.EventService.GetEvent<CompLayerPropertyChangedEvent>().Publish(new CompLayerPropertyChangedEventArgs() { Sender = null, PropertyType = "Undo", UpdateCurrentValues = true });
        }

        public static void ApplyRedo()
        {
            bool hasRedone = Undo.DoRedo(project);
            if (!hasRedone) return;
            ServicesFactory.EventService.GetEvent<CompLayerPropertyChangedEvent>().Publish(new CompLayerPropertyChangedEventArgs() { Sender = null, PropertyType = "Redo", UpdateCurrentValues = true } );
        }

        public static void resetInSim()
        {
            if (insim != null)
            {
                insim.Connected -= OnInSimConnect;
                insim.Disconnected -= OnInSimDisconnect;
                insim.InSimError -= OnInSimError;
                insim.Unbind<IS_STA>(OnInSimStateChanged);
                insim.Unbind<IS_ISM>(lfsState.InSimMulti);
                insim.Unbind<IS_CPP>(OnLFSCameraChanged);
                insim.Unbind<IS_SSH>(OnScreenshotConfirm);
                insim.Unbind<IS_RIP>(OnReplayConfirm);
                insim.PacketReceived -= insim_PacketReceived;
            }
            insim = new InSim();
            insim.Connected += OnInSimConnect;
            insim.Disconnected += OnInSimDisconnect;
            insim.InSimError += OnInSimError;
            insim.Bind<IS_STA>(OnInSimStateChanged);
            insim.Bind<IS_ISM>(lfsState.InSimMulti);
            insim.Bind<IS_CPP>(OnLFSCameraChanged);
            insim.Bind<IS_SSH>(OnScreenshotConfirm);
            insim.Bind<IS_RIP>(OnReplayConfirm);
            insim.PacketReceived += insim_PacketReceived;
        }

        public static void connectInSim()
        {
            try
            {
                resetInSim();
                insim.Connect(project.InSimIP, project.InSimPort);
            }
            catch (InSimException e)
            {
                throw e;
            }
        }

        public static void disconnectInSim()
        {
            insim.Disconnect();
            lfsState.Flags = 0;
        }

        public static void OnInSimConnect(object sender, ConnectedEventArgs e)
        {
            insim.Send(new IS_ISI() { IName = "LFSRecord", Admin = project.InSimAdminPassword, Flags = InSimFlags.ISF_MCI, Interval = 0 });

            FreezeLFS(false);

            insim.Send(new IS_TINY() { ReqI = 1, SubT = TinyType.TINY_SST });
            insim.Send(new IS_TINY() { ReqI = 1, SubT = TinyType.TINY_ISM });

            ServicesFactory.EventService.GetEvent<InSimConnectionChangedEvent>().Publish(true);
        }

        public static void OnInSimDisconnect(object sender, DisconnectedEventArgs e)
        {
            ServicesFactory.EventService.GetEvent<InSimConnectionChangedEvent>().Publish(false);
        }

        public static void OnInSimError(object sender, InSimErrorEventArgs e)
        {
        }

        public static void OnInSimStateChanged(IS_STA sta) 
        {
            lfsState.StateInfo(sta);
            if (!lfsState.HasSynced && ((lfsState.Flags & StateFlags.ISS_SHIFTU) > 0))
            {
                insim.Send(new IS_TINY() { ReqI = 1, SubT = TinyType.TINY_SCP });
                lfsState.HasSynced = true;
            }
        }

        public static void OnLFSCameraChanged(IS_CPP cpp)
        {
            LFSCamera lfsCam = new LFSCamera(project.GetActiveCameraType());
            lfsCam.X = cpp.Pos[0] / 65536f;
            lfsCam.Y = cpp.Pos[1] / 65536f;
            lfsCam.Z = cpp.Pos[2] / 65536f;
            lfsCam.Heading = cpp.H / LFSHelper.LFS_DEG_MULT;
            lfsCam.Pitch = cpp.P / LFSHelper.LFS_DEG_MULT;
            lfsCam.Roll = cpp.R / LFSHelper.LFS_DEG_MULT;
            lfsCam.FOV = cpp.FOV;
            if ((MustSyncNextCPP > 0) && (MustSyncNextCPP == cpp.ReqI))
            {
                MustSyncNextCPP = 0;
            }
        }

        static void OnScreenshotConfirm(IS_SSH ssh)
        {
            if (PlaybackState != PlaybackStates.Recording && PlaybackState != PlaybackStates.RecordingReplay) return;
            if (ssh.Error > 0)
            {
                Logger.LogError("Screenshot saving error (" + ssh.Error + ")");
            }
            ServicesFactory.EventService.GetEvent<FrameIndexChangedEvent>().Publish(new FrameIndexChangedEventArgs() { Sender = null, NewFrameIndex = FrameIndex + 1, UpdateCurrentValues = true });
        }
        
        static void OnReplayConfirm(IS_RIP rip)
        {
            _isSeekingReplay = false;
            switch (rip.Error)
            {
                case ReplayError.RIP_DEDICATED:
                case ReplayError.RIP_WRONG_MODE:
                case ReplayError.RIP_NOT_REPLAY:
                case ReplayError.RIP_CORRUPTED:
                case ReplayError.RIP_NOT_FOUND:
                case ReplayError.RIP_UNLOADABLE:
                case ReplayError.RIP_DEST_OOB:
                case ReplayError.RIP_UNKNOWN:
                case ReplayError.RIP_USER:
                case ReplayError.RIP_OOS:
                    if ((_rrHandleState == ReplayReplyHandleStates.GetStatus) || (_rrHandleState == ReplayReplyHandleStates.RecordingMCIData))
                    {
                        _mciRecordReplayErrorCallback(rip.Error);
                        CancelRecordReplayMCI();
                    }
                    else
                    {
                        PauseLFS(true);
                        SetShiftU(true);
                        if (PlaybackState != PlaybackStates.Stopped)
                        {
                            StopPlayback();
                        }
                        _replayErrorCallback(rip.Error);
                        System.Threading.Thread.Sleep(100);
                    }
                    return;
                default:
                    if (_rrHandleState == ReplayReplyHandleStates.GetStatus)
                    {
                        _rrHandleState = ReplayReplyHandleStates.Normal;
                        _replayData.MaxTime = rip.TTime / 100.0;

                        IS_TINY packet = new IS_TINY();
                        packet.ReqI = 1;
                        packet.SubT = TinyType.TINY_SST;
                        insim.Send(packet);

                        //we also gotta catch a new state, just to get the player count
                        insim.Bind<IS_STA>(CollectNumPlayers);
                    }
                    else if (_rrHandleState == ReplayReplyHandleStates.RecordingMCIData)
                    {
                        DoneRecordReplayMCI();
                    }
                    else
                    {
                        if (lfsState.CurrentReplayName != rip.RName)
                        {
                            lfsState.CurrentReplayName = rip.RName;
                            SetShiftU(true);
                            System.Threading.Thread.Sleep(200); //let LFS update the player list
                            var curCam = project.GetActiveCameraAtIndex(FrameIndex);
                            OnCameraChanged(new WorldCamChangedEventArgs() { Sender = null, Cam = curCam });
                            System.Threading.Thread.Sleep(500); //let LFS update the camera
                        }
                        if (rip.Paused == 1)
                        {
                            lfsState.Flags |= StateFlags.ISS_PAUSED;
                            if ((PlaybackState == PlaybackStates.PlayingReplay) || (PlaybackState == PlaybackStates.RecordingReplay))
                            {
                                ContinuePlaybackReplay();
                            }

                        }
                    }
                    break;
            }
        }

        public static void insim_PacketReceived(object sender, PacketEventArgs e)
        {
        }

        public static void SetTimerInterval()
        {
            _frameTime = (1000.0f / project.FPS);
            PlaybackTimer.Interval = 1;
        }

        public static void StartPlayback()
        {
            if ((PlaybackState == PlaybackStates.Playing) || (PlaybackState == PlaybackStates.PlayingReplay)) return;

            SetThreadPriority(true);

            TimelineIndex = FrameIndex * _frameTime;

            if (project.HasReplay() && insim != null && insim.IsConnected)
            {
                PlaybackState = PlaybackStates.PlayingReplay;
                SetReplayPosition(true);
                //Second part of the playback start must occur in OnReplayConfirm, once the replay is properly loaded
            }
            else
            {
                PlaybackState = PlaybackStates.Playing;
                SetTimerInterval();
                PlaybackTimer.Start();
                PlaybackStopWatch.Reset();
                PlaybackStopWatch.Start();
            }
        }

        public static void SetReplayPosition(bool paused)
        {
            ReplayInfo replayInfo = project.GetCurrentReplayInfo();
            if (lfsState.CurrentReplayName != replayInfo.ReplayName.Substring(0, replayInfo.ReplayName.Length - 4))
            {
                paused = true;
                PrepareForDifferentReplay();
            }
            SetReplay(replayInfo.ReplayName, paused, (uint)Math.Round(replayInfo.ReplayOffset * 100.0));
        }

        private static void SetReplay(String replayName, bool paused, uint cTime)
        {
            string ext = replayName.Substring(replayName.Length - 3).ToLowerInvariant();
            replayName = replayName.Substring(0, replayName.Length - 4);
            IS_RIP packet = new IS_RIP() { ReqI = 1, MPR = (byte)((ext == "mpr") ? 1 : 0), Paused = (byte)(paused ? 1 : 0), CTime = cTime, RName = replayName };
            insim.Send(packet);
            _isSeekingReplay = true;
        }

        public static void PrepareForDifferentReplay()
        {
            PlaybackTimer.Stop();

            SetShiftU(false);
            if (((lfsState.Flags & StateFlags.ISS_REPLAY) == 0))
            {
                SetLFSMainMenu();
            }
            FreezeLFS(false);

            System.Threading.Thread.Sleep(100);
        }

        public static void ContinuePlaybackReplay()
        {
            if (insim == null || !insim.IsConnected)
            {
                StopPlayback();
                return;
            }

            PauseLFS(false);
            FreezeLFS(true);

            if (PlaybackState == PlaybackStates.PlayingReplay)
            {
                SetTimerInterval();

                //update timelineindex for the new playback
                TimelineIndex = FrameIndex * _frameTime;

                PlaybackTimer.Start();
                PlaybackStopWatch.Reset();
                PlaybackStopWatch.Start();
            }
            else if (PlaybackState == PlaybackStates.RecordingReplay)
            {
                InSimScreenCapture();
            }
        }

        public static void StopPlayback()
        {
            if (PlaybackState != PlaybackStates.Stopped) SetThreadPriority(false);

            if (KListener != null)
            {
                KListener.KeyDown -= HotKeyDownListener;
                KListener.Dispose();
                KListener = null;
            }

            if (project.RecordHide2D) Set2DDisplay(true);
            if (project.RecordFullScreenOverride) SetFullScreen(false);
            
            if (PlaybackState == PlaybackStates.PlayingReplay || PlaybackState == PlaybackStates.RecordingReplay)
            {
                SetReplayPosition(true);
                FreezeLFS(false);
            }

            if (PlaybackState == PlaybackStates.Stopped)
            {
                ServicesFactory.EventService.GetEvent<FrameIndexChangedEvent>().Publish(new FrameIndexChangedEventArgs() { Sender = null, NewFrameIndex = 0,  UpdateCurrentValues = true, UpdateReplayPosition = true });
                return;
            }

            PlaybackState = PlaybackStates.Stopped;
            PlaybackTimer.Stop();
        }

        public static void StartRecord()
        {
            if (insim == null || !insim.IsConnected)
            {
                MessageBox.Show(Application.Current.MainWindow, "You must be connected to an LFS host in order to record.\n\nRecording is done by screendumping each individual frame inside LFS itself. These screendumps are stored in your LFS/data/shots folder.", "Record error", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }

            if (PlaybackState == PlaybackStates.Playing || PlaybackState == PlaybackStates.PlayingReplay)
            {
                StopPlayback();
            }
            else if (PlaybackState != PlaybackStates.Stopped)
            {
                return;
            }

            KListener = new KeyboardListener();
            KListener.KeyDown += HotKeyDownListener;

            if (project.RecordHide2D) Set2DDisplay(false);
            if (project.RecordFullScreenOverride)
            {
                SetFullScreen(true);
                System.Threading.Thread.Sleep(2000);
            }

            if (project.HasReplay())
            {
                PlaybackState = PlaybackStates.RecordingReplay;
                SetReplayPosition(true);
                //Second part of the record start must occur in OnReplayConfirm, once the replay is properly loaded
            }
            else
            {
                PlaybackState = PlaybackStates.Recording;
                InSimScreenCapture();
            }
        }

        public static void InSimScreenCapture()
        {
            if (((PlaybackState != PlaybackStates.Recording) && (PlaybackState != PlaybackStates.RecordingReplay)) || insim == null || !insim.IsConnected) return;
            IS_SSH packet = new IS_SSH();
            packet.ReqI = 1;
            packet.BMP = project.ProjectName + "_" + FrameIndex;
            if (SafeRecordingDelay > 0) System.Threading.Thread.Sleep(SafeRecordingDelay);
            insim.Send(packet);
            if ((double)FrameIndex / (double)project.FPS >= (double)project.ProjectLength)
            {
                PlaybackState = PlaybackStates.Stopped;
            }
        }
        
        public static void OnNextTimerTick(object sender, ElapsedEventArgs e)
        {
            if ((double)FrameIndex / (double)project.FPS >= (double)project.ProjectLength)
            {
                StopPlayback();
                return;
            }

            int oldFrame = FrameIndex;
            _elapsedMilliseconds += PlaybackStopWatch.ElapsedMilliseconds;
            TimelineIndex += PlaybackStopWatch.ElapsedMilliseconds;
            FrameIndex = (int)((double)TimelineIndex / (double)_frameTime);
            PlaybackStopWatch.Reset();
            PlaybackStopWatch.Start();

            if (FrameIndex > oldFrame)
            {
                ServicesFactory.EventService.GetEvent<FrameIndexChangedEvent>().Publish(new FrameIndexChangedEventArgs() { Sender = null, NewFrameIndex = FrameIndex, ElapsedTime = _elapsedMilliseconds, UpdateCurrentValues = true});
                _elapsedMilliseconds = 0.0;
            }
        }
        
        public static void PauseLFS(bool pause)
        {
            if (insim == null || !insim.IsConnected) return;
            if (pause)
            {
                if ((lfsState.Flags & StateFlags.ISS_PAUSED) == 0)
                {
                    IS_MST packet = new IS_MST() { Msg = "/press p" };
                    insim.Send(packet);
                }
            }
            else
            {
                if ((lfsState.Flags & StateFlags.ISS_PAUSED) > 0)
                {
                    IS_MST packet = new IS_MST() { Msg = "/press p" };
                    insim.Send(packet);
                }
            }
        }

        public static void FreezeLFS(bool freeze)
        {
            if (insim == null || !insim.IsConnected) return;
            int freezeInt = (freeze ? 1 : 0);
            IS_SMALL packet = new IS_SMALL() { SubT = SmallType.SMALL_TMS, UVal = (uint)freezeInt };
            insim.Send(packet);
        }

        public static void SetShiftU(bool shiftU)
        {
            lfsState.ShiftUInternal = shiftU;
            if (shiftU)
            {
                if ((lfsState.Flags & StateFlags.ISS_SHIFTU) == 0)
                {
                    IS_MST packet = new IS_MST() { Msg = "/shift u" };
                    insim.Send(packet);
                }
            }
            else
            {
                if ((lfsState.Flags & StateFlags.ISS_SHIFTU) > 0)
                {
                    IS_SCH packet = new IS_SCH() { CharB = 27 };
                    insim.Send(packet);
                }
            }
        }

        public static void SetFullScreen(bool fullScreen)
        {
            if (insim == null || !insim.IsConnected) return;
            IS_MOD packet;
            if (fullScreen)
            {
                packet = new IS_MOD() { Width = project.RecordingWidth, Height = project.RecordingHeight };
            }
            else
            {
                packet = new IS_MOD() { Width = 0, Height = 0 };
            }
            insim.Send(packet);
        }

        public static void Set2DDisplay(bool display)
        {
            if (insim == null || !insim.IsConnected) return;
            IS_SFP packet;
            if (display)
            {
                packet = new IS_SFP() { Flag = StateFlags.ISS_SHOW_2D, OffOn = 1 };
            }
            else
            {
                packet = new IS_SFP() { Flag = StateFlags.ISS_SHOW_2D, OffOn = 0 };
            }
            insim.Send(packet);
        }

        public static void SetLFSMainMenu()
        {
            if (insim == null || !insim.IsConnected) return;
            IS_MST packet = new IS_MST() { Msg = "/entry" };
            insim.Send(packet);
        }

        public static void SetThreadPriority(bool prior)
        {
            if (prior)
            {
                if (Environment.ProcessorCount > 1)
                {
                    Process.GetCurrentProcess().ProcessorAffinity = new IntPtr(2); //second core works a bit better than the first for screenshot delays
                }
                Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.High;
                System.Threading.Thread.CurrentThread.Priority = System.Threading.ThreadPriority.Highest;
            }
            else
            {
                //sets process affinity to every available processor
                if (Environment.ProcessorCount > 1)
                {
                    Process.GetCurrentProcess().ProcessorAffinity = new IntPtr((long)(Math.Pow(2, Environment.ProcessorCount) - 1));
                }
                Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.Normal;
                System.Threading.Thread.CurrentThread.Priority = System.Threading.ThreadPriority.Normal;
            }
        }

        public static void OnCameraChanged(WorldCamChangedEventArgs e)
        {
            if (insim != null && insim.IsConnected && e.Cam != null && ((lfsState.Flags & StateFlags.ISS_FRONT_END) == 0))
            {
                IS_CPP packet = new IS_CPP();
                packet.Flags = (lfsState.ShiftUInternal ? StateFlags.ISS_SHIFTU : default(StateFlags));
                packet.Pos[0] = (int)(e.Cam.X * 65536);
                packet.Pos[1] = (int)(-e.Cam.Y * 65536);
                packet.Pos[2] = (int)(e.Cam.Z * 65536);
                packet.H = (ushort)(-e.Cam.Heading * LFSHelper.LFS_DEG_MULT);
                packet.P = (ushort)(e.Cam.Pitch * LFSHelper.LFS_DEG_MULT);
                packet.R = (ushort)(e.Cam.Roll * LFSHelper.LFS_DEG_MULT);
                packet.FOV = (float)e.Cam.FOV;
                insim.Send(packet);
            }
        }

        private static bool _isSeekingReplay = false;
        private static double _elapsedMilliseconds = 0.0;

        public static void OnFrameIndexChanged(FrameIndexChangedEventArgs e)
        {
            FrameIndex = e.NewFrameIndex;
            if (e.Sender != null)
            {
                if (PlaybackState == PlaybackStates.Recording || PlaybackState == PlaybackStates.RecordingReplay)
                {
                    StopPlayback();
                }
                else if (PlaybackState == PlaybackStates.Playing)
                {
                    TimelineIndex = FrameIndex * _frameTime;
                }
            }

            if ((PlaybackState == PlaybackStates.Stopped) && e.UpdateReplayPosition && insim != null && insim.IsConnected && project.HasReplay())
            {
                SetReplayPosition(true);
            }

            if (e.UpdateCurrentValues)
            {
                project.SetCurrentValues(FrameIndex);
            }
            project.SetKeyWalkerToggles();

            LFSCamera lfsCam = project.GetActiveCameraAtIndex(FrameIndex);

            if (lfsCam == null) return;
            ServicesFactory.EventService.GetEvent<WorldCamChangedEvent>().Publish(new WorldCamChangedEventArgs() { Sender = null, Cam = lfsCam });

            if (PlaybackState == PlaybackStates.PlayingReplay)
            {
                if (!_isSeekingReplay)
                {
                    SetReplayPosition(false);
                }
            }
            else if (PlaybackState == PlaybackStates.RecordingReplay)
            {
                SetReplayPosition(true);
            }
            else if (PlaybackState == PlaybackStates.Recording)
            {
                InSimScreenCapture();
            }
        }

        public static void CompLayerPropertyChangedHandler(CompLayerPropertyChangedEventArgs e)
        {
            if (e.UpdateCurrentValues)
            {
                project.SetCurrentValues(FrameIndex);
            }

            LFSCamera lfsCam = project.GetActiveCameraAtIndex(FrameIndex);

            if (lfsCam == null) return;
            ServicesFactory.EventService.GetEvent<WorldCamChangedEvent>().Publish(new WorldCamChangedEventArgs() { Sender = null, Cam = lfsCam });
        }

        public static void ViewportScaleChangedHandler(double scale)
        {
            ViewportScale = scale;
        }

        public static void ViewportViewChangedHandler(ViewportViewChangedEventArgs e)
        {
            ViewportView = e.View;
        }

        private static void HotKeyDownListener(object sender, RawKeyEventArgs e)
        {
            if (_hasFocus) return;
            if (e.VKCode == project.RecordStopHotkey || e.Key == Key.Escape)
            {
                StopPlayback();
            }
        }

        private static ReplayErrorCallback _replayErrorCallback;
        private static LFSReplayMCIRecordCallback _doneRecordReplayMCICallback;
        private static LFSReplayMCIRecordProgressCallback _recordReplayProgressCallback;
        private static LFSReplayPlayersCollectionCallback _playersCollectionCompleteCallback;
        private static LFSReplayMCIRecordErrorCallback _mciRecordReplayErrorCallback;

        /*timeOffset is the MCI packet start time offset in seconds*/
        public static void RetrieveAllPlayersFromReplay(string replayName, double timeOffset, LFSReplayPlayersCollectionCallback playersCollectionCompleteCallback, LFSReplayMCIRecordErrorCallback mciRecordReplayErrorCallback)
        {
            _replayData = new LFSReplayData(replayName);
            _playersCollectionCompleteCallback = playersCollectionCompleteCallback;
            _mciRecordReplayErrorCallback = mciRecordReplayErrorCallback;
            _rrHandleState = ReplayReplyHandleStates.GetStatus;
            PrepareForDifferentReplay();
            SetReplay(replayName, true, (uint)Math.Round(timeOffset * 100.0));
        }
        private static LFSReplayData _replayData;
        public static void CollectNumPlayers(IS_STA sta)
        {
            _replayData.NumPlayers = sta.NumP;
            _replayData.PlayerData = new LFSReplayPlayerData[sta.NumP];
            insim.Unbind<IS_STA>(CollectNumPlayers);
            insim.Bind<IS_NPL>(CollectPlayer);
            //re-do the IS_TINY packet (we're just retrieving the iInSim players list)
            IS_TINY packet = new IS_TINY();
            packet.ReqI = 1;
            packet.SubT = TinyType.TINY_NPL;
            insim.Send(packet);
        }
        public static void FinishRetrieveAllPlayersFromReplay()
        {
            _playersCollectionCompleteCallback(_replayData);
            _playersCollectionCompleteCallback = null;
            insim.Unbind<IS_NPL>(CollectPlayer);
        }
        public static void CollectPlayer(IS_NPL npl)
        {
            _replayData.PlayerData[_replayData.CurPlayer] = new LFSReplayPlayerData() { PlayerName = npl.PName, PLID = npl.PLID };
            _replayData.CurPlayer++;
            if (_replayData.CurPlayer == _replayData.NumPlayers)
            {
                FinishRetrieveAllPlayersFromReplay();
            }
        }

        public static void StartRecordReplayMCI(LFSReplayData replayData, LFSReplayMCIRecordCallback doneRecordReplayMCICallback, LFSReplayMCIRecordProgressCallback recordReplayProgressCallback)
        {
            _replayData = replayData;
            _recordReplayProgressCallback = recordReplayProgressCallback;
            _doneRecordReplayMCICallback = doneRecordReplayMCICallback;
            _rrHandleState = ReplayReplyHandleStates.RecordingMCIData;
            IS_SMALL msg = new IS_SMALL() { SubT = SmallType.SMALL_NLI, UVal = (uint)50 };
            insim.Send(msg);
            insim.Bind<IS_MCI>(CollectMCIData);
            IS_TINY packet = new IS_TINY() { ReqI = 1, SubT = TinyType.TINY_MCI };
            insim.Send(packet);
            SetReplay(replayData.ReplayName, true, (uint)Math.Round(_replayData.EndTime * 100.0));
            //REPLAY IS ALREADY ON END TIME - REPLAY IS ALWAYS PAUSED
        }
        public static void CancelRecordReplayMCI()
        {
            PauseLFS(true);
            IS_SMALL msg = new IS_SMALL() { SubT = SmallType.SMALL_NLI, UVal = 0 };
            insim.Send(msg);
            insim.Unbind<IS_MCI>(CollectMCIData);
            _rrHandleState = ReplayReplyHandleStates.Normal;
            _doneRecordReplayMCICallback = null;
            _recordReplayProgressCallback = null;
            _replayData = null;
        }
        public static void DoneRecordReplayMCI()
        {
            IS_SMALL msg = new IS_SMALL() { SubT = SmallType.SMALL_NLI, UVal = 0 };
            insim.Send(msg);
            insim.Unbind<IS_MCI>(CollectMCIData);
            _rrHandleState = ReplayReplyHandleStates.Normal;
            System.Threading.Thread.Sleep(200); //because MCI stops slightly before the end of the actual replay. this is so that we avoid the R_LAST_MOMENT type of error
            _doneRecordReplayMCICallback(_replayData);
            _doneRecordReplayMCICallback = null;
            _recordReplayProgressCallback = null;
            _mciRecordReplayErrorCallback = null;
            _replayData = null;
        }
        private static void CollectMCIData(IS_MCI mci)
        {
            double totalTicks = _replayData.Duration * 20.0;
            for (int i = 0; i < mci.NumC; i++)
            {
                for (int i2 = 0; i2 < _replayData.NumPlayers; i2++)
                {
                    if (_replayData.PlayerData[i2].PLID == mci.CompCars[i].PLID)
                    {
                        int curTick = _replayData.PlayerData[i2].MCIPackets.Count;
                        if ((i2 == 0) && ((curTick % 10) == 0))
                        {
                            _recordReplayProgressCallback(curTick / totalTicks);
                        }
                        _replayData.PlayerData[i2].MCIPackets.Add(mci.CompCars[i]);
                        break;
                    }
                }
            }
        }
    }
}
