// A small replacement for the InSimDotNet library, written for LFSRecord2 from its calls: the InSim
// packets it sends (encoded to LFS's byte layout) and reads (decoded from it). Multi-byte values are
// little-endian; Size holds the length in bytes (InSim.Send scales the size byte for InSim 9+).
using System;
using System.Collections.Generic;

namespace InSimDotNet.Packets
{
    /// <summary>
    /// An InSim packet
    /// </summary>
    public interface IPacket
    {
        PacketType Type { get; }
    }

    /// <summary>
    /// A packet that can be sent to LFS
    /// </summary>
    internal interface ISendable
    {
        byte[] Pack(int inSimVersion);
    }

    /// <summary>
    /// Reads and writes the fields of a packet's bytes
    /// </summary>
    internal static class PacketBytes
    {
        public static byte[] Header(int size, PacketType type, byte reqI, byte data)
        {
            byte[] b = new byte[size];
            b[0] = (byte)size;
            b[1] = (byte)type;
            b[2] = reqI;
            b[3] = data;
            return b;
        }

        /// <summary>
        /// Reads a fixed-length text field up to its first 0 byte
        /// </summary>
        public static string ReadString(byte[] b, int offset, int length)
        {
            char[] chars = new char[length];
            int n = 0;
            while (n < length && b[offset + n] != 0)
            {
                chars[n] = (char)b[offset + n];
                n++;
            }
            return new string(chars, 0, n);
        }

        /// <summary>
        /// Writes text into a fixed-length field, leaving at least its last byte 0
        /// </summary>
        public static void WriteString(byte[] b, int offset, int length, string text)
        {
            if (text == null)
                return;
            for (int n = 0; n < text.Length && n < length - 1; n++)
            {
                b[offset + n] = (text[n] > 255) ? (byte)'?' : (byte)text[n];
            }
        }

        public static void Write(byte[] b, int offset, byte[] value)
        {
            Buffer.BlockCopy(value, 0, b, offset, value.Length);
        }

        /// <summary>
        /// IS_RIP times: hundredths of a second up to InSim 9, milliseconds from InSim 10
        /// </summary>
        public static long TimeUnitTicks(int inSimVersion)
        {
            return (inSimVersion >= 10) ? TimeSpan.TicksPerMillisecond : TimeSpan.TicksPerMillisecond * 10;
        }
    }

    /// <summary>
    /// InSim init, the first packet sent (a non-zero ReqI makes LFS reply with IS_VER)
    /// </summary>
    public class IS_ISI : IPacket, ISendable
    {
        public int Size { get { return 44; } }
        public PacketType Type { get { return PacketType.ISP_ISI; } }
        public byte ReqI { get; set; }
        public InSimFlags Flags { get; set; }
        /// <summary>InSim version asked for; LFS reports the one it uses in IS_VER</summary>
        public byte InSimVer { get; set; }
        /// <summary>Milliseconds between NLP/MCI packets (0 = none)</summary>
        public ushort Interval { get; set; }
        public string Admin { get; set; }
        public string IName { get; set; }

        public IS_ISI()
        {
            InSimVer = InSim.InSimVersion;
        }

        byte[] ISendable.Pack(int inSimVersion)
        {
            byte[] b = PacketBytes.Header(Size, Type, ReqI, 0);
            PacketBytes.Write(b, 6, BitConverter.GetBytes((ushort)Flags));
            b[8] = InSimVer;
            PacketBytes.Write(b, 10, BitConverter.GetBytes(Interval));
            PacketBytes.WriteString(b, 12, 16, Admin);
            PacketBytes.WriteString(b, 28, 16, IName);
            return b;
        }
    }

    /// <summary>
    /// Version reply
    /// </summary>
    public class IS_VER : IPacket
    {
        public int Size { get { return 20; } }
        public PacketType Type { get { return PacketType.ISP_VER; } }
        public byte ReqI { get; private set; }
        public string Version { get; private set; }
        public string Product { get; private set; }
        public byte InSimVer { get; private set; }

