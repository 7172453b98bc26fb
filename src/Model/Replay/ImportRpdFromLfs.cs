/*
 * Drives a running LFS instance over InSim to check a list of replays and to record per-car
 * position data from one of them into a ReplayData. The work is asynchronous: each step sends a
 * request, and the reply handler, steered by _currentAction, sends the next one. Checking loads
 * each valid RInfo entry in turn with one IS_RIP per entry. Recording seeks to the start time,
 * asks IS_STA for the player count, gathers IS_NPL players and then stores MCI packets until the
 * end time. Results and failures go out through the events, and Cancel ends any run.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.IO;
using System.Threading;

using InSimDotNet;
using InSimDotNet.Packets;

using LFSRecord2.Misc;

namespace LFSRecord2.Model.Replay
{
	/// <summary>
	/// After Cancel or Dispose the connection and RInfo are null, so an instance can't start
	/// another check or recording.
	/// </summary>
	public class ImportRpdFromLfs:IDisposable
	{
    //
    // Private variables
    //
    private CurrentActions _currentAction;
    /// <summary>
    /// Connection given by the caller; Dispose sets it to null.
    /// </summary>
    private InSim _insim;
    /// <summary>
    /// Index into RInfo of the replay being checked or recorded; -1 means no valid replay remains.
    /// </summary>
    private int _currentRInfoIndex = 0;

    //
    // Enumerations
    //
    public enum CurrentActions
    {
      /// <summary>
      /// No run in progress.
      /// </summary>
      Idle,
      /// <summary>
      /// Loading each valid replay at time zero to record its length and error code.
      /// </summary>
      CheckingReplay,
      /// <summary>
      /// Seeking to the record start, then collecting the player count and the players.
      /// </summary>
      RecordPrepare,
      /// <summary>
      /// Capturing MCI data; for SPR replays the seek time also steps one second per IS_RIP reply.
      /// </summary>
      Recording
    }

    //
    // Public properties
    //
    public Collection<ImportRpdSectionInfo> RInfo
    {
      get;
      private set;
    }

    /// <summary>
    /// Filled during recording and passed to ReplayRecordingCompleted after PostProcess.
    /// </summary>
    public ReplayData RData
    {
      get;
      private set;
    }

    //
    // Constructor
    //
    public ImportRpdFromLfs(InSim insim)
    {
      _insim = insim;
      RInfo = new Collection<ImportRpdSectionInfo>();
      RData = new ReplayData();
    }

    //
    // Public functions
    //
    public void CheckReplay()
    {
      // With nothing to check, completion is reported at once with the empty collection.
      if (RInfo.Count == 0)
      {
        OnReplayCheckComplete(new ReplayCheckCompletedEventArgs(RInfo));
        return;
      }

      // Resetting to -1 first makes nextValidRInfoIndex search from index 0.
      _currentRInfoIndex = -1;
      _currentRInfoIndex = nextValidRInfoIndex();

      if (_currentRInfoIndex == -1)
      {
        // RIP_OK is passed because LFS reported no error; the failure is that every entry has
        // ReplayType NoReplay.
        OnReplayRecordingError(new ReplayRecordingErrorEventArgs(ReplayError.RIP_OK, "No valid replays in project. Check replay filename extensions."));
        return;
      }

      _currentAction = CurrentActions.CheckingReplay;

      // The binding stays until the last replay has been checked, and each IS_RIP reply moves on
      // to the next entry.
      _insim.Bind<IS_RIP>(onReplayConfirm);

      // When the ISS_SHIFTU state flag is set, character 27 (Escape) is sent first, then /entry,
      // and the 300 ms pause gives LFS time to act on them before the replay request.
      if ((LfsRecordController.LfsState.Flags & StateFlags.ISS_SHIFTU) > 0)
      {
        _insim.Send(new IS_SCH { CharB = (char)27 });
      }
      _insim.Send("/entry");
      Thread.Sleep(300);
      setReplay(_currentRInfoIndex, TimeSpan.Zero);
    }

    /// <summary>
    /// Returns the first index above _currentRInfoIndex whose ReplayType is not NoReplay, or -1.
    /// Example: types [Spr, NoReplay, Mpr] give 0 when starting from -1, then 2, then -1.
    /// </summary>
    private int nextValidRInfoIndex()
    {
      for (int i = 0; i < RInfo.Count; i++)
      {
        if (RInfo[i].ReplayType != ReplayTypes.NoReplay && (i > _currentRInfoIndex))
        {
          return i;
        }
      }
      return -1;
    }

    private void setReplay(int rInfoIndex, TimeSpan cTime)
    {
      // Asks LFS to load the replay paused at cTime; LFS replies with an IS_RIP that
      // onReplayConfirm handles. The mode follows ReplayType and the name is sent without its
      // extension.
      _insim.Send(new IS_RIP
      {
        ReqI = 1,
        MPR = (RInfo[rInfoIndex].ReplayType == ReplayTypes.Mpr) ? ReplayMode.Mpr : ReplayMode.Spr,
        Paused = true,
        CTime = cTime,
        RName = Path.GetFileNameWithoutExtension(RInfo[rInfoIndex].ReplayName)
      });
    }

    /// <summary>
    /// Handles every IS_RIP reply according to _currentAction; the block after the switch moves the
    /// check loop on for both success and error codes.
    /// </summary>
    private void onReplayConfirm(InSim insim, IS_RIP rip)
    {
      switch (rip.Error)
      {
        case ReplayError.RIP_DEDICATED:
        case ReplayError.RIP_WRONG_MODE:
        case ReplayError.RIP_NULL_RNAME:
        case ReplayError.RIP_NOT_FOUND:
        case ReplayError.RIP_CORRUPTED:
        case ReplayError.RIP_NOT_REPLAY:
        case ReplayError.RIP_UNLOADABLE:
        case ReplayError.RIP_DEST_OOB:
        case ReplayError.RIP_UNKNOWN:
        case ReplayError.RIP_USER:
          // While checking, errors are not fatal: they fall through to the code below, which
          // stores the code on the entry. In any other state Cancel sets Idle, so that code is
          // skipped.
          if (_currentAction != CurrentActions.CheckingReplay)
          {
            //report first: Cancel() disposes and clears the event handlers
            OnReplayRecordingError(new ReplayRecordingErrorEventArgs(rip.Error, "Replay error"));
            //cancel replay recording
            Cancel();
          }
          break;
        default:
          //replay found!
          if (_currentAction == CurrentActions.CheckingReplay)
          {
            // TTime is the replay's total length, stored here in seconds.
            RInfo[_currentRInfoIndex].ReplayLength = rip.TTime.TotalSeconds;
          }
          else if (_currentAction == CurrentActions.RecordPrepare)
          {
            // The seek to the record start worked; the state packet is requested to learn how many
            // players the replay has.
            _insim.Bind<IS_STA>(CollectNumPlayers);
            _insim.Send(TinyType.TINY_SST, 1);
          }
          else if (_currentAction == CurrentActions.Recording)
          {
            // SPR stepping: each confirmed seek moves one second on, clamped to RecordEndTime.
            // With start 10 and end 14.5, CollectPlayer seeks 12, then replies seek 13, 14 and
            // 14.5, and the next reply finishes.
            if (RInfo[_currentRInfoIndex].CurStepSeekTime < RInfo[_currentRInfoIndex].RecordEndTime)
            {
              RInfo[_currentRInfoIndex].CurStepSeekTime += 1;
              if (RInfo[_currentRInfoIndex].CurStepSeekTime > RInfo[_currentRInfoIndex].RecordEndTime)
              {
                RInfo[_currentRInfoIndex].CurStepSeekTime = RInfo[_currentRInfoIndex].RecordEndTime;
              }
              Thread.Sleep(100);
              setReplay(_currentRInfoIndex, TimeSpan.FromSeconds(RInfo[_currentRInfoIndex].CurStepSeekTime));

              // Progress is the fraction of the range done; start 10, end 20 and seek time 15 give
              // 0.5.
              double totalRecordLength = RInfo[_currentRInfoIndex].RecordEndTime - RInfo[_currentRInfoIndex].RecordStartTime;
              OnReplayRecordingProgress(new ReplayRecordingProgressEventArgs((RInfo[_currentRInfoIndex].CurStepSeekTime - RInfo[_currentRInfoIndex].RecordStartTime) / totalRecordLength));
            }
            else
            {
              //stop updating
              _insim.PacketReceived -= new EventHandler<PacketEventArgs>(insim_PacketReceived);
              //Switch off position updates
              _insim.Send(SmallType.SMALL_NLI, 0);
              //Clean up
              RData.PostProcess();
              //Send event saying we are done
              OnReplayRecordingCompleted(new ReplayRecordingCompletedEventArgs(RData));

              _currentAction = CurrentActions.Idle;
            }
          }
          break;
      }

      // Runs after every check reply, error or not, and stores the result before loading the next
      // replay.
      if (_currentAction == CurrentActions.CheckingReplay)
      {
        //record flags per replay
        RInfo[_currentRInfoIndex].ReplayError = rip.Error;

        //setup next check
        _currentRInfoIndex = nextValidRInfoIndex();

        //if no more replays to check, stop this process
        if (_currentRInfoIndex == -1)
        {
          // Last entry checked: the binding is dropped and RInfo, with lengths and error codes
          // filled in, goes to ReplayCheckCompleted.
          _insim.Unbind<IS_RIP>(onReplayConfirm);
          _currentAction = CurrentActions.Idle;

          OnReplayCheckComplete(new ReplayCheckCompletedEventArgs(RInfo));
          return;
        }

        // Same Escape and /entry sequence as in CheckReplay before the next replay is loaded.
        if ((LfsRecordController.LfsState.Flags & StateFlags.ISS_SHIFTU) > 0)
        {
          _insim.Send(new IS_SCH { CharB = (char)27 });
        }
        _insim.Send("/entry");
        Thread.Sleep(300);

        //it's ok, now goto next replay
        setReplay(_currentRInfoIndex, TimeSpan.Zero);
      }
    }

    //
    // Recording functions
    //

    public void RecordReplayData(int replayIndex)
    {
      // Indices past the end are rejected; the error codes given only classify the failure for
      // listeners.
      if (replayIndex > RInfo.Count - 1)
      {
        OnReplayRecordingError(new ReplayRecordingErrorEventArgs(ReplayError.RIP_CORRUPTED, "Invalid replay index given."));
        return;
      }

      if (RInfo[replayIndex].ReplayType == ReplayTypes.NoReplay)
      {
        OnReplayRecordingError(new ReplayRecordingErrorEventArgs(ReplayError.RIP_NULL_RNAME, "Given replay name does not end in .spr or .mpr"));
        return;
      }

      // The IS_RIP reply to this seek to RecordStartTime continues the run through the
      // RecordPrepare branch of onReplayConfirm.
      _currentAction = CurrentActions.RecordPrepare;
      _currentRInfoIndex = replayIndex;
      _insim.Bind<IS_RIP>(onReplayConfirm);
      setReplay(_currentRInfoIndex, TimeSpan.FromSeconds(RInfo[_currentRInfoIndex].RecordStartTime));
    }

    /// <summary>
    /// Reply to the TINY_SST request, ignored unless a recording is being prepared; the stored NumP
    /// is the count CollectPlayer waits for.
    /// </summary>
    private void CollectNumPlayers(InSim insim, IS_STA sta)
    {
      if (_currentAction != CurrentActions.RecordPrepare)
      {
        return;
      }

      RInfo[_currentRInfoIndex].NumPlayers = sta.NumP;

      //can now unbind the sta and start procedure for player collection
      _insim.Unbind<IS_STA>(CollectNumPlayers);
      _insim.Bind<IS_NPL>(CollectPlayer);
      // LFS answers TINY_NPL with one IS_NPL for each player in the race.
      _insim.Send(TinyType.TINY_NPL, 1); //race info collection
    }

    /// <summary>
    /// Adds each PLID once and skips duplicates, so recording starts only when the number of
    /// distinct players equals NumPlayers.
    /// </summary>
    private void CollectPlayer(InSim insim, IS_NPL npl)
    {
      if (RData.GetPlayerByID(npl.PLID) == null)
      {
        RData.Players.Add(new ReplayPlayerData(npl.PLID, StringHelper.StripColors(npl.PName)));
      }

      if (RInfo[_currentRInfoIndex].NumPlayers == RData.Players.Count)
      {
        _insim.Unbind<IS_NPL>(CollectPlayer);
        _currentAction = CurrentActions.Recording;
        RData.ReplayName = RInfo[_currentRInfoIndex].ReplayName;
        RData.ReplayLength = RInfo[_currentRInfoIndex].ReplayLength;
        RData.RecordStartTime = RInfo[_currentRInfoIndex].RecordStartTime;
        RData.RecordEndTime = RInfo[_currentRInfoIndex].RecordEndTime;
        RData.CurRecordTime = RInfo[_currentRInfoIndex].RecordStartTime;

        // Position updates come every 50 ms for InSim version 4 or lower and every 40 ms
        // otherwise; insim_PacketReceived advances MPR time by the matching 0.05 or 0.04 s per
        // complete update.
        if (LfsRecordController.LfsState.InSimVersion <= 4)
        {
          _insim.Send(SmallType.SMALL_NLI, 50);
        }
        else
        {
          _insim.Send(SmallType.SMALL_NLI, 40);
        }

        // From here on every packet goes through insim_PacketReceived, which stores MCI data.
        _insim.PacketReceived += new EventHandler<PacketEventArgs>(insim_PacketReceived);
        _insim.Send(TinyType.TINY_MCI, 1); //all car info collection

        // MPR replays play on after LFS is unpaused, and time is counted from MCI updates; SPR
        // replays stay paused and are sought step by step, the first seek two seconds after the
        // start and clamped to the end.
        if (RInfo[_currentRInfoIndex].ReplayType == ReplayTypes.Mpr)
        {
          RInfo[_currentRInfoIndex].CurRecordTime = RInfo[_currentRInfoIndex].RecordStartTime;
          LfsRecordController.PauseLFS(false);
        }
        else
        {
          RInfo[_currentRInfoIndex].CurStepSeekTime = RInfo[_currentRInfoIndex].RecordStartTime + 2;
          if (RInfo[_currentRInfoIndex].CurStepSeekTime > RInfo[_currentRInfoIndex].RecordEndTime)
          {
            RInfo[_currentRInfoIndex].CurStepSeekTime = RInfo[_currentRInfoIndex].RecordEndTime;
          }
          setReplay(_currentRInfoIndex, TimeSpan.FromSeconds(RInfo[_currentRInfoIndex].CurStepSeekTime));
        }
      }
    }

    /// <summary>
    /// Handles all packets during recording. IS_NPL adds players who join mid-replay; IS_PLL only
    /// records its PLID.
    /// </summary>
    private void insim_PacketReceived(object sender, PacketEventArgs e)
    {
      int PLID = -1;

      switch (e.Packet.Type)
      {
        case PacketType.ISP_NPL:
          var npl = (IS_NPL)e.Packet;
          PLID = npl.PLID;

          //track the player
          if (RData.GetPlayerByID(PLID) == null)
          {
            RData.Players.Add(new ReplayPlayerData(PLID, StringHelper.StripColors(npl.PName)));
            return; //done, no more work to do.
          }
          break;
        case PacketType.ISP_PLL:
          var pll = (IS_PLL)e.Packet;
          PLID = pll.PLID;
          break;
        case PacketType.ISP_MCI:
          var mci = (IS_MCI)e.Packet;

          bool bStepRecordTime = false;

          foreach (var info in mci.Info)
          {
            // Each car's data is stored with the current record time, but only for players already
            // in RData.
            CompCarCustom ccinfo = new CompCarCustom(info);
            PLID = ccinfo.PLID;

            var player = RData.GetPlayerByID(PLID);
            if (player != null)
            {
              //Deal with MPR
              player.DataNodes.Add(new ReplayDataNode { ReplayTime = RData.CurRecordTime, Packet = null, MciInfo = ccinfo });
            }

            //Deal with SPR
            if ((ccinfo.Info & CompCarFlags.CCI_LAST) > 0)
            {
              // CCI_LAST marks the last car of a complete update, so time steps once per update
              // and not once per packet.
              bStepRecordTime = true;
            }
          }
          // Only MPR replays advance time and finish here; SPR timing is driven by the seek loop
          // in onReplayConfirm.
          if (RInfo[_currentRInfoIndex].ReplayType == ReplayTypes.Mpr)
          {
            if (bStepRecordTime)
            {
              // Example: at 40 ms updates, 25 complete updates advance the record time by one
              // second.
              RInfo[_currentRInfoIndex].CurRecordTime += (LfsRecordController.LfsState.InSimVersion <= 4) ? 0.05 : 0.04;
              RData.CurRecordTime = RInfo[_currentRInfoIndex].CurRecordTime;
            }

            // Reaching RecordEndTime finishes the recording the same way as the SPR branch of
            // onReplayConfirm.
            if (RInfo[_currentRInfoIndex].CurRecordTime >= RInfo[_currentRInfoIndex].RecordEndTime)
            {
              _insim.PacketReceived -= new EventHandler<PacketEventArgs>(insim_PacketReceived);
              _insim.Send(SmallType.SMALL_NLI, 0);
              RData.PostProcess();
              OnReplayRecordingCompleted(new ReplayRecordingCompletedEventArgs(RData));

              _currentAction = CurrentActions.Idle;
            }
            else
            {
              double totalRecordLength = RInfo[_currentRInfoIndex].RecordEndTime - RInfo[_currentRInfoIndex].RecordStartTime;
              OnReplayRecordingProgress(new ReplayRecordingProgressEventArgs((RInfo[_currentRInfoIndex].CurRecordTime - RInfo[_currentRInfoIndex].RecordStartTime) / totalRecordLength));
            }
          }
          break;
      }
    }

    //
    // Defining our events
    //
    public event ReplayCheckCompletedEventHandler ReplayCheckCompleted;

    /// <summary>
    /// Each On method raises its event only when a handler is attached.
    /// </summary>
    public virtual void OnReplayCheckComplete(ReplayCheckCompletedEventArgs e)
    {
      if (ReplayCheckCompleted != null)
      {
        ReplayCheckCompleted(this, e);
      }
    }

    public event EventHandler<ReplayRecordingProgressEventArgs> ReplayRecordingProgress;

    public virtual void OnReplayRecordingProgress(ReplayRecordingProgressEventArgs e)
    {
      if (ReplayRecordingProgress != null)
      {
        ReplayRecordingProgress(this, e);
      }
    }

    public event ReplayRecordingCompletedEventHandler ReplayRecordingCompleted;

    public virtual void OnReplayRecordingCompleted(ReplayRecordingCompletedEventArgs e)
    {
      if (ReplayRecordingCompleted != null)
      {
        ReplayRecordingCompleted(this, e);
      }
    }

    public event ReplayRecordingErrorEventHandler ReplayRecordingError;

    public virtual void OnReplayRecordingError(ReplayRecordingErrorEventArgs e)
    {
      if (ReplayRecordingError != null)
      {
        ReplayRecordingError(this, e);
      }
    }

    //
    // Public functions
    //
    public void Cancel()
    {
      // Sets Idle, switches off position updates, drops the IS_RIP, IS_NPL and packet handlers,
      // pauses LFS, then disposes.
      _currentAction = CurrentActions.Idle;
      if(_insim != null)
      {
        _insim.Send(SmallType.SMALL_NLI, 0);
        _insim.Unbind<IS_RIP>(onReplayConfirm);
        _insim.Unbind<IS_NPL>(CollectPlayer);
        _insim.PacketReceived -= new EventHandler<PacketEventArgs>(insim_PacketReceived);
        LfsRecordController.PauseLFS(true);
      }
      Dispose();
    }

    //
    // IDisposable
    //
    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Afterwards RInfo is null and no connection is held, so the instance can't run again.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
      _insim = null;
      RInfo = null;
      ReplayCheckCompleted = null;
      ReplayRecordingCompleted = null;
      ReplayRecordingError = null;
    }
  }
}
