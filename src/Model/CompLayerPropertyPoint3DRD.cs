using System.Windows.Media.Media3D;
using LFSRecord2.Model.Replay;

namespace LFSRecord2.Model
{
    /// <summary>
    /// The position of a replay data layer: read from the layer's replay data at each frame (in metres, Y flipped as the
    /// controller flips it for LFS's camera), not edited by the user.
    /// Without replay data it keeps its current value.
    /// </summary>
    public class CompLayerPropertyPoint3DRD : CompLayerPropertyPoint3D
    {
        /// <summary>
        /// LFS position units per metre.
        /// </summary>
        private const double LfsUnitsPerMetre = 65536.0;

        public CompLayerPropertyPoint3DRD(CompLayerBase parentLayer, int propertyIndex, string propertyName, Point3D defaultValue, LayerPropertyValueMeaning propertyValueMeaning)
            : base(parentLayer, propertyIndex, propertyName, defaultValue, propertyValueMeaning)
        {
            IsEditable = false;
        }

        public override object GetValueAtFrame(int frame)
        {
            CompCarCustom car1, car2;
            double t;
            if (!FindMciNodes((CompLayerReplayData)ParentLayer, frame, out car1, out car2, out t))
            {
                return new Point3D(CurrentXValue, CurrentYValue, CurrentZValue);
            }
            // Each axis is interpolated in LFS units, then divided, with Y negated. For example, X
            // 131072 becomes 2 metres. When car1 and car2 are the same node, t is 0.
            return new Point3D((car1.X + (car2.X - car1.X) * t) / LfsUnitsPerMetre,
                               -(car1.Y + (car2.Y - car1.Y) * t) / LfsUnitsPerMetre,
                               (car1.Z + (car2.Z - car1.Z) * t) / LfsUnitsPerMetre);
        }

        /// <summary>
        /// Finds the car data around the layer's replay time at the given frame (its Time Offset value is the replay time):
        /// the MCI nodes before and after it and the fraction t between them (0 before the first and after the last node).
        /// Returns false when the layer has no loaded replay data or the player has no MCI nodes.
        /// </summary>
        internal static bool FindMciNodes(CompLayerReplayData layer, int frame, out CompCarCustom car1, out CompCarCustom car2, out double t)
        {
            car1 = car2 = null;
            t = 0;
            ReplayPlayerData player = layer.CurrentReplayPlayerData(frame);
            if (player == null)
            {
                return false;
            }

            // DataNodes must be in ascending ReplayTime order, because the first MCI node later
            // than replayTime ends the search.
            double replayTime = layer.CurrentReplayTimeOffset(frame);
            ReplayDataNode before = null;
            foreach (ReplayDataNode node in player.DataNodes)
            {
                if (!node.IsMciNode)
                {
                    continue;
                }
                // The test is strictly greater, so a node exactly at replayTime becomes the
                // earlier node and gives t of 0.
                if (node.ReplayTime > replayTime)
                {
                    car2 = node.MciInfo;
                    if (before == null)
                    {
                        car1 = car2;
                    }
                    else
                    {
                        car1 = before.MciInfo;
                        // The divisor is always positive because before.ReplayTime <= replayTime <
                        // node.ReplayTime, so t lies in [0, 1).
                        t = (replayTime - before.ReplayTime) / (node.ReplayTime - before.ReplayTime);
                    }
                    return true;
                }
                before = node;
            }

            if (before == null)
            {
                return false;
            }
            // Past the last MCI node, that node's data is held.
            car1 = car2 = before.MciInfo;
            return true;
        }
    }
}