        internal IS_VER(byte[] b)
        {
            ReqI = b[2];
            Version = PacketBytes.ReadString(b, 4, 8);
            Product = PacketBytes.ReadString(b, 12, 6);
            InSimVer = b[18];
        }
    }

    /// <summary>
    /// General 4-byte packet: requests, reports and the keep-alive
    /// </summary>
    public class IS_TINY : IPacket, ISendable
    {
        public int Size { get { return 4; } }
        public PacketType Type { get { return PacketType.ISP_TINY; } }
        public byte ReqI { get; set; }
        public TinyType SubT { get; set; }

        public IS_TINY()
        {
        }

        internal IS_TINY(byte[] b)
        {
            ReqI = b[2];
            SubT = (TinyType)b[3];
        }

        byte[] ISendable.Pack(int inSimVersion)
        {
            return PacketBytes.Header(Size, Type, ReqI, (byte)SubT);
        }
    }

    /// <summary>
    /// General 8-byte packet with a value
    /// </summary>
    public class IS_SMALL : IPacket, ISendable
    {
        public int Size { get { return 8; } }
        public PacketType Type { get { return PacketType.ISP_SMALL; } }
        public byte ReqI { get; set; }
        public SmallType SubT { get; set; }
        public uint UVal { get; set; }

        public IS_SMALL()
        {
        }

        internal IS_SMALL(byte[] b)
        {
            ReqI = b[2];
            SubT = (SmallType)b[3];
            UVal = BitConverter.ToUInt32(b, 4);
        }

        byte[] ISendable.Pack(int inSimVersion)
        {
            byte[] b = PacketBytes.Header(Size, Type, ReqI, (byte)SubT);
            PacketBytes.Write(b, 4, BitConverter.GetBytes(UVal));
            return b;
        }
    }

    /// <summary>
    /// LFS state, sent whenever it changes or on TINY_SST
    /// </summary>
    public class IS_STA : IPacket
    {
        public int Size { get { return 28; } }
        public PacketType Type { get { return PacketType.ISP_STA; } }
        public byte ReqI { get; private set; }
        public float ReplaySpeed { get; private set; }
        public StateFlags Flags { get; private set; }
        public ViewIndentifier InGameCam { get; private set; }
        public byte ViewPLID { get; private set; }
        public byte NumP { get; private set; }
        public byte NumConns { get; private set; }
        public byte NumFinished { get; private set; }
        public byte RaceInProg { get; private set; }
        public byte QualMins { get; private set; }
        public byte RaceLaps { get; private set; }
        public byte ServerStatus { get; private set; }
        public string Track { get; private set; }
        public byte Weather { get; private set; }
        public byte Wind { get; private set; }

        internal IS_STA(byte[] b)
        {
            ReqI = b[2];
            ReplaySpeed = BitConverter.ToSingle(b, 4);
            Flags = (StateFlags)BitConverter.ToUInt16(b, 8);
            InGameCam = (ViewIndentifier)b[10];
            ViewPLID = b[11];
            NumP = b[12];
            NumConns = b[13];
            NumFinished = b[14];
            RaceInProg = b[15];
            QualMins = b[16];
            RaceLaps = b[17];
            ServerStatus = b[19];
            Track = PacketBytes.ReadString(b, 20, 6);
            Weather = b[26];
            Wind = b[27];
        }
    }

    /// <summary>
    /// Single key press
    /// </summary>
    public class IS_SCH : IPacket, ISendable
    {
        public int Size { get { return 8; } }
        public PacketType Type { get { return PacketType.ISP_SCH; } }
        public byte ReqI { get; set; }
        public char CharB { get; set; }
        /// <summary>Bit 0 Shift, bit 1 Ctrl</summary>
        public byte Flags { get; set; }

        byte[] ISendable.Pack(int inSimVersion)
        {
            byte[] b = PacketBytes.Header(Size, Type, ReqI, 0);
            b[4] = (byte)CharB;
            b[5] = Flags;
            return b;
        }
    }

    /// <summary>
    /// Sets a state flag (SHIFTU_NO_OPT, SHOW_2D, MPSPEEDUP or SOUND_MUTE)
    /// </summary>
    public class IS_SFP : IPacket, ISendable
    {
        public int Size { get { return 8; } }
        public PacketType Type { get { return PacketType.ISP_SFP; } }
        public byte ReqI { get; set; }
        public StateFlags Flag { get; set; }
        /// <summary>0 = off, 1 = on</summary>
        public byte OffOn { get; set; }

