using System.Text;

namespace LFSRecord2.Misc
{
    /// <summary>
    /// Helper class for LFS strings
    /// </summary>
    public static class StringHelper
    {
        /// <summary>
        /// Removes LFS's colour codes (^0 to ^9) from a string, like a player name.
        /// "^^" (an escaped ^) is kept, so the character after it is not taken as a colour.
        /// </summary>
        /// <param name="text">String from LFS</param>
        /// <returns></returns>
        public static string StripColors(string text)
        {
            if (text == null)
            {
                return "";
            }

            StringBuilder result = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == '^' && i + 1 < text.Length)
                {
                    char next = text[i + 1];
                    if (next >= '0' && next <= '9')
                    {
                        i++;
                        continue;
                    }
                    if (next == '^')
                    {
                        result.Append("^^");
                        i++;
                        continue;
                    }
                }
                result.Append(text[i]);
            }

            return result.ToString();
        }
    }
}
