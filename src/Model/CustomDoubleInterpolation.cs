namespace LFSRecord2.Model
{
    /// <summary>
    /// Interpolation of double values.
    /// </summary>
    public static class CustomDoubleInterpolation
    {
        /// <summary>
        /// Interpolates between two angles in degrees the short way round (through 0/360 when that is shorter).
        /// The result is in the range [0, 360).
        /// </summary>
        public static double InterpolateLinearOrientationShortestRoute(double from, double to, double t)
        {
            // C# % keeps the sign of the left operand, so diff lies in (-360, 360) before it is
            // folded into [-180, 180]. For example, from 350 to 10 gives -340, then +20. At t =
            // 0.5 that yields 0.
            double diff = (to - from) % 360.0;
            if (diff > 180.0)
            {
                diff -= 360.0;
            }
            else if (diff < -180.0)
            {
                diff += 360.0;
            }

            double result = (from + diff * t) % 360.0;
            return (result < 0) ? result + 360.0 : result;
        }
    }
}
