/*
 * A plain settings holder for a project: its name, file path, length and frame rate, the InSim
 * connection and recording options, and the audio output devices with the chosen device and sample
 * rate.
 */
namespace LFSRecord2.Structures
{
    using System.Collections.ObjectModel;
    using LFSRecord2.Model.Sound;

    public class LfsRecordProjectSettings
    {
        public string ProjectName { get; set; }
        public string ProjectFilePath { get; set; }

        public double ProjectLength { get; set; }
        public byte FPS { get; set; }

        public string InSimIP { get; set; }
        public ushort InSimPort { get; set; }
        public string InSimAdminPassword { get; set; }
        public bool RecordFullScreenOverride { get; set; }
        public byte RecordStopHotkey { get; set; }
        public ushort RecordingWidth { get; set; }
        public ushort RecordingHeight { get; set; }
        public bool RecordHide2D { get; set; }
        public bool Move3DAxesInvert { get; set; }

        //AudioSettings
        public Collection<WaveOutCaps> AudioOutputDevices { get; set; }

        /// <summary>
        /// Nothing in this class ties this number to AudioOutputDevices or checks its range.
        /// </summary>
        public int AudioOutputDevice { get; set; }

        public uint SampleRate { get; set; }
    }
}
