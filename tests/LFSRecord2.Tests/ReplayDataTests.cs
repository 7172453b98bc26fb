/*
 * Round-trips ReplayData through its binary file format and checks the header, the players, the
 * nodes and the file length. Every test works on its own temporary file. Some tests patch that
 * file's bytes after Save to build nodes of other packet types, a wrong header or another version,
 * and then check that Load skips or refuses them. TwoPlayerData supplies one player with two MCI
 * nodes and one player with none.
 */
using System;
using System.IO;
using InSimDotNet.Packets;
using LFSRecord2.Model.Replay;
using Xunit;

namespace LFSRecord2.Tests
{
    public class ReplayDataTests : IDisposable
    {
        /// <summary>
        /// The GUID gives each test instance its own file. xUnit creates a new instance per test,
        /// so tests never share or race on a path.
        /// </summary>
        private readonly string _path = Path.Combine(Path.GetTempPath(), "ReplayDataTests_" + Guid.NewGuid().ToString("N") + ".lfsrd");

        public void Dispose()
        {
            // File.Delete does not throw when the file is missing, so a test that never wrote the
            // file still disposes cleanly.
            File.Delete(_path);
        }

        /// <summary>
        /// The values are chosen to catch encoding errors. They include a negative X, a Y near the
        /// int range, flags combined with a bitwise OR, a negative AngVel, a name with a non-ASCII
        /// character, and a second player with an empty node list.
        /// </summary>
        private static ReplayData TwoPlayerData()
        {
            ReplayData data = new ReplayData("race.mpr") { ReplayLength = 321.5, RecordStartTime = 10.25, RecordEndTime = 20.75 };

            ReplayPlayerData first = new ReplayPlayerData(3, "Jörg");
            first.DataNodes.Add(new ReplayDataNode
            {
                ReplayTime = 10.25,
                MciInfo = new CompCarCustom
                {
                    Node = 412, Lap = 2, PLID = 3, Position = 1, Info = CompCarFlags.CCI_FIRST | CompCarFlags.CCI_YELLOW,
                    X = -123456789, Y = 98765432, Z = 65536, Speed = 40000, Direction = 65000, Heading = 32768, AngVel = -8192
                }
            });
            first.DataNodes.Add(new ReplayDataNode
            {
                ReplayTime = 10.29,
                MciInfo = new CompCarCustom { PLID = 3, Info = CompCarFlags.CCI_LAST, X = 5, Y = 6, Z = 7, Heading = 1 }
            });
            data.Players.Add(first);
            data.Players.Add(new ReplayPlayerData(7, "Second"));

            return data;
        }

        [Fact]
        public void SaveAndLoad_KeepsPlayersAndNodes()
        {
            ReplayData saved = TwoPlayerData();
            saved.Save(_path);

            ReplayData loaded = new ReplayData();
            loaded.Load(_path);

            Assert.Equal("race.mpr", loaded.ReplayName);
            Assert.Equal(ReplayTypes.Mpr, loaded.ReplayType);
            Assert.Equal(321.5, loaded.ReplayLength);
            Assert.Equal(10.25, loaded.RecordStartTime);
            Assert.Equal(20.75, loaded.RecordEndTime);
            Assert.Equal(2, loaded.Players.Count);
            Assert.Equal(7, loaded.Players[1].PlayerID);
            Assert.Equal("Second", loaded.Players[1].PlayerName);
            Assert.Empty(loaded.Players[1].DataNodes);

            ReplayPlayerData player = loaded.Players[0];
            Assert.Equal(3, player.PlayerID);
            Assert.Equal("Jörg", player.PlayerName);
            Assert.Equal(2, player.DataNodes.Count);
            for (int i = 0; i < 2; i++)
            {
                CompCarCustom expected = saved.Players[0].DataNodes[i].MciInfo;
                CompCarCustom actual = player.DataNodes[i].MciInfo;
                Assert.Equal(saved.Players[0].DataNodes[i].ReplayTime, player.DataNodes[i].ReplayTime);
                Assert.True(player.DataNodes[i].IsMciNode);
                // Reflection compares every public property of CompCarCustom, so a property added
                // later is covered without changing this test.
                foreach (var property in typeof(CompCarCustom).GetProperties())
                {
                    Assert.Equal(property.GetValue(expected), property.GetValue(actual));
                }
            }
        }

