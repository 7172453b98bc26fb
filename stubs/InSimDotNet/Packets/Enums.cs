// A small replacement for the InSimDotNet library, written for LFSRecord2 from its calls: the InSim
// enumerations, with the values of LFS's InSim protocol description.
using System;

namespace InSimDotNet.Packets
{
    /// <summary>
    /// ISP_ packet identifiers (header byte 1) of the packets this library sends or reads
    /// </summary>
    public enum PacketType
    {
        ISP_NONE = 0,
        ISP_ISI = 1,
        ISP_VER = 2,
        ISP_TINY = 3,
        ISP_SMALL = 4,
        ISP_STA = 5,
        ISP_SCH = 6,
        ISP_SFP = 7,
        ISP_CPP = 9,
        ISP_ISM = 10,
        ISP_MST = 13,
        ISP_MOD = 15,
        ISP_NPL = 21,
        ISP_PLL = 23,
        ISP_MCI = 38,
        ISP_MSX = 39,
        ISP_RIP = 48,
        ISP_SSH = 49
    }

    /// <summary>
    /// TINY_ subtypes of IS_TINY
    /// </summary>
    public enum TinyType
    {
        TINY_NONE = 0,
        TINY_VER = 1,
        TINY_CLOSE = 2,
        TINY_PING = 3,
        TINY_REPLY = 4,
        TINY_VTC = 5,
        TINY_SCP = 6,
        TINY_SST = 7,
        TINY_GTH = 8,
        TINY_MPE = 9,
        TINY_ISM = 10,
        TINY_REN = 11,
        TINY_CLR = 12,
        TINY_NCN = 13,
        TINY_NPL = 14,
        TINY_RES = 15,
        TINY_NLP = 16,
        TINY_MCI = 17,
        TINY_REO = 18,
        TINY_RST = 19,
        TINY_AXI = 20,
        TINY_AXC = 21,
        TINY_RIP = 22
    }

    /// <summary>
    /// SMALL_ subtypes of IS_SMALL (the value travels in UVal)
    /// </summary>
    public enum SmallType
    {
        SMALL_NONE = 0,
        SMALL_SSP = 1,
        SMALL_SSG = 2,
        SMALL_VTA = 3,
        SMALL_TMS = 4,
        SMALL_STP = 5,
        SMALL_RTP = 6,
        SMALL_NLI = 7
    }

    /// <summary>
    /// ISF_ flags of IS_ISI
    /// </summary>
    [Flags]
    public enum InSimFlags
    {
        ISF_RES_0 = 1,
        ISF_RES_1 = 2,
        ISF_LOCAL = 4,
        ISF_MSO_COLS = 8,
        ISF_NLP = 16,
        ISF_MCI = 32,
        ISF_CON = 64,
        ISF_OBH = 128,
        ISF_HLV = 256,
        ISF_AXM_LOAD = 512,
        ISF_AXM_EDIT = 1024,
        ISF_REQ_JOIN = 2048,
        ISF_SET = 4096
    }

    /// <summary>
    /// ISS_ state flags (IS_STA.Flags, IS_SFP.Flag, IS_CPP.Flags)
    /// </summary>
    [Flags]
    public enum StateFlags
    {
        ISS_GAME = 1,
        ISS_REPLAY = 2,
        ISS_PAUSED = 4,
        ISS_SHIFTU = 8,
        ISS_DIALOG = 16,
        ISS_SHIFTU_FOLLOW = 32,
        ISS_SHIFTU_NO_OPT = 64,
        ISS_SHOW_2D = 128,
        ISS_FRONT_END = 256,
        ISS_MULTI = 512,
        ISS_MPSPEEDUP = 1024,
        ISS_WINDOWED = 2048,
        ISS_SOUND_MUTE = 4096,
        ISS_VIEW_OVERRIDE = 8192,
        ISS_VISIBLE = 16384,
        ISS_TEXT_ENTRY = 32768
    }

    /// <summary>
    /// In-game view identifiers (IS_STA.InGameCam, IS_CPP.InGameCam)
    /// </summary>
    public enum ViewIndentifier
    {
        VIEW_FOLLOW = 0,
        VIEW_HELI = 1,
        VIEW_CAM = 2,
        VIEW_DRIVER = 3,
        VIEW_CUSTOM = 4,
        VIEW_MAX = 5,
        VIEW_ANOTHER = 255
    }

    /// <summary>
    /// IS_RIP.MPR: single player or multiplayer replay
    /// </summary>
    public enum ReplayMode
    {
        Spr = 0,
        Mpr = 1
    }

    /// <summary>
    /// RIP_ error codes of IS_RIP
    /// </summary>
    public enum ReplayError
    {
        RIP_OK = 0,
        RIP_ALREADY = 1,
        RIP_DEDICATED = 2,
        RIP_WRONG_MODE = 3,
        RIP_NOT_REPLAY = 4,
        RIP_CORRUPTED = 5,
        RIP_NOT_FOUND = 6,
        RIP_UNLOADABLE = 7,
        RIP_DEST_OOB = 8,
        RIP_UNKNOWN = 9,
        RIP_USER = 10,
        RIP_OOS = 11,
        /// <summary>Not an LFS code (LFS never sends it): the program's own error for a replay name that is not .spr or .mpr</summary>
        RIP_NULL_RNAME = 255
    }

    /// <summary>
    /// CCI_ flags of CompCar.Info
    /// </summary>
    [Flags]
    public enum CarInfo
    {
        CCI_BLUE = 1,
        CCI_YELLOW = 2,
        CCI_OOB = 4,
        CCI_RETIRED = 8,
        CCI_LAG = 32,
        CCI_FIRST = 64,
        CCI_LAST = 128
    }

    /// <summary>
    /// The CCI_ flags of CompCar.Info under the name the replay data file uses (same values as CarInfo)
    /// </summary>
    [Flags]
    public enum CompCarFlags
    {
        CCI_BLUE = 1,
        CCI_YELLOW = 2,
        CCI_OOB = 4,
        CCI_RETIRED = 8,
        CCI_LAG = 32,
        CCI_FIRST = 64,
        CCI_LAST = 128
    }
}
