using LFSRecord2.Model.Replay;

namespace LFSRecord2.Model
{
    /// <summary>
    /// The heading of a replay data layer in degrees: read from the layer's replay data at each frame (negated as the
    /// controller negates it for LFS's camera), not edited by the user.
    /// Without replay data it keeps its current value.
    /// </summary>
    public class CompLayerPropertyDoubleRD : CompLayerPropertyDouble
    {
        /// <summary>
        /// Degrees per LFS heading unit (32768 = 180 degrees).
        /// </summary>
        private const double DegreesPerLfsUnit = 180.0 / 32768.0;

        public CompLayerPropertyDoubleRD(CompLayerBase parentLayer, int propertyIndex, string propertyName, double defaultValue, LayerPropertyValueMeaning propertyValueMeaning)
            : base(parentLayer, propertyIndex, propertyName, defaultValue, propertyValueMeaning)
        {
            IsEditable = false;
        }

        /// <summary>
        /// Keys and bindings are ignored, and the value comes only from the replay nodes. For
        /// example, a heading of 16384 becomes -90 degrees.
        /// </summary>
        public override object GetValueAtFrame(int frame)
        {
            CompCarCustom car1, car2;
            double t;
            if (!CompLayerPropertyPoint3DRD.FindMciNodes((CompLayerReplayData)ParentLayer, frame, out car1, out car2, out t))
            {
                // Without replay data, the last value set is kept.
                return CurrentValue;
            }
            return CustomDoubleInterpolation.InterpolateLinearOrientationShortestRoute(-car1.Heading * DegreesPerLfsUnit, -car2.Heading * DegreesPerLfsUnit, t);
        }
    }
}
