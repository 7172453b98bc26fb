/*
 * Holds the state behind a dialog that records MCI data from a replay.
 * PopulateAvailableReplaySections stores the project and splits its first replay-control layer
 * into selectable sections. StartMCIRecording reads that stored project, so it must run
 * afterwards. It turns the chosen section's frames into replay times, asks the controller for the
 * replay's players, and from that callback starts the recording. Progress, completion and errors
 * come back through controller callbacks and are passed on to the delegates the caller supplied,
 * and completion also fills AvailableMCIStreams with player names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LFSRecord2.Model;
using LFSRecord2.Model.DataTypes;
using LFSRecord2.Model.Resources;
using LFSRecord2.Events;
using System.Windows;
using System.Windows.Media.Media3D;
using LFSRecord2.View.Dialogs;
using Spark.Packets;

namespace LFSRecord2.Structures
{
    public class NullFromMCIDialogDataTemplate
    {
        private LFSRecordProject _project;
        public int SelectedReplaySectionIndex;
        public List<LFSReplaySectionInfo> AvailableReplaySections;
        public int RecordStartFrameIndex;
        public int RecordEndFrameIndex;
        /// <summary>
        /// The three delegates are stored by StartMCIRecording and invoked later from the
        /// controller callbacks below.
        /// </summary>
        private MCIRecordProgressCallback _mciRecordProgressCallback;
        private MCIRecordCompleteCallback _mciRecordCompleteCallback;
        private MCIRecordErrorCallback _mciRecordErrorCallback;

        public string ReplayName { get; set; }
        public double StartTime { get; set; }
        public double EndTime { get; set; }
        public LFSReplayData RRData { get; set; }
        public List<string> AvailableMCIStreams { get; set; }
        public List<string> SelectedMCIStreams { get; set; }
        public int ThinningValue { get; set; }

        public NullFromMCIDialogDataTemplate()
        {
            ReplayName = "";
            AvailableReplaySections = new List<LFSReplaySectionInfo>();
            AvailableMCIStreams = new List<string>();
            SelectedMCIStreams = new List<string>();
            ThinningValue = 3;
        }

        public void PopulateAvailableReplaySections(LFSRecordProject project)
        {
            // Returns before _project is stored, so StartMCIRecording relies on an earlier call
            // that passed this check.
            if (!project.HasReplay())
            {
                return;
            }

            _project = project;

            // Both branches end with break, so only the first ReplayControl layer found
            // contributes sections.
            foreach (CompLayerBase layer in _project.Layers)
            {
                if (layer.LayerType == CompLayerTypes.ReplayControl)
                {
                    // Property 0 of a replay control layer is read as a string property whose
                    // keyframes give the replay names.
                    CompLayerPropertyString prop = (CompLayerPropertyString)layer.Properties[0];

                    // Without keyframes there is a single section covering the whole project,
                    // named by the property's current value; for example 10 seconds at 25 fps
                    // gives frames 0 to 250 and NumFrames 250.
                    if (prop.KeyFrames.Count == 0)
                    {
                        AvailableReplaySections.Add(new LFSReplaySectionInfo()
                        {
                            ReplayName = prop.CurrentValue,
                            StartFrameIndex = 0,
                            EndFrameIndex = (int)(project.ProjectLength * project.FPS),
                            NumFrames = (int)(project.ProjectLength * project.FPS),
                            RecordStartFrameIndex = 0,
                            RecordEndFrameIndex = (int)(project.ProjectLength * project.FPS)
                        });

                        break;
                    }

                    int endFrame;
                    // Each keyframe starts a section that ends one frame before the next keyframe,
                    // and the last one runs to the project's end frame; keyframes at 0 and 100 in
                    // a 250 frame project give sections 0 to 99 and 100 to 250.
                    for (int i = 0; i < prop.KeyFrames.Count; i++)
                    {
                        if (i + 1 < prop.KeyFrames.Count)
                        {
                            endFrame = prop.KeyFrames[i + 1].FrameNum - 1;
                        }
                        else
                        {
                            endFrame = (int)(project.ProjectLength * project.FPS);
                        }

                        // NumFrames is end minus start, so the section 0 to 99 reports 99, and the
                        // record range starts out equal to the whole section.
                        AvailableReplaySections.Add(new LFSReplaySectionInfo()
                        {
                            ReplayName = ((CustomStringKeyFrame)prop.KeyFrames[i]).Value,
                            StartFrameIndex = ((CustomStringKeyFrame)prop.KeyFrames[i]).FrameNum,
                            EndFrameIndex = endFrame,
                            NumFrames = endFrame - ((CustomStringKeyFrame)prop.KeyFrames[i]).FrameNum,
                            RecordStartFrameIndex = ((CustomStringKeyFrame)prop.KeyFrames[i]).FrameNum,
                            RecordEndFrameIndex = endFrame
                        });
                    }

                    break;
                }
            }
        }

        public void StartMCIRecording(MCIRecordProgressCallback mciRecordProgressCallback, MCIRecordCompleteCallback mciRecordCompleteCallback, MCIRecordErrorCallback mciRecordErrorCallback)
        {
            _mciRecordProgressCallback = mciRecordProgressCallback;
            _mciRecordCompleteCallback = mciRecordCompleteCallback;
            _mciRecordErrorCallback = mciRecordErrorCallback;

            // Uses the first ReplayControl layer to turn the selected section's record range into
            // times; if there is no such layer, StartTime and EndTime keep their earlier values.
            foreach (CompLayerBase layer in _project.Layers)
            {
                if (layer.LayerType == CompLayerTypes.ReplayControl)
                {
                    // SelectedReplaySectionIndex must point inside AvailableReplaySections,
                    // otherwise the list indexer throws.
                    RecordStartFrameIndex = AvailableReplaySections[SelectedReplaySectionIndex].RecordStartFrameIndex;
                    RecordEndFrameIndex = AvailableReplaySections[SelectedReplaySectionIndex].RecordEndFrameIndex;

                    // Property 1 of the replay control layer, evaluated at the start and end
                    // frames, gives the replay times used for recording.
                    StartTime = (double)layer.Properties[1].GetValueAtTime(RecordStartFrameIndex);
                    EndTime = (double)layer.Properties[1].GetValueAtTime(RecordEndFrameIndex);

                    break;
                }
            }

            // The controller reports back through OnPlayersCollectionComplete on success or
            // OnMCIRecordError on failure.
            LFSRecordController.RetrieveAllPlayersFromReplay(ReplayName, StartTime, OnPlayersCollectionComplete, OnMCIRecordError);
        }

        public void OnPlayersCollectionComplete(LFSReplayData replayData)
        {
            replayData.StartTime = StartTime;
            // Caps EndTime at the replay's MaxTime before the duration is derived; with StartTime
            // 10, EndTime 120 and MaxTime 95, the duration becomes 85.
            if (EndTime > replayData.MaxTime)
            {
                EndTime = replayData.MaxTime;
            }

            replayData.EndTime = EndTime;
            replayData.Duration = EndTime - StartTime;
            // From here the controller calls OnMCIRecordProgressUpdate while recording and
            // OnMCIRecordComplete at the end.
            LFSRecordController.StartRecordReplayMCI(replayData, OnMCIRecordComplete, OnMCIRecordProgressUpdate);
        }

        public void OnMCIRecordProgressUpdate(double complete)
        {
            _mciRecordProgressCallback(complete);
        }

        public void OnMCIRecordComplete(LFSReplayData replayData)
        {
            RRData = replayData;

            // Initialize the player list for selecting MCI Streams
            for (int i = 0; i < RRData.NumPlayers; i++)
            {
                AvailableMCIStreams.Add(RRData.PlayerData[i].PlayerName);
            }

            _mciRecordCompleteCallback();
        }

        public void CancelMCIRecording()
        {
            // Asks the controller to stop the recording and drops the stored progress delegate;
            // the completion and error delegates stay stored.
            LFSRecordController.CancelRecordReplayMCI();
            _mciRecordProgressCallback = null;
        }

        public void OnMCIRecordError(ReplayError ripError)
        {
            _mciRecordErrorCallback(ripError);
        }
    }
}