        byte[] ISendable.Pack(int inSimVersion)
        {
            byte[] b = PacketBytes.Header(Size, Type, ReqI, 0);
            PacketBytes.Write(b, 4, BitConverter.GetBytes((ushort)Flag));
            b[6] = OffOn;
            return b;
        }
    }

    /// <summary>
    /// Camera position, sent to set LFS's camera or received on TINY_SCP
    /// </summary>
    public class IS_CPP : IPacket, ISendable
    {
        public int Size { get { return 32; } }
        public PacketType Type { get { return PacketType.ISP_CPP; } }
        public byte ReqI { get; set; }
        /// <summary>X, Y, Z; 65536 = 1 metre</summary>
        public int[] Pos { get; private set; }
        public ushort H { get; set; }
        public ushort P { get; set; }
        public ushort R { get; set; }
        /// <summary>Viewed player (255 = unchanged when sent)</summary>
        public byte ViewPLID { get; set; }
        /// <summary>In-game view (VIEW_ANOTHER, 255 = unchanged when sent)</summary>
        public ViewIndentifier InGameCam { get; set; }
        public float FOV { get; set; }
        /// <summary>Milliseconds of smooth move to this position (0 = instant)</summary>
        public ushort Time { get; set; }
        public StateFlags Flags { get; set; }

        public IS_CPP()
        {
            Pos = new int[3];
            ViewPLID = 255;
            InGameCam = ViewIndentifier.VIEW_ANOTHER;
        }

        internal IS_CPP(byte[] b)
        {
            ReqI = b[2];
            Pos = new int[] { BitConverter.ToInt32(b, 4), BitConverter.ToInt32(b, 8), BitConverter.ToInt32(b, 12) };
            H = BitConverter.ToUInt16(b, 16);
            P = BitConverter.ToUInt16(b, 18);
            R = BitConverter.ToUInt16(b, 20);
            ViewPLID = b[22];
            InGameCam = (ViewIndentifier)b[23];
            FOV = BitConverter.ToSingle(b, 24);
            Time = BitConverter.ToUInt16(b, 28);
            Flags = (StateFlags)BitConverter.ToUInt16(b, 30);
        }

        byte[] ISendable.Pack(int inSimVersion)
        {
            byte[] b = PacketBytes.Header(Size, Type, ReqI, 0);
            for (int i = 0; i < 3; i++)
            {
                PacketBytes.Write(b, 4 + i * 4, BitConverter.GetBytes(Pos[i]));
            }
            PacketBytes.Write(b, 16, BitConverter.GetBytes(H));
            PacketBytes.Write(b, 18, BitConverter.GetBytes(P));
            PacketBytes.Write(b, 20, BitConverter.GetBytes(R));
            b[22] = ViewPLID;
            b[23] = (byte)InGameCam;
            PacketBytes.Write(b, 24, BitConverter.GetBytes(FOV));
            PacketBytes.Write(b, 28, BitConverter.GetBytes(Time));
            PacketBytes.Write(b, 30, BitConverter.GetBytes((ushort)Flags));
            return b;
        }
    }

    /// <summary>
    /// Multiplayer start or join
    /// </summary>
    public class IS_ISM : IPacket
    {
        public int Size { get { return 40; } }
        public PacketType Type { get { return PacketType.ISP_ISM; } }
        public byte ReqI { get; private set; }
        /// <summary>True on a host, false on a guest</summary>
        public bool Host { get; private set; }
        public string HName { get; private set; }

        internal IS_ISM(byte[] b)
        {
            ReqI = b[2];
            Host = b[4] != 0;
            HName = PacketBytes.ReadString(b, 8, 32);
        }
    }

    /// <summary>
    /// Message or /command typed as if by the user (at most 63 characters)
    /// </summary>
    public class IS_MST : IPacket, ISendable
    {
        public int Size { get { return 68; } }
        public PacketType Type { get { return PacketType.ISP_MST; } }
        public byte ReqI { get; set; }
        public string Msg { get; set; }

