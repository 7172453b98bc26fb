namespace LFSRecord2.Model
{
    /// <summary>
    /// Identifies one player's data in a replay data file: the file, the player's name and the player's index in the file.
    /// Two idents are equal when all three match.
    /// </summary>
    public class RDIdent
    {
        /// <summary>
        /// Gets or sets the path of the replay data file.
        /// </summary>
        public string ReplayFilePath { get; set; }

        /// <summary>
        /// Gets or sets the player's name.
        /// </summary>
        public string PlayerName { get; set; }

        /// <summary>
        /// Gets or sets the player's index in the replay data file.
        /// </summary>
        public int PlayerIndex { get; set; }

        /// <summary>
        /// Initializes a new empty instance of the <see cref="RDIdent" /> class (empty strings, player index 0).
        /// </summary>
        public RDIdent()
            : this("", "", 0)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RDIdent" /> class.
        /// </summary>
        public RDIdent(string replayFilePath, string playerName, int playerIndex)
        {
            // Null arguments become empty strings, so Equals, GetHashCode and == never meet a null
            // field.
            ReplayFilePath = replayFilePath ?? "";
            PlayerName = playerName ?? "";
            PlayerIndex = playerIndex;
        }

        public override bool Equals(object obj)
        {
            RDIdent other = obj as RDIdent;
            return other != null && ReplayFilePath == other.ReplayFilePath && PlayerName == other.PlayerName && PlayerIndex == other.PlayerIndex;
        }

        public override int GetHashCode()
        {
            // The NUL separator keeps ("ab", "c") and ("a", "bc") from joining into the same
            // string. All three fields feed the hash, so equal idents always hash alike.
            return (ReplayFilePath + "\0" + PlayerName).GetHashCode() ^ PlayerIndex;
        }

        public static bool operator ==(RDIdent a, RDIdent b)
        {
            // Two nulls, or the same instance, are equal. This check comes first so that a null
            // left operand never reaches Equals.
            if (ReferenceEquals(a, b))
            {
                return true;
            }
            if (ReferenceEquals(a, null))
            {
                return false;
            }
            // Equals returns false when b is null.
            return a.Equals(b);
        }

        public static bool operator !=(RDIdent a, RDIdent b)
        {
            return !(a == b);
        }
    }
}
