namespace LFSRecord2.Model
{
    /// <summary>
    /// Easing of the time between two key frames.
    /// </summary>
    public static class CustomDoubleEase
    {
        /// <summary>
        /// The ease value of a key frame without easing: with it on both sides, time runs evenly.
        /// 0 is the strongest easing (the value starts or stops at zero speed).
        /// </summary>
        public const double NoEase = 1.0 / 3;

        /// <summary>
        /// Returns the eased time for a normalized time between two key frames: a cubic bezier curve from 0 to 1 with its
        /// control points at easeOut (of the key frame left behind) and 1 - easeIn (of the key frame ahead).
        /// </summary>
        /// <param name="t">The normalized time, 0 at the first key frame and 1 at the second.</param>
        /// <param name="easeOut">The ease out value of the first key frame.</param>
        /// <param name="easeIn">The ease in value of the second key frame.</param>
        public static double EasingCore(double t, double easeOut, double easeIn)
        {
            // With easeOut = easeIn = NoEase this reduces to t, so time runs evenly. With both at
            // 0 and t = 0.25 it gives 0.15625, a slow start.
            double u = 1 - t;
            return 3 * u * u * t * easeOut + 3 * u * t * t * (1 - easeIn) + t * t * t;
        }
    }
}
