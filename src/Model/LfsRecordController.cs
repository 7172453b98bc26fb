/*
 * Links a camera-animation project to a running LFS instance over InSim: it loads and saves
 * project files, keeps undo history, viewport orientation and playback state in static fields, and
 * turns frame changes into camera packets, replay seeks and screenshot requests. Normal playback
 * runs off a 1 ms timer whose ticks turn stopwatch time into a frame index and publish
 * FrameIndexChangedEvent. OnFrameIndexChanged evaluates the project at that frame and republishes
 * the active camera, which OnCameraChanged sends to LFS as IS_CPP. Recording instead moves forward
 * one frame for each IS_SSH screenshot confirmation. With a replay, starting playback or recording
 * first seeks the replay paused, and OnReplayConfirm resumes it. setupElements must run before
 * setupListeners and before InSim or project calls, because they use LfsState, Mixer and the
 * project.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Windows;
using LFSRecord2.Events;
using LFSRecord2.Structures;
using InSimDotNet;
using InSimDotNet.Packets;
using Microsoft.Practices.Composite.Presentation.Events;
using System.Windows.Media.Media3D;
using LFSRecord2.Model.UserActions;
using System.Windows.Input;
using LFSRecord2.Model.Undo;
using LFSRecord2.Misc;
using System.Diagnostics;
using System.Timers;
using LFSRecord2.Model.ProjectStorage;
using LFSRecord2.Model.Sound;

namespace LFSRecord2.Model
{
    /// <summary>
    /// All state is static and shared between the UI thread, the thread-pool threads that run
    /// PlaybackTimer ticks, and the InSim callbacks.
    /// </summary>
    public static class LfsRecordController
    {
        public static string StartupDirectory = "";

        /// <summary>
        /// Created in setupElements; resetInSim binds its handlers, so it must exist before any
        /// InSim connection is made.
        /// </summary>
        public static LfsState LfsState { get; private set; }
        public static InSim insim;

        public static AudioMixer Mixer;

        public static KeyboardListener KListener = null;
        private static bool _hasFocus = true;

        public static LfsRecordProject project = new LfsRecordProject();

        /// <summary>
        /// Ticks every millisecond once SetTimerInterval has run; OnNextTimerTick works out the
        /// frame from the stopwatch, not from the tick count.
        /// </summary>
        public static System.Timers.Timer PlaybackTimer = new System.Timers.Timer();
        private static Stopwatch PlaybackStopWatch = new Stopwatch();

        public static int SafeRecordingDelay = 20; //the duration between when the playhead is set and a screenshot is taken
        /// <summary>
        /// Playback position in milliseconds; the frame index is TimelineIndex divided by
        /// _frameTime, rounded down.
        /// </summary>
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
        /// <summary>
        /// Holds a nonzero request id while a reply IS_CPP is awaited; OnLFSCameraChanged clears it
        /// when a packet with that ReqI arrives.
        /// </summary>
        public static byte MustSyncNextCPP = 0;

        public static PlaybackStates PlaybackState;

        public static UndoManager Undo = new UndoManager();

        /// <summary>
        /// Milliseconds per frame, worked out from project.FPS in SetTimerInterval; for example 25
        /// FPS gives 40.
        /// </summary>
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
                // Rebuilds the matrix on every assignment, so ViewTransformMatrix always matches
                // the chosen view.
                setViewportMatrix();
            }
        }

        public static Matrix3D ViewTransformMatrix = new Matrix3D();

        /// <summary>
        /// Starts from the identity matrix, which Top keeps unchanged; each other view applies one
        /// or two quaternion rotations about the X and Y axes. The rotations in a case are applied
        /// in the order listed, and swapping them gives a different orientation.
        /// </summary>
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

        /// <summary>
        /// Order matters: defaultComposition calls SetTimerInterval, which reads project.FPS, and
        /// LfsState and Mixer are created only after it, so nothing in that call may touch them.
        /// </summary>
        public static void setupElements(ReplayErrorCallback replayErrorCallback)
        {
            _replayErrorCallback = replayErrorCallback;

            StartupDirectory = AppDomain.CurrentDomain.BaseDirectory;

            BitmapCache.initialize();

            defaultComposition("New Project");

            LfsState = new LfsState();

            Mixer = new AudioMixer();
        }

        public static void setupListeners()
        {
            ServicesFactory.EventService.GetEvent<WorldCamChangedEvent>().Subscribe(OnCameraChanged);
            // Frame changes are handled on the UI thread, even when they are published from timer
            // or InSim threads.
            ServicesFactory.EventService.GetEvent<FrameIndexChangedEvent>().Subscribe(OnFrameIndexChanged, ThreadOption.UIThread);
            ServicesFactory.EventService.GetEvent<ViewportScaleChangedEvent>().Subscribe(ViewportScaleChangedHandler);
            ServicesFactory.EventService.GetEvent<ViewportViewChangedEvent>().Subscribe(ViewportViewChangedHandler);
            ServicesFactory.EventService.GetEvent<CompLayerPropertyChangedEvent>().Subscribe(CompLayerPropertyChangedHandler);

            // System.Timers.Timer raises Elapsed on thread-pool threads, so OnNextTimerTick runs
            // off the UI thread.
            PlaybackTimer.Elapsed += OnNextTimerTick;

            // Focus tracking lets HotKeyDownListener react only while the application is in the
            // background.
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

        /// <summary>
        /// Stops the timer and the mixer before clearing layers, so no tick or audio callback runs
        /// against a half-deleted project. Needs Mixer, so it only works after setupElements.
        /// </summary>
        public static void disposeProject()
        {
            PlaybackTimer.Stop();

            Mixer.StopPlayback();

            PlaybackState = PlaybackStates.Stopped;
            FrameIndex = 0;
            project.DeleteAll();
        }

        /// <summary>
        /// When defaultLayers is true, a look camera is added and made active. loadProject passes
        /// false, because the stored layers are loaded afterwards. Also stops playback, resets the
        /// timeline to frame 0 and clears undo history.
        /// </summary>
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

        /// <summary>
        /// The header is read in this order: at least 128 bytes in total, a 10-char signature, a
        /// ushort version (2 or 3 are accepted), then a 22-char project name. The current project
        /// is cleared only after these checks pass, so a rejected file leaves the open project
        /// untouched.
        /// </summary>
        public static bool loadProject(string projectFilePath)
        {
            FileStream file;
            BinaryReader binFile;

            try
            {
                file = File.OpenRead(projectFilePath);
                binFile = new BinaryReader(file, Encoding.GetEncoding(28591)); //Latin-1: the project files store their text one byte per char (FileHelper.StringToByteArray)
            }
            catch (Exception e)
            {
                MessageBox.Show(Application.Current.MainWindow, "Error loading project :\n\n" + e.Message, "File Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                return false;
            }

            if ((file.Length < 128) || FileHelper.CharArrayToString(binFile.ReadChars(10), false) != "LFSRecord")
            {
                MessageBox.Show(Application.Current.MainWindow, "Error loading project :\n\nFile does not appear to be a LFSRecord project file", "File Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                binFile.Close();
                file.Close();
                return false;
            }

            ushort fileVer = binFile.ReadUInt16();
            if (fileVer != 2 && fileVer != 3)
            {
                MessageBox.Show(Application.Current.MainWindow, "Error loading project :\n\nOutdated file version", "File Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                binFile.Close();
                file.Close();
                return false;
            }

            // Clears the old project before the name is applied and the layers are read, so loaded
            // layers are not mixed with existing ones.
            disposeProject();

            defaultComposition(FileHelper.CharArrayToString(binFile.ReadChars(22), true), false);

            try
            {
                if (fileVer == 2)
                {
                    // Version 2 and version 3 files go through separate readers, but saveProject
                    // always writes version 3.
                    ProjectStorageV2.Load(project, file, binFile);
                }
                else
                {
                    ProjectStorageV3.Load(project, file, binFile);
                }
            }
            catch (ProjectLoadException e)
            {
                MessageBox.Show(Application.Current.MainWindow, e.Message, "File Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                binFile.Close();
                file.Close();
                disposeProject();
                defaultComposition("New Project", false);
                return false;
            }

            binFile.Close();
            file.Close();

            project.ProjectFilePath = projectFilePath;

            Undo.Reset();

            //notify the system which frame to be at
            ServicesFactory.EventService.GetEvent<FrameIndexChangedEvent>().Publish(new FrameIndexChangedEventArgs() { Sender = null, NewFrameIndex = 0, UpdateCurrentValues = true });

            return true;
        }

        /// <summary>
        /// The project name is taken from the file name. For example, "C:\proj\race.lfsr" is split
        /// on backslashes into "race.lfsr"; the last "." is at index 4, so the name becomes "race".
        /// </summary>
        public static bool saveProject(string projectFilePath)
        {
            FileStream file;
            BinaryWriter binFile;

            try
            {
                file = File.OpenWrite(projectFilePath);
                // File.OpenWrite does not truncate an existing file, so without this a shorter
                // save would leave old bytes at the end.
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

            ProjectStorageV3.Save(project, file, binFile);

            binFile.Close();
            file.Close();

            project.Edited = false;

            return true;
        }

        /// <param name="flag">set by the look camera view for a key it adds while dragging; not used</param>
        public static void RecordUserAction(UserActionBase action, bool flag = false)
        {
            // Actions pile up in the undo manager until CreateUndoLevel commits them together as
            // one undoable step.
            Undo.AddUserAction(action);
        }

        public static void CreateUndoLevel()
        {
            // Commits every action recorded since the last level as a single step and marks the
            // project as having unsaved changes.
            Undo.CommitUserActions();
            project.Edited = true;
        }

        public static void ApplyUndo()
        {
            // Nothing is published when there was nothing to undo. Otherwise the change event
            // makes CompLayerPropertyChangedHandler re-evaluate the current frame and resend the
            // camera.
            bool hasUndone = Undo.DoUndo();
            if (!hasUndone) return;
            ServicesFactory.EventService.GetEvent<CompLayerPropertyChangedEvent>().Publish(new CompLayerPropertyChangedEventArgs() { Sender = null, PropertyType = "Undo", UpdateCurrentValues = true });
        }

        public static void ApplyRedo()
        {
            bool hasRedone = Undo.DoRedo();
            if (!hasRedone) return;
            ServicesFactory.EventService.GetEvent<CompLayerPropertyChangedEvent>().Publish(new CompLayerPropertyChangedEventArgs() { Sender = null, PropertyType = "Redo", UpdateCurrentValues = true } );
        }

        /// <summary>
        /// Detaches every handler from the previous InSim instance before replacing it, so the old
        /// object can no longer call into the controller. Bind and Unbind must name the same
        /// handlers.
        /// </summary>
        public static void resetInSim()
        {
            if (insim != null)
            {
                insim.Connected -= OnInSimConnect;
                insim.Disconnected -= OnInSimDisconnect;
                insim.InSimError -= OnInSimError;
                insim.Unbind<IS_VER>(LfsState.InSimVer);
                insim.Unbind<IS_STA>(OnInSimStateChanged);
                insim.Unbind<IS_ISM>(LfsState.InSimMulti);
                insim.Unbind<IS_CPP>(OnLFSCameraChanged);
                insim.Unbind<IS_SSH>(OnScreenshotConfirm);
                insim.Unbind<IS_RIP>(OnReplayConfirm);
                insim.PacketReceived -= insim_PacketReceived;
            }
            insim = new InSim();
            insim.Connected += OnInSimConnect;
            insim.Disconnected += OnInSimDisconnect;
            insim.InSimError += OnInSimError;
            insim.Bind<IS_VER>(LfsState.InSimVer);
            insim.Bind<IS_STA>(OnInSimStateChanged);
            insim.Bind<IS_ISM>(LfsState.InSimMulti);
            insim.Bind<IS_CPP>(OnLFSCameraChanged);
            insim.Bind<IS_SSH>(OnScreenshotConfirm);
            insim.Bind<IS_RIP>(OnReplayConfirm);
            insim.PacketReceived += insim_PacketReceived;
        }

        public static void connectInSim()
        {
            // A new InSim object is created for every connection attempt, using the address and
            // port stored in the project.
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
            // Clearing the flags afterwards makes every ISS_* check in this class treat LFS as
            // being in no particular state.
            if (insim == null) return;
            insim.Disconnect();
            LfsState.Flags = 0;
        }

        public static void OnInSimConnect(object sender, ConnectedEventArgs e)
        {
            // Registers with LFS, asking for MCI updates with Interval 0, and passes the admin
            // password from the project.
            insim.Send(new IS_ISI() { ReqI = 1, IName = "LFSRecord", Admin = project.InSimAdminPassword, Flags = InSimFlags.ISF_MCI, Interval = 0 });

            // Clears any time freeze left from an earlier session before syncing.
            FreezeLFS(false);

            // TINY_SST asks for an IS_STA (handled in OnInSimStateChanged) and TINY_ISM asks for
            // an IS_ISM (handled by LfsState.InSimMulti), so the local state matches LFS right
            // after connecting.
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

        /// <summary>
        /// Copies the reported state into LfsState. The first time shift-U mode is seen while not
        /// yet synced, it sends TINY_SCP so LFS replies with its current camera as IS_CPP.
        /// </summary>
        public static void OnInSimStateChanged(InSim insim, IS_STA sta) 
        {
            LfsState.StateInfo(insim, sta);
            if (!LfsState.HasSynced && ((LfsState.Flags & StateFlags.ISS_SHIFTU) > 0))
            {
                insim.Send(new IS_TINY() { ReqI = 1, SubT = TinyType.TINY_SCP });
                LfsState.HasSynced = true;
            }
        }

        /// <summary>
        /// Positions arrive as fixed-point integers and are divided by 65536; angles are divided by
        /// LfsHelper.LfsDegMult, the same factor OnCameraChanged multiplies by when sending.
        /// </summary>
        public static void OnLFSCameraChanged(InSim insim, IS_CPP cpp)
        {
            LfsCamera lfsCam = new LfsCamera(project.GetActiveCameraType());
            lfsCam.PosX = cpp.Pos[0] / 65536f;
            lfsCam.PosY = cpp.Pos[1] / 65536f;
            lfsCam.PosZ = cpp.Pos[2] / 65536f;
            lfsCam.Heading = cpp.H / LfsHelper.LfsDegMult;
            lfsCam.Pitch = cpp.P / LfsHelper.LfsDegMult;
            lfsCam.Roll = cpp.R / LfsHelper.LfsDegMult;
            lfsCam.FOV = cpp.FOV;
            if ((MustSyncNextCPP > 0) && (MustSyncNextCPP == cpp.ReqI))
            {
                MustSyncNextCPP = 0;
            }
        }

        /// <summary>
        /// Each confirmation during recording moves to the next frame, even if saving failed; the
        /// error is only logged. OnFrameIndexChanged then evaluates that frame and starts the next
        /// capture or replay seek, which keeps the recording loop running one shot at a time.
        /// </summary>
        static void OnScreenshotConfirm(InSim insim, IS_SSH ssh)
        {
            if (PlaybackState != PlaybackStates.Recording && PlaybackState != PlaybackStates.RecordingReplay) return;
            if (ssh.Error > 0)
            {
                Logger.LogError("Screenshot saving error (" + ssh.Error + ")");
            }
            ServicesFactory.EventService.GetEvent<FrameIndexChangedEvent>().Publish(new FrameIndexChangedEventArgs() { Sender = null, NewFrameIndex = FrameIndex + 1, UpdateCurrentValues = true });
        }
        
        static void OnReplayConfirm(InSim insim, IS_RIP rip)
        {
            // _isSeekingReplay is cleared here, so OnFrameIndexChanged can send the next playback
            // seek only after this reply has arrived.
            if (!_isSeekingReplay) return; //not a reply to our own request (e.g. a replay data import)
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
                    // On any replay error, LFS is paused and switched to shift-U mode, playback is
                    // stopped if it was running, and the UI is told through the callback set in
                    // setupElements.
                    PauseLFS(true);
                    SetShiftU(true);
                    if (PlaybackState != PlaybackStates.Stopped)
                    {
                        StopPlayback();
                    }
                    _replayErrorCallback(rip.Error);
                    System.Threading.Thread.Sleep(100);
                    return;
                default:
                    // The stored replay name has no extension, matching the one SetReplayPosition
                    // compares against. A new replay gets shift-U set and the current frame's
                    // camera resent, with waits so LFS can settle between steps.
                    if (LfsState.CurrentReplayName != rip.RName)
                    {
                        LfsState.CurrentReplayName = rip.RName;
                        SetShiftU(true);
                        System.Threading.Thread.Sleep(200); //let LFS update the player list
                        var curCam = project.GetActiveCameraAtIndex(FrameIndex);
                        OnCameraChanged(new WorldCamChangedEventArgs() { Sender = null, Cam = curCam });
                        System.Threading.Thread.Sleep(500); //let LFS update the camera
                    }
                    // Only a paused reply resumes playback or recording. The seeks sent on each
                    // frame during replay playback are unpaused, so their replies do not restart
                    // the timer.
                    if (rip.Paused)
                    {
                        // The flag is set locally so that the PauseLFS(false) call inside
                        // ContinuePlaybackReplay sees LFS as paused and sends the toggle.
                        LfsState.Flags |= StateFlags.ISS_PAUSED;
                        if ((PlaybackState == PlaybackStates.PlayingReplay) || (PlaybackState == PlaybackStates.RecordingReplay))
                        {
                            ContinuePlaybackReplay();
                        }

                    }
                    break;
            }
        }

        public static void insim_PacketReceived(object sender, PacketEventArgs e)
        {
        }

        /// <summary>
        /// The timer interval is fixed at 1 ms whatever the FPS; only _frameTime changes. For
        /// example, 30 FPS gives 33.33 ms per frame.
        /// </summary>
        public static void SetTimerInterval()
        {
            _frameTime = (1000.0f / project.FPS);
            PlaybackTimer.Interval = 1;
        }

        public static void StartPlayback()
        {
            // Calling this while already playing does nothing. Calling it while recording switches
            // the state to playback.
            if ((PlaybackState == PlaybackStates.Playing) || (PlaybackState == PlaybackStates.PlayingReplay)) return;

            SetThreadPriority(true);

            // With a replay and a live connection, only the paused seek is sent here;
            // OnReplayConfirm later calls ContinuePlaybackReplay, which starts the timer.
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
                // Playback continues from the current frame: for example, frame 50 at 40 ms per
                // frame gives a TimelineIndex of 2000 ms.
                TimelineIndex = FrameIndex * _frameTime;
                PlaybackTimer.Start();
                PlaybackStopWatch.Reset();
                PlaybackStopWatch.Start();
                Mixer.StartPlayback();
            }
        }

        /// <summary>
        /// ReplayName includes a four-character extension such as ".spr", which is cut off before
        /// comparing with the name LFS last reported. Switching to a different replay always loads
        /// it paused and first takes LFS out of its current mode. The seek time is ReplayOffset in
        /// seconds.
        /// </summary>
        public static void SetReplayPosition(bool paused)
        {
            ReplayInfo replayInfo = project.GetCurrentReplayInfo();
            if (LfsState.CurrentReplayName != replayInfo.ReplayName.Substring(0, replayInfo.ReplayName.Length - 4))
            {
                paused = true;
                PrepareForDifferentReplay();
            }
            SetReplay(replayInfo.ReplayName, paused, TimeSpan.FromSeconds(replayInfo.ReplayOffset));
        }

        private static void SetReplay(String replayName, bool paused, TimeSpan cTime)
        {
            if (insim == null || !insim.IsConnected) return;
            // The last three characters pick the replay mode without regard to case: for
            // "race.MPR", ext is "mpr" and RName is "race".
            string ext = replayName.Substring(replayName.Length - 3).ToLowerInvariant();
            replayName = replayName.Substring(0, replayName.Length - 4);
            IS_RIP packet = new IS_RIP() { ReqI = 1, MPR = (ext == "mpr") ? ReplayMode.Mpr : ReplayMode.Spr, Paused = paused, CTime = cTime, RName = replayName };
            _isSeekingReplay = true; //set before sending: the reply may arrive before Send returns
            insim.Send(packet);
        }

        /// <summary>
        /// Stops the timer, leaves shift-U mode, sends "/entry" when LFS is not already in a
        /// replay, and clears the time freeze. The short sleep gives LFS time to act before the
        /// IS_RIP that follows.
        /// </summary>
        public static void PrepareForDifferentReplay()
        {
            PlaybackTimer.Stop();

            SetShiftU(false);
            if (((LfsState.Flags & StateFlags.ISS_REPLAY) == 0))
            {
                SetLFSMainMenu();
            }
            FreezeLFS(false);

            System.Threading.Thread.Sleep(100);
        }

        /// <summary>
        /// Reached from OnReplayConfirm once the replay is loaded and paused. It unpauses LFS and
        /// sends the freeze request before either restarting the timer-driven playback or taking
        /// the first screenshot of the recording.
        /// </summary>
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
                Mixer.StartPlayback();
            }
            else if (PlaybackState == PlaybackStates.RecordingReplay)
            {
                InSimScreenCapture();
            }
        }

        public static void StopPlayback()
        {
            // Process priority is restored only when something was running, matching the raise in
            // StartPlayback.
            if (PlaybackState != PlaybackStates.Stopped) SetThreadPriority(false);

            // The global keyboard listener exists only during recording, and it is removed on
            // every stop.
            if (KListener != null)
            {
                KListener.KeyDown -= HotKeyDownListener;
                KListener.Dispose();
                KListener = null;
            }

            if (project.RecordHide2D) Set2DDisplay(true);
            if (project.RecordFullScreenOverride) SetFullScreen(false);
            
            // Replays are seeked back to the current position, paused, and LFS time is unfrozen.
            if (PlaybackState == PlaybackStates.PlayingReplay || PlaybackState == PlaybackStates.RecordingReplay)
            {
                SetReplayPosition(true);
                FreezeLFS(false);
            }

            // A stop while already stopped acts as a rewind: it publishes frame 0 and asks for the
            // replay to be repositioned.
            if (PlaybackState == PlaybackStates.Stopped)
            {
                ServicesFactory.EventService.GetEvent<FrameIndexChangedEvent>().Publish(new FrameIndexChangedEventArgs() { Sender = null, NewFrameIndex = 0,  UpdateCurrentValues = true, UpdateReplayPosition = true });
                return;
            }

            PlaybackState = PlaybackStates.Stopped;
            PlaybackTimer.Stop();
            Mixer.StopPlayback();
        }

        /// <summary>
        /// Needs a live connection, since frames are captured inside LFS. A running playback is
        /// stopped first; if recording is already under way, the call is ignored.
        /// </summary>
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
                // Gives LFS time to switch display mode before the first screenshot.
                System.Threading.Thread.Sleep(2000);
            }

            // With a replay, capturing starts only after OnReplayConfirm reports the seek is done;
            // without one, the first screenshot is taken at once.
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

        /// <summary>
        /// Each shot is named after the project and frame, for example "race_120". The end check
        /// runs after sending: at 25 FPS and a ProjectLength of 10, frame 250 is still captured,
        /// and the stop that follows makes OnScreenshotConfirm ignore its reply.
        /// </summary>
        public static void InSimScreenCapture()
        {
            if (((PlaybackState != PlaybackStates.Recording) && (PlaybackState != PlaybackStates.RecordingReplay)) || insim == null || !insim.IsConnected) return;
            IS_SSH packet = new IS_SSH();
            packet.ReqI = 1;
            packet.BMP = project.ProjectName + "_" + FrameIndex;
            if (SafeRecordingDelay > 0) System.Threading.Thread.Sleep(SafeRecordingDelay);
            insim.Send(packet);
            if ((double)FrameIndex / (double)project.FPS >= project.ProjectLength)
            {
                StopPlayback();
            }
        }
        
        public static void OnNextTimerTick(object sender, ElapsedEventArgs e)
        {
            lock (PlaybackStopWatch) //ticks run on pool threads and may overlap
            {
                // Stopping only changes PlaybackState and stops the timer, so ticks that were
                // already queued must check the state again here.
                if (PlaybackState != PlaybackStates.Playing && PlaybackState != PlaybackStates.PlayingReplay) return; //a tick that was already queued when playback stopped

                // Reaching ProjectLength seconds ends playback: at 25 FPS and a length of 10, this
                // happens once FrameIndex reaches 250.
                if ((double)FrameIndex / (double)project.FPS >= project.ProjectLength)
                {
                    StopPlayback();
                    return;
                }

                int oldFrame = FrameIndex;
                // The stopwatch is reset after every tick, so each millisecond is added once. For
                // example, at 40 ms per frame, TimelineIndex 2013 gives frame 50.
                _elapsedMilliseconds += PlaybackStopWatch.ElapsedMilliseconds;
                TimelineIndex += PlaybackStopWatch.ElapsedMilliseconds;
                FrameIndex = (int)(TimelineIndex / (double)_frameTime);
                PlaybackStopWatch.Reset();
                PlaybackStopWatch.Start();

                // Frames are published only when the index goes up, and ElapsedTime carries all
                // the milliseconds since the last published frame, even across several ticks
                // without a change.
                if (FrameIndex > oldFrame)
                {
                    ServicesFactory.EventService.GetEvent<FrameIndexChangedEvent>().Publish(new FrameIndexChangedEventArgs() { Sender = null, NewFrameIndex = FrameIndex, ElapsedTime = _elapsedMilliseconds, UpdateCurrentValues = true});
                    _elapsedMilliseconds = 0.0;
                }
            }
        }
        
        /// <summary>
        /// "/press p" toggles pause, so it is sent only when LfsState shows LFS in the opposite
        /// state; this depends on the flags being up to date.
        /// </summary>
        public static void PauseLFS(bool pause)
        {
            if (insim == null || !insim.IsConnected) return;
            if (pause)
            {
                if ((LfsState.Flags & StateFlags.ISS_PAUSED) == 0)
                {
                    IS_MST packet = new IS_MST() { Msg = "/press p" };
                    insim.Send(packet);
                }
            }
            else
            {
                if ((LfsState.Flags & StateFlags.ISS_PAUSED) > 0)
                {
                    IS_MST packet = new IS_MST() { Msg = "/press p" };
                    insim.Send(packet);
                }
            }
        }

        public static void FreezeLFS(bool freeze)
        {
            if (insim == null || !insim.IsConnected) return;
            // SMALL_TMS carries 1 to freeze and 0 to release.
            int freezeInt = (freeze ? 1 : 0);
            IS_SMALL packet = new IS_SMALL() { SubT = SmallType.SMALL_TMS, UVal = (uint)freezeInt };
            insim.Send(packet);
        }

        public static void SetShiftU(bool shiftU)
        {
            // The requested mode is stored even while disconnected, because OnCameraChanged copies
            // it into the ISS_SHIFTU flag of every IS_CPP it sends.
            LfsState.ShiftUInternal = shiftU;
            if (insim == null || !insim.IsConnected) return;
            if (shiftU)
            {
                if ((LfsState.Flags & StateFlags.ISS_SHIFTU) == 0)
                {
                    IS_MST packet = new IS_MST() { Msg = "/shift u" };
                    insim.Send(packet);
                }
            }
            else
            {
                if ((LfsState.Flags & StateFlags.ISS_SHIFTU) > 0)
                {
                    // Shift-U mode is left by sending the Escape character (27) as a keypress;
                    // entering it uses the "/shift u" command.
                    IS_SCH packet = new IS_SCH() { CharB = (char)27 };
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
                // Uses the project's recording resolution; zero width and height in the else
                // branch ask LFS to return to windowed mode.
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
                // Turns LFS's 2D display on or off through the ISS_SHOW_2D state flag.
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

        /// <summary>
        /// When raised, the process is pinned to the second core on multi-core machines. When
        /// restored, the mask includes every core: for example, 4 processors give 2^4 − 1 = 15, or
        /// binary 1111. Only the calling thread's priority is changed.
        /// </summary>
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

        /// <summary>
        /// Sends the camera only when connected and when LFS is not in its front-end menus. Y and
        /// heading are negated so project coordinates match the packet's axes, and positions are
        /// scaled by 65536 into fixed point.
        /// </summary>
        public static void OnCameraChanged(WorldCamChangedEventArgs e)
        {
            if (insim != null && insim.IsConnected && e.Cam != null && ((LfsState.Flags & StateFlags.ISS_FRONT_END) == 0))
            {
                IS_CPP packet = new IS_CPP();
                packet.Flags = (LfsState.ShiftUInternal ? StateFlags.ISS_SHIFTU : default(StateFlags));
                packet.Pos[0] = (int)(e.Cam.PosX * 65536);
                packet.Pos[1] = (int)(-e.Cam.PosY * 65536);
                packet.Pos[2] = (int)(e.Cam.PosZ * 65536);
                packet.H = (ushort)(-e.Cam.Heading * LfsHelper.LfsDegMult);
                packet.P = (ushort)(e.Cam.Pitch * LfsHelper.LfsDegMult);
                packet.R = (ushort)(e.Cam.Roll * LfsHelper.LfsDegMult);
                packet.FOV = (float)e.Cam.FOV;
                insim.Send(packet);
            }
        }

        /// <summary>
        /// True from the moment an IS_RIP is sent until its reply arrives in OnReplayConfirm; it
        /// drops extra per-frame seeks and replies that were not requested.
        /// </summary>
        private static bool _isSeekingReplay = false;
        /// <summary>
        /// Milliseconds added up since the last published frame; OnNextTimerTick resets it after
        /// each publish.
        /// </summary>
        private static double _elapsedMilliseconds = 0.0;

        /// <summary>
        /// A non-null Sender marks a change made by a UI component rather than by this controller.
        /// Such a change stops a recording, or moves the playback timeline to the new frame.
        /// </summary>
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

            // Seeks are sent while stopped only when the publisher asks for them, as
            // StopPlayback's rewind does.
            if ((PlaybackState == PlaybackStates.Stopped) && e.UpdateReplayPosition && insim != null && insim.IsConnected && project.HasReplay())
            {
                SetReplayPosition(true);
            }

            if (e.UpdateCurrentValues)
            {
                project.SetCurrentValues(FrameIndex);
            }
            project.SetKeyWalkerToggles();

            // Publishing the camera reaches OnCameraChanged, which sends it to LFS before the
            // replay or screenshot step below uses it.
            LfsCamera lfsCam = project.GetActiveCameraAtIndex(FrameIndex);

            if (lfsCam == null) return;
            ServicesFactory.EventService.GetEvent<WorldCamChangedEvent>().Publish(new WorldCamChangedEventArgs() { Sender = null, Cam = lfsCam });

            // During replay playback, a seek is sent only if the previous one has been answered.
            // During replay recording, every frame seeks paused, and the reply restarts the
            // capture through ContinuePlaybackReplay.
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

        /// <summary>
        /// Re-evaluates the current frame when asked and resends the active camera, so edits and
        /// undo/redo show up in LFS at once.
        /// </summary>
        public static void CompLayerPropertyChangedHandler(CompLayerPropertyChangedEventArgs e)
        {
            if (e.UpdateCurrentValues)
            {
                project.SetCurrentValues(FrameIndex);
            }

            LfsCamera lfsCam = project.GetActiveCameraAtIndex(FrameIndex);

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
            // The hotkey applies only while another window, such as LFS, has focus; Escape always
            // counts, along with the project's chosen stop key.
            if (_hasFocus) return;
            if (e.VKCode == project.RecordStopHotkey || e.Key == Key.Escape)
            {
                StopPlayback();
            }
        }

        /// <summary>
        /// Set once in setupElements and called by OnReplayConfirm with the error LFS reported.
        /// </summary>
        private static ReplayErrorCallback _replayErrorCallback;
    }
}
