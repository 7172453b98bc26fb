/*
 * Pairs one player's ID and name with a list of CompCar entries, which starts out empty.
 */
using System;
using System.Collections.Generic;

using Spark.Packets;

namespace LFSRecord2.Structures
{
    public class LFSReplayPlayerData
    {
        public byte PLID;
        public String PlayerName;

        public List<CompCar> MCIPackets = new List<CompCar>();

        public LFSReplayPlayerData()
        {
        }
    }
}
