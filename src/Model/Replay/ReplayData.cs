/*
 * Holds a replay's name, timing values and per-player lists of data nodes, and writes and reads
 * them in a binary format. The player lookups search Players in order. PostProcess rewrites node
 * times from a fixed step per MCI node. Save writes a header, then each player's ID, 24-byte UTF-8
 * name and nodes, and Load reads the same sequence back, so any change to field order or width in
 * one must be matched in the other. MCI nodes are written property by property through reflection,
 * while other nodes carry only their packet type and are dropped on load.
 */
using System;
using System.Linq;
using System.Text;
using System.Collections.ObjectModel;
using InSimDotNet.Packets;
using System.Reflection;
using LFSRecord2.Misc;

namespace LFSRecord2.Model.Replay
{
    /// <summary>
    /// Class for saving and loading replay data
    /// </summary>
    public class ReplayData
    {
        /// <summary>
        /// Written after the header and compared on load; a file whose version differs in either
        /// direction is rejected, so a layout change needs a new value here.
        /// </summary>
        private ushort _saveFileVersion = 1;

        public string ReplayName
        {
            get;
            set;
        }

        public ReplayTypes ReplayType
        {
            get
            {
                // The type comes from the last three characters, compared case-insensitively:
                // "race.MPR" and "race.mpr" both give Mpr. Names shorter than three characters
                // give NoReplay.
                if ( ReplayName.Length < 3 )
                    return ReplayTypes.NoReplay;

                switch( ReplayName.Substring( ReplayName.Length - 3 ).ToUpperInvariant() )
                {
                    case "SPR":
                        return ReplayTypes.Spr;
                    case "MPR":
                        return ReplayTypes.Mpr;
                    default:
                        return ReplayTypes.NoReplay;
                }
            }
        }

        public double ReplayLength
        {
            get;
            set;
        }

        public double RecordStartTime
        {
            get;
            set;
        }

        public double RecordEndTime
        {
            get;
            set;
        }

        public double CurRecordTime
        {
            get;
            set;
        }

        /// <summary>
        /// Get or set the player container
        /// </summary>
        public Collection< ReplayPlayerData > Players
        {
            get;
            set;
        }

        public ReplayData() : this( "" ){}

        public ReplayData( string replayName )
        {
            ReplayName = replayName;
            Players    = new Collection< ReplayPlayerData >();
        }

        /// <summary>
        /// Returns the first player whose ID matches, or null when none does; IDs are not checked
        /// for uniqueness here.
        /// </summary>
        public ReplayPlayerData GetPlayerByID( int playerID )
        {
            foreach( ReplayPlayerData player in Players)
            {
                if ( player.PlayerID == playerID )
                    return player;
            }

            return null;
        }

        /// <summary>
        /// Indices outside 0..Count-1, including negatives, return null instead of throwing.
        /// </summary>
        public ReplayPlayerData GetPlayerByIndex( int playerIndex )
        {
            if ( playerIndex >= 0 && playerIndex < Players.Count )
                return Players[ playerIndex ];

            return null;
        }

        public ReplayPlayerData GetPlayerByName( string playerName )
        {
            foreach( ReplayPlayerData player in Players)
            {
                if ( player.PlayerName == playerName )
                    return player;
            }

            return null;
        }

        /// <summary>
        /// The name comparison is exact and case-sensitive. The result is a position usable with
        /// GetPlayerByIndex, or -1 when no player matches.
        /// </summary>
        public int GetPlayerIndexByName( string playerName )
        {
            for ( int counter = 0; counter < Players.Count; ++counter )
            {
                if ( Players[ counter ].PlayerName == playerName )
                    return counter;
            }

            return -1;
        }

        /// <summary>
        /// Rebuilds every node time after each player's first node. The first time is kept, each
        /// MCI node advances a running time by a fixed step, and every other node takes the current
        /// running time. With InSim version 5 and nodes 10.00 (first), MCI, non-MCI, MCI, the
        /// result is 10.00, 10.04, 10.04, 10.08. Recorded times after the first node are discarded.
        /// </summary>
        public void PostProcess()
        {
            double prevTime;
            // The step per MCI node is 0.05 when the InSim version is 4 or lower, and 0.04
            // otherwise.
            double timeOffset = ( LfsRecordController.LfsState.InSimVersion <= 4 ) ? 0.05 : 0.04;

            foreach( ReplayPlayerData player in Players )
            {
                // Players without nodes are skipped, since reading index 0 would be out of range.
                if ( player.DataNodes.Count == 0 )
                    continue;

                prevTime = player.DataNodes[ 0 ].ReplayTime;

                for ( int counter = 1; counter < player.DataNodes.Count; ++counter )
                {
                    // If this is an MCI update node, take out the time of the packet
                    if ( player.DataNodes[ counter ].MciInfo != null )
                    {
                        prevTime += timeOffset;
                    }

                    // A non-MCI node gets the same time as the MCI node before it, or the first
                    // node's time if no MCI node has come yet.
                    player.DataNodes[ counter ].ReplayTime = prevTime;
                }
            }
        }