        [Fact]
        public void Save_OverAnExistingFile_LeavesNoOldBytes()
        {
            TwoPlayerData().Save(_path);
            // The second, smaller save has to shorten the file. If bytes from the first, larger
            // save were left behind, the length would exceed 100.
            new ReplayData("short.spr").Save(_path);

            // A file holding only a replay name and no players is 100 bytes, as the name-length
            // test below also shows.
            Assert.Equal(100, new FileInfo(_path).Length);
        }

        [Fact]
        public void Save_CutsALongReplayNameTo64Characters()
        {
            // The name is 74 characters long. Save keeps only the first 64 and the file length
            // stays at 100, so the name takes a fixed-size field.
            string name = new string('r', 70) + ".mpr";
            new ReplayData(name).Save(_path);

            Assert.Equal(100, new FileInfo(_path).Length);
            ReplayData loaded = new ReplayData();
            loaded.Load(_path);
            Assert.Equal(name.Substring(0, 64), loaded.ReplayName);
        }

        /// <summary>
        /// A file with one player whose one node is of another packet type than MCI (time and type only)
        /// </summary>
        private void WriteFileWithNodeOfType(uint packetType)
        {
            ReplayData data = new ReplayData("race.spr");
            data.Players.Add(new ReplayPlayerData(1, "One"));
            data.Save(_path);
            // File.OpenWrite does not truncate, so only the bytes written below change, and the
            // later writes extend the file.
            using (BinaryWriter writer = new BinaryWriter(File.OpenWrite(_path)))
            {
                // The last four bytes Save wrote for this single player with no nodes are its node
                // count, which is replaced here.
                writer.Seek(-4, SeekOrigin.End);
                writer.Write(1);        // number of nodes
                // The node is only 12 bytes: a double time followed by a uint packet type, with no
                // MCI body after it.
                writer.Write(12.5);     // time
                writer.Write(packetType);
            }
        }

        [Fact]
        public void Load_DropsANodeOfAnotherPacketType_SoThatTheDataSavesAgain()
        {
            // ISP_NPL is a defined packet type but not MCI. Load must skip the node, and saving
            // again proves no half-read node was kept.
            WriteFileWithNodeOfType((uint)PacketType.ISP_NPL);

            ReplayData data = new ReplayData();
            data.Load(_path);
            Assert.Empty(data.Players[0].DataNodes);
            data.Save(_path);
        }

        [Fact]
        public void Load_RefusesAnUndefinedPacketType()
        {
            // 999 is not a value of PacketType, so Load must throw instead of skipping the node.
            WriteFileWithNodeOfType(999);

            Assert.Throws<ReplayDataLoadException>(() => new ReplayData().Load(_path));
        }

        [Fact]
        public void Load_RefusesAFileWithAWrongHeader()
        {
            // The 120 bytes are mostly zeros. Only the five-byte header text differs from what
            // Save writes, and the version byte is set to 1, so the header alone has to cause the
            // refusal.
            byte[] bytes = new byte[120];
            System.Text.Encoding.ASCII.GetBytes("LFSRX").CopyTo(bytes, 0);
            bytes[6] = 1;
            File.WriteAllBytes(_path, bytes);

            Assert.Throws<ReplayDataLoadException>(() => new ReplayData().Load(_path));
        }

        [Fact]
        public void Load_RefusesAnotherFileVersion()
        {
            TwoPlayerData().Save(_path);
            byte[] bytes = File.ReadAllBytes(_path);
            bytes[6] = 2; // version, a little-endian ushort after the 6-byte header
            File.WriteAllBytes(_path, bytes);

            // Loading into data that already has two players shows that a failed Load leaves the
            // player list empty instead of keeping the old contents.
            ReplayData data = TwoPlayerData();
            Assert.Throws<ReplayDataLoadException>(() => data.Load(_path));
            Assert.Empty(data.Players);
        }
    }
}
