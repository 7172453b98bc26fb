/*
 * Holds one replay's name, timing values, player counts and per-player data. The constructor sets
 * the name, zeroes both counts and leaves PlayerData null.
 */
using System;

namespace LFSRecord2.Structures
{
    public class LFSReplayData
    {
        public String ReplayName;
        public double StartTime, EndTime, MaxTime, Duration;

        public byte NumPlayers, CurPlayer;

        public LFSReplayPlayerData[] PlayerData;

        public LFSReplayData(String replayName)
        {
            ReplayName = replayName;

            NumPlayers = 0;
            CurPlayer = 0;

            PlayerData = null;
        }
    }
}