        byte[] ISendable.Pack(int inSimVersion)
        {
            byte[] b = PacketBytes.Header(Size, Type, ReqI, 0);
            PacketBytes.WriteString(b, 4, 64, Msg);
            return b;
        }
    }

    /// <summary>
    /// Extended chat message, not for commands (at most 95 characters)
    /// </summary>
    public class IS_MSX : IPacket, ISendable
    {
        public int Size { get { return 100; } }
        public PacketType Type { get { return PacketType.ISP_MSX; } }
        public byte ReqI { get; set; }
        public string Msg { get; set; }

        byte[] ISendable.Pack(int inSimVersion)
        {
            byte[] b = PacketBytes.Header(Size, Type, ReqI, 0);
            PacketBytes.WriteString(b, 4, 96, Msg);
            return b;
        }
    }

    /// <summary>
    /// Screen mode: Width and Height both 0 switch LFS to windowed mode
    /// </summary>
    public class IS_MOD : IPacket, ISendable
    {
        public int Size { get { return 20; } }
        public PacketType Type { get { return PacketType.ISP_MOD; } }
        public byte ReqI { get; set; }
        public int Bits16 { get; set; }
        /// <summary>Refresh rate (0 = default)</summary>
        public int RR { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }

        byte[] ISendable.Pack(int inSimVersion)
        {
            byte[] b = PacketBytes.Header(Size, Type, ReqI, 0);
            PacketBytes.Write(b, 4, BitConverter.GetBytes(Bits16));
            PacketBytes.Write(b, 8, BitConverter.GetBytes(RR));
            PacketBytes.Write(b, 12, BitConverter.GetBytes(Width));
            PacketBytes.Write(b, 16, BitConverter.GetBytes(Height));
            return b;
        }
    }

    /// <summary>
    /// New player, or a player leaving the pits
    /// </summary>
    public class IS_NPL : IPacket
    {
        public int Size { get { return 76; } }
        public PacketType Type { get { return PacketType.ISP_NPL; } }
        public byte ReqI { get; private set; }
        public byte PLID { get; private set; }
        public string PName { get; private set; }

        internal IS_NPL(byte[] b)
        {
            ReqI = b[2];
            PLID = b[3];
            PName = PacketBytes.ReadString(b, 8, 24);
        }
    }

    /// <summary>
    /// Player leaves the race
    /// </summary>
    public class IS_PLL : IPacket
    {
        public int Size { get { return 4; } }
        public PacketType Type { get { return PacketType.ISP_PLL; } }
        public byte ReqI { get; private set; }
        public byte PLID { get; private set; }

        internal IS_PLL(byte[] b)
        {
            ReqI = b[2];
            PLID = b[3];
        }
    }

    /// <summary>
    /// Car positions of up to 8 (16 from InSim 9) cars
    /// </summary>
    public class IS_MCI : IPacket
    {
        public int Size { get { return 4 + 28 * NumC; } }
        public PacketType Type { get { return PacketType.ISP_MCI; } }
        public byte ReqI { get; private set; }
        public byte NumC { get; private set; }
        public IList<CompCar> Info { get; private set; }

        internal IS_MCI(byte[] b)
        {
            ReqI = b[2];
            NumC = b[3];
            List<CompCar> info = new List<CompCar>(NumC);
            for (int i = 0; i < NumC && 4 + 28 * (i + 1) <= b.Length; i++)
            {
                info.Add(new CompCar(b, 4 + 28 * i));
            }
            Info = info;
        }
    }

    /// <summary>
    /// One car in IS_MCI
    /// </summary>
    public class CompCar
    {
        public ushort Node { get; private set; }
        public ushort Lap { get; private set; }
        public byte PLID { get; private set; }
        public byte Position { get; private set; }
        public CarInfo Info { get; private set; }
        /// <summary>Map position; 65536 = 1 metre</summary>
        public int X { get; private set; }
        public int Y { get; private set; }
        public int Z { get; private set; }
        /// <summary>32768 = 100 m/s</summary>
        public ushort Speed { get; private set; }
        /// <summary>Direction of travel; 32768 = 180 degrees</summary>
        public ushort Direction { get; private set; }
        /// <summary>Direction the car points; 32768 = 180 degrees</summary>
        public ushort Heading { get; private set; }
        /// <summary>Rate of change of heading; 16384 = 360 degrees a second</summary>
        public short AngVel { get; private set; }

