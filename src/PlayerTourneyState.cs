/*
 * Records the tournaments a player owns or has entered, and the per-tournament role flags a client
 * is sent.
 */
using BrisaTec.Util;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace BrisaTec.Ccg {
  [Serializable]
  public class PlayerTourneyState {
    public const Int32 MAX_OWNED   =  1;
    public const Int32 MAX_ENTERED = 10;
    public List<DBID> Owned;
    public List<DBID> Entered;
    /// <summary>
    /// Clone leaves this map null, so only the two id lists carry over to a copy.
    /// </summary>
    [DoNotPersist]
    public Dictionary<DBID, TournamentDigest> Tourneys;
    #region public Instance methods ...
    public PlayerTourneyState Clone() {
      PlayerTourneyState result = new PlayerTourneyState();
      // Each list is copied into a new list holding the same ids, and a null list stays null.
      if (this.Owned != null)   result.Owned   = new List<DBID>(this.Owned);
      if (this.Entered != null) result.Entered = new List<DBID>(this.Entered);
      return result;
    }
    #endregion
  }

  [Serializable()]
  public class CurTourneyState {
    [Flags()]
    public enum Flags {
      Owner      = 1 << 0,
      Entered    = 1 << 1,
      Registered = 1 << 2
    }
    public CurTourneyState.Flags flags;
  }
}
