/*
 * Defines the request and reply messages for tournament scheduling, setup and signup, and a
 * notification message. The types whose names end in ClFe and FeCl share an EMessage code with
 * their counterpart and pass a token to the NetMessage base. TourneyNotify_FeCl is built without a
 * token. Each type also has a private parameterless constructor that sets only the message code.
 */
using System;

using BrisaTec.Util;

namespace BrisaTec.Ccg {
  public class TournamentSchedule_ClFe : NetMessage {
    /// <summary>
    /// trackA and trackB default to 0 when the caller leaves them out.
    /// </summary>
    public TournamentSchedule_ClFe(UInt64 token, Int32 index, Int64 seq, TournamentFilter filter, Int32 trackA = 0, Int32 trackB = 0) : base(EMessage.TourneySchedule, token) {
      this.Index = index; this.Seq = seq; this.Filter = filter; this.TrackA = trackA; this.TrackB = trackB;
    }
    TournamentSchedule_ClFe() : base(EMessage.TourneySchedule) { }
    public Int32 Index;
    public Int64 Seq;
    public Int32 TrackA;
    public Int32 TrackB;
    public TournamentFilter Filter;
  }

  /// <summary>
  /// Carries a schedule with its sequence number back for a schedule request.
  /// </summary>
  public class TournamentSchedule_FeCl : NetMessage {
    public TournamentSchedule_FeCl(UInt64 token, Int32 index, TournamentSchedule schedule, Int64 seq) : base(EMessage.TourneySchedule, token) {
      this.Schedule = schedule; this.Seq = seq;
    }
    TournamentSchedule_FeCl() : base(EMessage.TourneySchedule) { }
    public Int32 Index;
    public TournamentSchedule Schedule;
    public Int64 Seq;
  }

  public class TournamentSetup_ClFe : NetMessage {
    public TournamentSetup_ClFe(UInt64 token, DBID dbid, TournamentSetup setup) : base(EMessage.TourneySetup, token) {
      this.Dbid = dbid; this.Setup = setup;
    }
    TournamentSetup_ClFe() : base(EMessage.TourneySetup) { }
    public DBID Dbid;
    public TournamentSetup Setup;
  }

  public class TournamentSetup_FeCl : NetMessage {
    /// <summary>
    /// The reply carries the tournament digest and this player's state flags, or an error text.
    /// </summary>
    public TournamentSetup_FeCl(UInt64 token, TournamentDigest digest, CurTourneyState state, String error) : base(EMessage.TourneySetup, token) {
      this.Digest = digest; this.State = state; this.Error = error;
    }
    TournamentSetup_FeCl() : base(EMessage.TourneySetup) { }
    /// <summary>
    /// Digest is nullable and starts null, so a reply without a digest can be told apart from one
    /// with a default digest.
    /// </summary>
    public TournamentDigest? Digest = null;
    public CurTourneyState State = null;
    public String Error;
  }

  public class TournamentSignup_ClFe : NetMessage {
    /// <summary>
    /// Names the tournament to join and a picture id.
    /// </summary>
    public TournamentSignup_ClFe(UInt64 token, DBID tourneyid, GUID pic) : base(EMessage.TourneySignup, token) {
      this.TourneyId = tourneyid; this.Pic = pic;
    }
    TournamentSignup_ClFe() : base(EMessage.TourneySignup) { }
    public DBID TourneyId;
    public GUID Pic;
  }

  public class TournamentSignup_FeCl : NetMessage {
    /// <summary>
    /// Error is the only payload of the signup reply.
    /// </summary>
    public TournamentSignup_FeCl(UInt64 token, String error) : base(EMessage.TourneySignup, token) {
      this.Error = error;
    }
    TournamentSignup_FeCl() : base(EMessage.TourneySignup) { }
    public String Error;
  }

  public class TourneyNotify_FeCl : NetMessage {
    /// <summary>
    /// Unlike the other messages, a notification uses the base constructor with no token, since it
    /// is not a reply.
    /// </summary>
    public TourneyNotify_FeCl(SocialNotify type, DBID tourneyId, GUID pic, String text) : base(EMessage.TourneyNotify) {
      this.Type = type;
      this.TourneyId = tourneyId;
      this.Pic = pic;
      this.Text = text;
    }
    TourneyNotify_FeCl() : base(EMessage.TourneyNotify) { }

    public SocialNotify Type;
    public DBID TourneyId;
    public GUID Pic;
    public String Text;
  }
}
