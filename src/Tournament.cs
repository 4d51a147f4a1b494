/*
 * Splits time into numbered schedule periods counted from a fixed UTC Inception. Each period has
 * one schedule holding NumTracks lists of tournament digests sorted by DBID. Start is not
 * serialized and is recomputed from Index after deserialization, which also repairs the track
 * array. GetClientView pages each track to at most MaxSend entries. TournamentSetup carries a
 * tournament's configuration, and the digest structs are compact summaries of players and
 * tournaments.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	[Serializable]
	public class TournamentSchedule : ISequencedPersistenceData, IJsonSerializeReceiver
	{
		public static DateTime Inception				= new DateTime(2019, 6, 23, 0, 0, 0, DateTimeKind.Utc);
		public static long INVALID_SEQ 					= -1;
		public static int MaxLengthHours				= 24;
		public static int PeriodDays					= 7;
		public static int RegistrationWarningMinutes	= 60;
		public static int StartWarningMinutes			= 60;
		public static int MaxAheadDays					= 60;
		public static int MaxSend						= 100;
		public static int NumTracks						= 2;

		/// <summary>
		/// Kept out of transmission; clients read ClientSequence, which masks it.
		/// </summary>
		[DoNotTransmit] public long PersistenceSequenceNumber;
		public DBID Dbid;
		public int Index;
		[NonSerialized] public DateTime Start;
		public System.Collections.Generic.SortedList<DBID, TournamentDigest>[] Tracks;

		// ISequencedPersistenceData implementation
		long ISequencedPersistenceData.PersistenceSequenceNumber { get { return PersistenceSequenceNumber; } set { PersistenceSequenceNumber = value; } }

		/// <summary>
		/// One day after Start, while schedule starts are PeriodDays apart.
		/// </summary>
		public DateTime End { get { return Start.AddDays(1); } }
		public long ClientSequenceNumberMask { get; set; }
		// Client only, which tournament bundles are already loaded.
		public System.Collections.Generic.HashSet<DBID> Loaded { get; set; }

		/// <summary>
		/// Whole days since Inception, divided by PeriodDays in integer math; times before
		/// Inception give 0. Example: 15.5 days becomes 15, and 15 / 7 = 2.
		/// </summary>
		public static int GetIndex(DateTime utc)
		{
			TimeSpan dts = utc - Inception; double days = dts.TotalDays;
			if (days < 0) return 0;
			return (int)days / PeriodDays;
		}
		public static int MaxIndex { get { return GetIndex(DateTime.UtcNow.AddDays(MaxAheadDays)); } }
		public static int Current { get { return GetIndex(DateTime.UtcNow); } }

		// Returns the last open one too.
		public static bool IsCurrent(int index) { return index >= Current - 1; }
		public static bool IsCurrent(DateTime start) { return start.AddDays(1) > DateTime.UtcNow; }

		public static string PersistenceTable { get { return "TournamentSchedule"; } }
		public static DBID GetTourneyScheduleDbid(int index) { return DBID.Generate(DBID.Class.Event, index); }
		/// <summary>
		/// Inverse of GetIndex at period boundaries: index 2 starts 14 days after Inception.
		/// </summary>
		public static DateTime GetStartTimeFromIndex(int index) { return Inception.AddDays(index * PeriodDays); }

		TournamentSchedule() { }  // For deserialization

		public TournamentSchedule(int index)
		{
			PersistenceSequenceNumber = 0;
			Index = index;
			Dbid = GetTourneyScheduleDbid(index);
			Start = GetStartTimeFromIndex(index);
			Tracks = new System.Collections.Generic.SortedList<DBID, TournamentDigest>[NumTracks];
			for (int i = 0; i < NumTracks; ++i) {
				Tracks[i] = new System.Collections.Generic.SortedList<DBID, TournamentDigest>();
			}
		}

		public long ClientSequence {
			get {
				// XOR with the client mask; a result of 0 is replaced by 1, so the value is never
				// 0. Example: sequence 5 with mask 5 gives 0, reported as 1.
				long seq = PersistenceSequenceNumber ^ ClientSequenceNumberMask;
				return seq == 0 ? 1 : seq;
			}
		}

		/// <summary>
		/// trackA and trackB are starting offsets into tracks 0 and 1; each copies at most MaxSend
		/// entries by position. Example: trackA 150 on a 180-entry track copies entries 150 to 179.
		/// The result is a fresh schedule with sequence 0.
		/// </summary>
		public TournamentSchedule GetClientView(TournamentFilter filter, int trackA, int trackB)
		{
			TournamentSchedule cview = new TournamentSchedule(Index);
			for (int i = trackA; i < Tracks[0].Count && i < trackA + MaxSend; ++i) {
				cview.Tracks[0].Add(Tracks[0].Keys[i], Tracks[0].Values[i]);
			}
			for (int i = trackB; i < Tracks[1].Count && i < trackB + MaxSend; ++i) {
				cview.Tracks[1].Add(Tracks[1].Keys[i], Tracks[1].Values[i]);
			}
			return cview;
		}

		public void OnBeforeJsonSerialize(BrisaTec.Util.Json.OptionFlags flags) {}

		public void OnAfterJsonDeserialize(BrisaTec.Util.Json.OptionFlags flags)
		{
			// Rebuilt because Start is not serialized.
			Start = GetStartTimeFromIndex(Index);
			// A missing or wrong-length track array is resized to NumTracks, keeping existing
			// lists by position; any null slot then gets an empty list.
			if (Tracks == null || Tracks.Length != NumTracks) {
				var old = Tracks;
				Tracks = new System.Collections.Generic.SortedList<DBID, TournamentDigest>[NumTracks];
				if (old != null) for (int i = 0; i < XMath.Min(old.Length, NumTracks); ++i) {
					Tracks[i] = old[i];
				}
			}
			for (int i = 0; i < Tracks.Length; ++i) {
				if (Tracks[i] == null) Tracks[i] = new System.Collections.Generic.SortedList<DBID, TournamentDigest>();
			}
		}
	}

	public class TournamentSetup
	{
		public long seq;
		public int track;
		public string name;
		public string announcement;
		public GUID pic;
		public Flags flags;
        public DateTime start;
		public TimeSpan signup;
		public TimeSpan register;
		public TimeSpan reveal;
		public Style style;
		public Format format;
		public DeckStyle deckStyle;
		public int maxPlayers;
		public int gamesPerMatch;
		public int gamesPerMatchTopCut;
		public int timePerMatch;	// Minutes per match, up to total game count, not per game.
		public int timePerMatchTopCut;

		private static int fieldCount = typeof(TournamentSetup).GetFieldCount();

		public enum Style
		{
			Constructed,
			Sealed,
			Draft
		}

		public enum Format
		{
			Single,
			Double,
			Swiss,
			SwissTopcut,
			Melee,
			MeleeTopCut,
		}

		[Flags]
		public enum Flags
		{
			TwoV2		= 0x1,
			InviteOnly	= 0x2,
			OpenList	= 0x4,
		}
		/// <summary>
		/// Clears a flag by masking its bit through int, since the enum has no operator ~ of its
		/// own here.
		/// </summary>
		public bool TwoV2 { get { return (flags & Flags.TwoV2) != 0; } set { flags = value ? flags | Flags.TwoV2 : (Flags)((int)flags & ~(int)Flags.TwoV2); } }
		public bool InviteOnly { get { return (flags & Flags.InviteOnly) != 0; } set { flags = value ? flags | Flags.InviteOnly : (Flags)((int)flags & ~(int)Flags.InviteOnly); } }

		public enum DeckStyle
		{
			Single,
			SingleSideboard,
			Conquest,
			LastStanding,
		}

		public TournamentSetup Clone()
		{
			// Member-wise copy; strings are shared, which is harmless because they are immutable.
			return new TournamentSetup {
				seq = seq,
				track = track,
				name = name,
				announcement = announcement,
				pic = pic,
				start = start,
				signup = signup,
				register = register,
				reveal = reveal,
				flags = flags,
				style = style,
				format = format,
				deckStyle = deckStyle,
				maxPlayers = maxPlayers,
				gamesPerMatch = gamesPerMatch,
				gamesPerMatchTopCut = gamesPerMatchTopCut,
				timePerMatch = timePerMatch,
				timePerMatchTopCut = timePerMatchTopCut,
			};
		}
	}	// class TournamentSetup

	[Serializable]
	public struct PlayerDigest
	{
		public DBID Dbid;
		public string Name;
		public GUID Pic;

		public PlayerDigest(DBID dbid, string name, GUID pic)
		{
			this.Dbid = dbid;
			this.Name = name;
			this.Pic = pic;
		}

		/// <summary>
		/// Sets changed only when the Dbid matches and the name or picture differs, and never
		/// resets it to false. The returned digest always takes all of other's values.
		/// </summary>
		public PlayerDigest Update(PlayerDigest other, ref bool changed)
		{
			if (other.Dbid == Dbid) {
				if (string.Compare(Name, other.Name) != 0) changed = true;
				if (Pic != other.Pic) changed = true;
			}
			return new PlayerDigest(other.Dbid, other.Name, other.Pic);
		}
	}

	[Serializable]
	public struct TournamentDigest
	{
		[OmitIfDefault]	public DBID Dbid;
		[OmitIfDefault]	public long Seq;
		[OmitIfDefault]	public long ISeq;
		[OmitIfDefault]	public string Name;
		[OmitIfDefault]	public string SubTitle;
		[OmitIfDefault] public GUID Pic;
		[OmitIfDefault]	public DateTime Start;
		[OmitIfDefault]	public TimeSpan Register;
		[OmitIfDefault]	public Tournament.Flags Flags;

		/// <summary>
		/// Copies name, picture, start and registration from the setup, with an empty subtitle.
		/// </summary>
		public TournamentDigest(long seq, long iseq, DBID dbid, TournamentSetup setup, Tournament.Flags flags)
		{
			Seq = seq;
			ISeq = iseq;
			Dbid = dbid;
			Name = setup.name;
			SubTitle = "";
			Pic = setup.pic;
			Start = setup.start;
			Register = setup.register;
			Flags = flags;
		}

		public TournamentDigest(long seq, long iseq, DBID dbid, string name, string subtitle, GUID pic, DateTime start, TimeSpan register, Tournament.Flags flags)
		{
			Seq = seq;
			ISeq = iseq;
			Dbid = dbid;
			Name = name;
			SubTitle = subtitle;
			Pic = pic;
			Start = start;
			Register = register;
			Flags = flags;
		}

		public DateTime End { get { return Start.AddDays(1); } }
	}
}