        internal CompCar(byte[] b, int offset)
        {
            Node = BitConverter.ToUInt16(b, offset);
            Lap = BitConverter.ToUInt16(b, offset + 2);
            PLID = b[offset + 4];
            Position = b[offset + 5];
            Info = (CarInfo)b[offset + 6];
            X = BitConverter.ToInt32(b, offset + 8);
            Y = BitConverter.ToInt32(b, offset + 12);
            Z = BitConverter.ToInt32(b, offset + 16);
            Speed = BitConverter.ToUInt16(b, offset + 20);
            Direction = BitConverter.ToUInt16(b, offset + 22);
            Heading = BitConverter.ToUInt16(b, offset + 24);
            AngVel = BitConverter.ToInt16(b, offset + 26);
        }
    }

    /// <summary>
    /// Replay control: loads or seeks a replay; LFS replies with the replay's state
    /// </summary>
    public class IS_RIP : IPacket, ISendable
    {
        public int Size { get { return 80; } }
        public PacketType Type { get { return PacketType.ISP_RIP; } }
        public byte ReqI { get; set; }
        public ReplayError Error { get; private set; }
        public ReplayMode MPR { get; set; }
        /// <summary>Request: pause on arrival. Reply: paused now</summary>
        public bool Paused { get; set; }
        /// <summary>Request: where to go. Reply: current position</summary>
        public TimeSpan CTime { get; set; }
        /// <summary>Reply: length of the replay</summary>
        public TimeSpan TTime { get; private set; }
        /// <summary>Replay name without extension (empty = the loaded one)</summary>
        public string RName { get; set; }

        public IS_RIP()
        {
        }

        internal IS_RIP(byte[] b, int inSimVersion)
        {
            long unit = PacketBytes.TimeUnitTicks(inSimVersion);
            ReqI = b[2];
            Error = (ReplayError)b[3];
            MPR = (ReplayMode)b[4];
            Paused = b[5] != 0;
            CTime = TimeSpan.FromTicks(BitConverter.ToUInt32(b, 8) * unit);
            TTime = TimeSpan.FromTicks(BitConverter.ToUInt32(b, 12) * unit);
            RName = PacketBytes.ReadString(b, 16, 64);
        }

        byte[] ISendable.Pack(int inSimVersion)
        {
            byte[] b = PacketBytes.Header(Size, Type, ReqI, 0);
            b[4] = (byte)MPR;
            b[5] = (byte)(Paused ? 1 : 0);
            PacketBytes.Write(b, 8, BitConverter.GetBytes((uint)(CTime.Ticks / PacketBytes.TimeUnitTicks(inSimVersion))));
            PacketBytes.WriteString(b, 16, 64, RName);
            return b;
        }
    }

    /// <summary>
    /// Screenshot request; LFS replies with an IS_SSH when it is saved
    /// </summary>
    public class IS_SSH : IPacket, ISendable
    {
        public int Size { get { return 40; } }
        public PacketType Type { get { return PacketType.ISP_SSH; } }
        public byte ReqI { get; set; }
        /// <summary>0 = saved, 1 dedicated host, 2 corrupted packet, 3 could not save</summary>
        public byte Error { get; private set; }
        /// <summary>File name without extension (empty = LFS picks one)</summary>
        public string BMP { get; set; }

        public IS_SSH()
        {
        }

        internal IS_SSH(byte[] b)
        {
            ReqI = b[2];
            Error = b[3];
            BMP = PacketBytes.ReadString(b, 8, 32);
        }

        byte[] ISendable.Pack(int inSimVersion)
        {
            byte[] b = PacketBytes.Header(Size, Type, ReqI, 0);
            PacketBytes.WriteString(b, 8, 32, BMP);
            return b;
        }
    }
}
