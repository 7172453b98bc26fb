namespace LFSRecord2.Misc
{
    /// <summary>
    /// Helper class for LFS-specific operations
    /// </summary>
    public static class LfsHelper
    {
        /// <summary>
        /// Equals 65536 / 360: a full turn is 65536 units, so 90 degrees is 16384.
        /// </summary>
        public const double LfsDegMult = 182.04444444444445; // lfs rotation units per degree

        /// <summary>
        /// long name for short track string from lfs
        /// </summary>
        /// <param name="shortTrack">LFS short track string like BL2R</param>
        /// <returns></returns>
        public static string ShortToLongTrack(string shortTrack)
        {
            string result = "";
            // Only the first two characters are read, so BL1 and BL2R both give Blackwood; shorter
            // input throws and an unmatched prefix returns empty.
            switch (shortTrack.Substring(0, 2))
            {
                case "BL":
                    result = "Blackwood";
                    break;
                case "SO":
                    result = "South City";
                    break;
                case "FE":
                    result = "Fern Bay";
                    break;
                case "AU":
                    result = "Autocross";
                    break;
                case "WE":
                    result = "Westhill";
                    break;
                case "KY":
                    result = "Kyoto Ring";
                    break;
                case "AS":
                    result = "Aston";
                    break;
            }

            return result;
        }
    }
}
