using System;

using InSimDotNet;
using InSimDotNet.Packets;
using LFSRecord2.Events;
using LFSRecord2.Misc;

namespace LFSRecord2.Model
{
  /// <summary>
  /// Keeps track of the LFS state.
  /// </summary>
  public class LfsState
  {
    public string CurrentReplayName { get; set; }
    public float ReplaySpeed { get; set; }
    public StateFlags Flags { get; set; }
    public ViewIndentifier InGameCam { get; set; }
    public int ViewPLID { get; set; } //player currently in view (0 = none)
    public int NumP { get; set; }  //number of players in race
    public int NumConns { get; set; } //number of connections including host
    public int NumFinished { get; set; }
    public int RaceInProg { get; set; } //0 - no race   1 - race   2 - qualifying
    public int QualMins { get; set; }
    public int RaceLaps { get; set; }
    public string Track { get; set; }
    public int Weather { get; set; }
    public int Wind { get; set; }
    public string HName { get; set; }
    public bool ShiftUInternal { get; set; } //use the shift+u menu, or lrfs.shiftu menu?
    public bool HasSynced;
    public int InSimVersion { get; private set; }

    public LfsState()
    {
      CurrentReplayName = "";
      ShiftUInternal = true;
    }

    public void InSimVer(InSim insim, IS_VER ver)
    {
			InSimVersion = ver.InSimVer;
    }

    public void StateInfo(InSim insim, IS_STA sta)
    {
      // Compared before Track is overwritten below; taking it after the copy would always give
      // false. While Track is still unset, a non-null track in the first packet counts as a
      // change.
      bool bChangedTrack = (Track != sta.Track);

      // Every field is overwritten on each state packet, so these always hold the latest values
      // LFS sent.
      ReplaySpeed = sta.ReplaySpeed;
      Flags = sta.Flags;
      InGameCam = sta.InGameCam;
      ViewPLID = sta.ViewPLID;
      NumP = sta.NumP;
      NumConns = sta.NumConns;
      NumFinished = sta.NumFinished;
      RaceInProg = sta.RaceInProg;
      QualMins = sta.QualMins;
      RaceLaps = sta.RaceLaps;
      Track = sta.Track;
      Weather = sta.Weather;
      Wind = sta.Wind;

      //broadcast that this track has been changed
      string trackName = LfsHelper.ShortToLongTrack(Track);
      // A track whose long name comes back empty is never published, even when it changed.
      if (trackName.Length > 0)
      {
        if (bChangedTrack)
        {
          ServicesFactory.EventService.GetEvent<Events.TrackChangedEvent>().Publish(trackName);
        }
      }
    }

    public void InSimMulti(InSim insim, IS_ISM ism)
    {
      HName = ism.HName;
    }
  }
}
