/*
 * Keeps the latest session state reported by the game. StateInfo copies each field of an IS_STA
 * packet into the matching public field, and InSimMulti stores the host name from an IS_ISM
 * packet. StateInfo publishes a TrackChangedEvent carrying the long track name only when the
 * packet's track differs from the stored one and LFSHelper.shortToLongTrack returns a non-empty
 * name for it.
 */
using System;
using Spark.Packets;
using LFSRecord2.Events;
using LFSRecord2.Misc;
using LFSRecord2.Structures;
using System.Windows;

namespace LFSRecord2.Model
{
    public class LFSState
    {
        public string CurrentReplayName = "";

        public bool HasSynced = false;
        public bool ShiftUInternal = true;

        public float ReplaySpeed;
        public StateFlags Flags;
        public ViewIndentifier InGameCam;
        public byte ViewPLID;
        public byte NumP;
        public byte NumConns;
        public byte NumFinished;
        public byte RaceInProg;
        public byte QualMins;
        public byte RaceLaps;
        public string Track;
        public byte Weather;
        public byte Wind;

        public string HName;

        public void StateInfo(Spark.Packets.IS_STA sta)
        {
            // The comparison has to run before Track is overwritten below. Track starts out null,
            // so the first packet that carries a track name counts as a change.
            bool trackChanged = Track != sta.Track ? true : false;

            this.ReplaySpeed = sta.ReplaySpeed;
            this.Flags = sta.Flags;
            this.InGameCam = sta.InGameCam;
            this.ViewPLID = sta.ViewPLID;
            this.NumP = sta.NumP;
            this.NumConns = sta.NumConns;
            this.NumFinished = sta.NumFinished;
            this.RaceInProg = sta.RaceInProg;
            this.QualMins = sta.QualMins;
            this.RaceLaps = sta.RaceLaps;
            this.Track = sta.Track;
            this.Weather = sta.Weather;
            this.Wind = sta.Wind;

            string track = LFSHelper.shortToLongTrack(this.Track);

            if (track != "")
            {
                if(trackChanged)
                    ServicesFactory.EventService.GetEvent<TrackChangedEvent>().Publish(track);
            }
        }

        public void InSimMulti(Spark.Packets.IS_ISM ism)
        {
            this.HName = ism.HName;
        }
    }
}