        /// <summary>
        /// Save the packet data to a readable file
        /// </summary>
        /// <param name="filePath">Path to save the data</param>
        public void Save( string filePath )
        {
            // File.Create overwrites an existing file. Both streams are closed when the inner Save
            // returns or throws.
            using( System.IO.FileStream fs = System.IO.File.Create( filePath ) )
            {
                using ( System.IO.BinaryWriter bfs = new System.IO.BinaryWriter( fs, Encoding.ASCII ) )
                {
                    Save( filePath, fs, bfs );
                }
            }
        }

        /// <summary>
        /// Save the packet data to a readable file
        /// </summary>
        /// <param name="filePath">Path to save the data</param>
        /// <param name="fs">Open file system</param>
        /// <param name="bfs">Open binary file system</param>
        public void Save( string filePath, System.IO.FileStream fs, System.IO.BinaryWriter bfs )
        {
            // Write appropriate header
            bfs.Write( FileHelper.StringToByteArray( "LFSRD" + '\0' ) );

            // Version
            bfs.Write( _saveFileVersion );

            // Replay name
            bfs.Write( FileHelper.StringToByteArray( ReplayName.PadRight( 64, '\0' ).Substring( 0, 64 ) ) );

            // Misc data
            bfs.Write( ReplayLength );
            bfs.Write( RecordStartTime );
            bfs.Write( RecordEndTime );

            // Number of players
            bfs.Write( Players.Count );

            Type myType;
            object obj;
            // Player names are encoded as UTF-8 here, independent of the ASCII encoding the writer
            // uses.
            Encoding u8 = new UTF8Encoding();

            byte[] name_u8; // player author name (in u8)
            foreach ( ReplayPlayerData player in Players )
            {
                // Player id
                bfs.Write( player.PlayerID );

                // Player name
                name_u8 = u8.GetBytes( player.PlayerName );

                // Write 24 chars of player name
                for ( int i = 0; i < name_u8.Length; ++i )
                {
                    // Names are cut at 24 bytes, not characters, so a longer UTF-8 name can be cut
                    // inside a multi-byte character.
                    if ( i == 24 )
                        break;

                    bfs.Write( name_u8[ i ] );
                }

                // Pads the name field to exactly 24 bytes: a 5-byte name gets 19 zero bytes. The
                // ASCII writer emits one byte per '\0' char. Names of 24 bytes or more get no
                // padding.
                for ( int i = name_u8.Length; i < 24; ++i )
                {
                    bfs.Write( '\0' );
                }

                // Number of datanodes
                bfs.Write( player.DataNodes.Count );

                foreach ( ReplayDataNode node in player.DataNodes )
                {
                    // Time
                    bfs.Write( node.ReplayTime );

                    // The uint.MaxValue marker tells Load to expect MCI properties; any other
                    // value is read back as a packet type.
                    if ( node.IsMciNode )
                    {
                        // Identifier that this is an MCI type node
                        bfs.Write( uint.MaxValue );

                        myType = node.MciInfo.GetType();

                        // Values are written in the order GetProperties returns them, and only
                        // when their runtime type is int, double, ushort, short or CompCarFlags
                        // (the flags as a 4-byte int). Other types and null values write nothing.
                        // Load walks CompCarCustom the same way, so both sides rely on matching
                        // property order and types.
                        foreach ( PropertyInfo prop in myType.GetProperties() )
                        {
                            obj = prop.GetValue( node.MciInfo, null );

                            if ( obj is int )
                                bfs.Write( (int)obj );
                            else if ( obj is double )
                                bfs.Write( (double)obj );
                            else if ( obj is ushort )
                                bfs.Write( (ushort)obj );
                            else if ( obj is short )
                                bfs.Write( (short)obj );
                            else if ( obj is CompCarFlags )
                                bfs.Write( (int)( (CompCarFlags)obj ) );
                        }
                    }
                    else
                    {
                        // Identifier for other nodes
                        bfs.Write( (int)node.Packet.Type );

                        myType = node.Packet.GetType();

                        foreach ( PropertyInfo prop in myType.GetProperties() )
                        {
                            if ( prop.Name == "Size" )
                                continue;
                            if ( prop.Name == "ReqI" )
                                continue;
                            if ( prop.Name == "Type" )
                                continue;

                            obj = prop.GetValue( node.Packet, null );
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Load t class from the specified file
        /// </summary>
        /// <param name="filePath">Path to read the data</param>
        public void Load( string filePath )
        {
            // Players is emptied before reading and again if anything throws, so a failed load
            // leaves no partial player list. The name and timing properties may already hold
            // values read from the file.
            try
            {
                Players.Clear();

                // Open file
                using ( System.IO.FileStream fs = System.IO.File.OpenRead( filePath ) )
                {
                    // The ASCII reader matches the writer Save uses, so each char read consumes
                    // one byte.
                    using ( System.IO.BinaryReader bfs = new System.IO.BinaryReader( fs, Encoding.ASCII ) )
                    {
                        Load( filePath, fs, bfs );
                    }
                }
            }
            catch
            {
                Players.Clear();
                throw;
            }
        }

        /// <summary>
        /// Load the data class from the specified file
        /// </summary>
        /// <param name="filePath">Path to read the data</param>
        /// <param name="fs">Open file socket</param>
        /// <param name="bfs">Open file binary socket</param>
        public void Load( string filePath, System.IO.FileStream fs, System.IO.BinaryReader bfs )
        {
            // Check minimum file length and the file header
            if ( fs.Length < 100 || FileHelper.CharArrayToString( bfs.ReadChars( 6 ) ) != "LFSRD" )
            {
                // The fixed fields before the players take 100 bytes: 6 header chars, a 2-byte
                // version, 64 name chars, three 8-byte doubles and a 4-byte player count. Shorter
                // files are rejected before anything is read.
                throw new ReplayDataLoadException( "Error loading replay data :\n\nFile does not appear to be a LFSRecord Replay Data file" );
            }

            // Check version
            if ( bfs.ReadUInt16() != _saveFileVersion )
            {
                throw new ReplayDataLoadException( "Error loading replay data :\n\nOutdated file version" );
            }

            // Read as a fixed 64-character field, matching the padded or cut name that Save
            // writes.
            ReplayName = FileHelper.CharArrayToString( bfs.ReadChars( 64 ) );

            // Misc data
            ReplayLength     = bfs.ReadDouble();
            RecordStartTime = bfs.ReadDouble();
            RecordEndTime   = bfs.ReadDouble();

            // Number of players
            int playerCount = bfs.ReadInt32();

            // Check for a reasonable number of players
            if ( playerCount > 255 )
            {
                // A count above 255 is treated as corrupt. A negative count passes this check and
                // simply reads no players.
                throw new ReplayDataLoadException( "Error loading replay data :\n\nImpossible number of players detected." );
            }

            // Each player is a 4-byte ID, 24 bytes of UTF-8 name and a 4-byte node count, followed
            // by that many nodes.
            for ( int playerIndex = 0; playerIndex < playerCount; playerIndex++ )
            {
                // Player id and name
                ReplayPlayerData player = new ReplayPlayerData( bfs.ReadInt32(), FileHelper.ByteArrayToUtf8( bfs.ReadBytes( 24 ) ) );

                // Number of datanodes contained in this player
                int nodeCount = bfs.ReadInt32();

                for ( int nodeIndex = 0; nodeIndex < nodeCount; nodeIndex++ )
                {
                    ReplayDataNode node = new ReplayDataNode();

                    // Replay node time
                    node.ReplayTime = bfs.ReadDouble();

                    // Read as unsigned so the uint.MaxValue MCI marker compares directly; other
                    // values are the packet type Save wrote as a 4-byte int.
                    uint packet_type = bfs.ReadUInt32();
                    if ( packet_type == uint.MaxValue )
                    {
                        CompCarCustom mci = new CompCarCustom();

                        Type myType;
                        object obj;
                        myType = mci.GetType();

                        // Each property's width is chosen from the value a fresh CompCarCustom
                        // holds, so fields are filled in the same order and with the same widths
                        // Save used.
                        foreach ( PropertyInfo prop in myType.GetProperties() )
                        {
                            obj = prop.GetValue( mci, null );

                            if ( obj is int )
                                prop.SetValue( mci, bfs.ReadInt32(), null );
                            else if ( obj is double )
                                prop.SetValue( mci, bfs.ReadDouble(), null );
                            else if ( obj is ushort )
                                prop.SetValue( mci, bfs.ReadUInt16(), null );
                            else if ( obj is short )
                                prop.SetValue( mci, bfs.ReadInt16(), null );
                            else if ( obj is CompCarFlags )
                                prop.SetValue( mci, bfs.ReadInt32(), null );
                        }

                        node.MciInfo = mci;
                    }
                    else
                    {
                        // Check that the packet type is valid
                        try
                        {
                            // A value not defined in PacketType fails here. That exception, or any
                            // thrown by the conversion, is wrapped in ReplayDataLoadException.
                            PacketType t = (PacketType)Enum.ToObject( typeof( PacketType ), packet_type );
                            if ( !Enum.IsDefined( typeof( PacketType ), t ) )
                                throw new ArgumentOutOfRangeException( "packet_type" );
                        }
                        catch ( Exception e )
                        {
                            throw new ReplayDataLoadException( "Error loading replay data :\n\nInvalid packet type detected", e );
                        }

                        // Only the type of such a node is stored, no packet: it is not kept, as it could not be saved again
                        continue;
                    }

                    // Only MCI nodes reach this point. Save writes nothing after a non-MCI node's
                    // type, so skipping such a node keeps the reader aligned with the next node.
                    player.DataNodes.Add( node );
                }

                // A player is added only after all its nodes are read, so an exception partway
                // through leaves it out.
                Players.Add( player );
            }
        }
    }
}
