/*
 * Holds one tournament's persisted state: its identity and sequence numbers, setup, owner,
 * participants, invites, and a bit set of status flags. Most time and mode properties read
 * straight from Setup, so Setup must be set before they are used. Digest packs the persisted
 * fields into a summary. The rebuild constructor goes the other way and restores a partial Setup
 * from such a summary.
 */
using System;
using System.Collections.Generic;

using BrisaTec.Util;

namespace BrisaTec.Ccg {
  [Serializable]
  public class Tournament : ISequencedPersistenceData {
    public Int64 InstanceSequenceNumber { get; set; }
    public Int64 PersistenceSequenceNumber;
    public DBID Dbid;
    [Flags]
    public enum Flags {
      Finished = 1 << 1,
      RegistrationWarning = 1 << 2,
      StartWarning = 1 << 3
    }
    /// <summary>
    /// Returns true if any bit of flag is set in flags.
    /// </summary>
    private Boolean getFlag(Flags flag) { return (flags & flag) != 0; }
    /// <summary>
    /// Sets or clears only the bits in flag and leaves the other bits as they are.
    /// </summary>
    private void setFlag(Flags flag, Boolean value) {
      if (value) this.flags |= flag;
      else this.flags &= ~flag;
    }
    public Flags flags;
    public Boolean Finished { get { return getFlag(Flags.Finished);} }
    public Boolean InviteOnly  { get { return Setup.InviteOnly; } }
    public Boolean RegistrationWarningSent { get { return getFlag(Flags.RegistrationWarning); } set { setFlag(Flags.RegistrationWarning, value); } }
    public Boolean StartWarningSent { get { return getFlag(Flags.StartWarning); } set { setFlag(Flags.StartWarning, value); } }
    public Boolean RegistrationRequired { get { return Setup.style == TournamentSetup.Style.Constructed; } }
    /// <summary>
    /// The schedule index is derived from the setup's start time alone.
    /// </summary>
    public Int32 Index { get{return TournamentSchedule.GetIndex(Setup.start);} }
    public DateTime Start { get{return Setup.start;} }
    /// <summary>
    /// Register and Signup are offsets from Start: each adds the matching Setup field to
    /// Setup.start.
    /// </summary>
    public DateTime Register { get{return Setup.start + Setup.register;} }
    public DateTime Signup { get{return Setup.start + Setup.signup;} }
    public Int32 Track { get{return Setup.track;} }
    public PlayerDigest Owner;
    public TournamentSetup Setup;
    public Dictionary<DBID, Participant> Participants;
    public Dictionary<DBID, PlayerDigest> Invites;

    public class Participant {
      public PlayerDigest digest;
      public IID frontEnd;
      public Int64 login;
      public Int64 logout;
      public Deck deck;
      public Participant(PlayerDigest digest) { this.digest = digest; }
    }

    public class Match {
      public DBID dbid;
      public List<DBID> players;
    }

    /// <summary>
    /// Builds a new digest on every read from the current sequence numbers, id, setup and flags.
    /// </summary>
    public TournamentDigest Digest {get {return new TournamentDigest(PersistenceSequenceNumber, InstanceSequenceNumber, Dbid, Setup, flags);}}
    Int64 ISequencedPersistenceData.PersistenceSequenceNumber {get {return PersistenceSequenceNumber;} set {PersistenceSequenceNumber = value;}}

    public static String PersistenceTable {get{return "Tournaments";}}

    // For JSON serialization only
    protected Tournament () {}

    // For rebuild
    protected Tournament(TournamentDigest digest) {
      // Only name, pic, start and register are restored into the new Setup, so the other setup
      // fields, Owner, Participants and Invites stay at their defaults until filled later.
      this.Dbid = digest.Dbid;
      this.PersistenceSequenceNumber = digest.Seq;
      this.InstanceSequenceNumber = digest.ISeq;
      this.Setup = new TournamentSetup();
      this.Setup.name = digest.Name;
      this.Setup.pic = digest.Pic;
      this.Setup.start = digest.Start;
      this.Setup.register = digest.Register;
      this.flags = digest.Flags;
    }
  }
}
