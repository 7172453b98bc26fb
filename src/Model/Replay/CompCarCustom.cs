using InSimDotNet.Packets;

namespace LFSRecord2.Model.Replay
{
    /// <summary>
    /// The values of one CompCar (IS_MCI) that replay data keeps.
    /// ReplayData saves and loads the public properties in this order, so they may only be
    /// of type int, double, ushort, short or CompCarFlags, with public setters.
    /// </summary>
    public class CompCarCustom
    {
        /// <summary>
        /// Current node on the track path
        /// </summary>
        public ushort Node { get; set; }

        public ushort Lap { get; set; }

        /// <summary>
        /// Player id. ImportRpdFromLfs uses it to find the player a car's data belongs to.
        /// </summary>
        public int PLID { get; set; }

        /// <summary>
        /// Race position (0 = unknown, 1 = leader)
        /// </summary>
        public int Position { get; set; }

        /// <summary>
        /// CCI_ flags
        /// </summary>
        public CompCarFlags Info { get; set; }

        /// <summary>
        /// Map position in LFS units (65536 = 1 metre)
        /// </summary>
        public int X { get; set; }

        /// <summary>
        /// Same units as X: 131072 is 2 metres.
        /// </summary>
        public int Y { get; set; }

        public int Z { get; set; }

        /// <summary>
        /// Speed (32768 = 100 m/s)
        /// </summary>
        public ushort Speed { get; set; }

        /// <summary>
        /// Direction of travel (32768 = 180 degrees)
        /// </summary>
        public ushort Direction { get; set; }

        /// <summary>
        /// Direction the car points (32768 = 180 degrees)
        /// </summary>
        public ushort Heading { get; set; }

        /// <summary>
        /// Rate of change of heading (16384 = 360 degrees a second)
        /// </summary>
        public short AngVel { get; set; }

        /// <summary>
        /// Used by ReplayData.Load, which then sets each property from the file in property order.
        /// </summary>
        public CompCarCustom()
        {
        }

        /// <summary>
        /// Copies one car of an IS_MCI packet. Adding, removing or retyping a property here changes
        /// the saved file layout.
        /// </summary>
        public CompCarCustom(CompCar car)
        {
            Node = car.Node;
            Lap = car.Lap;
            PLID = car.PLID;
            Position = car.Position;
            // Kept as CompCarFlags, which ReplayData writes and reads as a 4-byte int.
            Info = (CompCarFlags)car.Info;
            X = car.X;
            Y = car.Y;
            Z = car.Z;
            Speed = car.Speed;
            Direction = car.Direction;
            Heading = car.Heading;
            AngVel = car.AngVel;
        }
    }
}
