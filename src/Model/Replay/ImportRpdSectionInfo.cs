using System.ComponentModel;
using System.IO;

using InSimDotNet.Packets;

namespace LFSRecord2.Model.Replay
{
    /// <summary>
    /// One replay section of the project (one replay named by the Replay Control layer),
    /// as checked in LFS and recorded by ImportRpdFromLfs.
    /// </summary>
    public class ImportRpdSectionInfo : INotifyPropertyChanged
    {
        private double _recordStartTime;
        private double _recordEndTime;

        /// <summary>
        /// Replay file name, with its .spr or .mpr extension
        /// </summary>
        public string ReplayName { get; set; }

        /// <summary>
        /// Replay type, from the extension of ReplayName
        /// </summary>
        public ReplayTypes ReplayType
        {
            get
            {
                // Only the last extension counts, in any case: "A.MPR" is Mpr, "a.spr.bak" is
                // NoReplay, and a null name counts as empty.
                switch (Path.GetExtension(ReplayName ?? "").ToUpperInvariant())
                {
                    case ".SPR":
                        return ReplayTypes.Spr;
                    case ".MPR":
                        return ReplayTypes.Mpr;
                    default:
                        return ReplayTypes.NoReplay;
                }
            }
        }

        /// <summary>
        /// Length of the replay in seconds, as reported by LFS
        /// </summary>
        public double ReplayLength { get; set; }

        /// <summary>
        /// Replay time (seconds) the project starts using this replay at
        /// </summary>
        public double ProjectStartTime { get; set; }

        /// <summary>
        /// Replay time (seconds) the project stops using this replay at
        /// </summary>
        public double ProjectEndTime { get; set; }

        /// <summary>
        /// Replay time (seconds) to start recording at
        /// </summary>
        public double RecordStartTime
        {
            get { return _recordStartTime; }
            set
            {
                _recordStartTime = value;
                // Only the record range raises PropertyChanged; the other properties change
                // silently.
                OnPropertyChanged("RecordStartTime");
            }
        }

        /// <summary>
        /// Replay time (seconds) to stop recording at
        /// </summary>
        public double RecordEndTime
        {
            get { return _recordEndTime; }
            set
            {
                _recordEndTime = value;
                OnPropertyChanged("RecordEndTime");
            }
        }

        /// <summary>
        /// Replay time the single player replay is currently seeked to while recording
        /// </summary>
        public double CurStepSeekTime { get; set; }

        /// <summary>
        /// Replay time reached while recording a multiplayer replay
        /// </summary>
        public double CurRecordTime { get; set; }

        /// <summary>
        /// Player count reported by LFS while preparing to record. Recording waits until this many
        /// distinct players are collected.
        /// </summary>
        public int NumPlayers { get; set; }

        /// <summary>
        /// Result of loading this replay in LFS
        /// </summary>
        public ReplayError ReplayError { get; set; }

        public ImportRpdSectionInfo()
        {
            // An empty name reports NoReplay.
            ReplayName = "";
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            // Copied to a local so that a handler removed between the test and the call cannot
            // leave a null to invoke.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
