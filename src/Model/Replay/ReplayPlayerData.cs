using System.Collections.ObjectModel;
using System.Windows.Media.Media3D;

using LFSRecord2.Misc;

using InSimDotNet.Packets;

namespace LFSRecord2.Model.Replay
{
  /// <summary>
  /// Store player information.
  /// </summary>
  public class ReplayPlayerData
  {
    //
    // Public properties
    //
    public int PlayerID { get; private set; }
    public string PlayerName { get; set; }
    public Collection<ReplayDataNode> DataNodes { get; private set; }

    //
    // Constructors
    //
    public ReplayPlayerData(int playerID)
      : this(playerID, "")
    {
    }

    /// <summary>
    /// Both constructors leave DataNodes as an empty collection, so it is never null.
    /// </summary>
    public ReplayPlayerData(int playerID, string playerName)
    {
      PlayerID = playerID;
      PlayerName = playerName;
      DataNodes = new Collection<ReplayDataNode>();
    }

    //
    // Public functions
    //

    /// <summary>
    /// Returns the first node in this player's data, that has MCI information in it.
    /// </summary>
    /// <returns>ReplayDataNode if one exists, otherwise null.</returns>
    public ReplayDataNode FirstMciNode()
    {
      // Scans in collection order, so the first matching node by position wins. An empty
      // collection or no MCI node gives null.
      foreach (ReplayDataNode node in DataNodes)
      {
        if (node.IsMciNode)
        {
          return node;
        }
      }
      return null;
    }
  }

  /// <summary>
  /// Stores an ISPacket and the replayTime when this packet occured.
  /// </summary>
  public class ReplayDataNode
  {
    public double ReplayTime { get; set; }
    public IPacket Packet { get; set; }
    public CompCarCustom MciInfo { get; set; }

    public bool IsMciNode
    {
      get
      {
        // Only MciInfo decides this; Packet is not checked.
        return (MciInfo == null) ? false : true;
      }
    }
  }
}
