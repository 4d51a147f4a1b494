/*
 * Keeps one account's social lists (the accounts it follows, blocks and is followed by), each
 * keyed by account id, along with challengers and a current challenge. Lookups treat a null
 * dictionary as empty, while add and remove calls create it on demand, and PostDeserializeFixup
 * fills null Following, Blocking and Followers after loading. The Get...Data methods refill a
 * caller-owned list with entries whose names pass an optional predicate, then optionally sort it.
 * Relation and friend entries carry a Seq number, and their Update methods merge two copies of one
 * entry so the higher Seq value ends up in both.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrisaTec;
using JetBrains.Annotations;
using XDebug = BrisaTec.XDebug;

namespace BrisaTec.Ccg
{
	[Serializable]
	public class ClientSocial
	{
		public DBID AccountId;
		public Dictionary<DBID, ClientSocialFriend> Following;
		public Dictionary<DBID, ClientSocialRelation> Blocking;
		public Dictionary<DBID, ClientSocialFriend> Followers;
		public Dictionary<DBID, Challenger> Challengers;
		public Challenge CurrentChallenge = null;

		public bool IsBlocking(DBID accountId) {
			return Blocking != null && Blocking.ContainsKey(accountId);
		}

		public bool IsFollowing(DBID accountId) {
			return Following != null && Following.ContainsKey(accountId);
		}

		private ClientSocial() { }
		public ClientSocial(DBID accountId) {
			AccountId = accountId;
		}

		public void PostDeserializeFixup() {
			// Keep in case we modify the structures and rely on older files

			if (Following == null)
				Following = new Dictionary<DBID, ClientSocialFriend>();

			if (Blocking == null)
				Blocking = new Dictionary<DBID, ClientSocialRelation>();

			if (Followers == null)
				Followers = new Dictionary<DBID, ClientSocialFriend>();
		}

		public void AddFollowing(ClientSocialFriend friend) {
			if (!XDebug.Verify(friend != null))
				return;
			if (Following == null)
				Following = new Dictionary<DBID, ClientSocialFriend>();
			// The indexer overwrites any entry already stored for the account, so adding the same
			// account twice keeps the later object.
			Following[friend.AccountId] = friend;
		}

		public void RemoveFollowing(ClientSocialRelation relation) {
			if (!XDebug.Verify(relation != null))
				return;
			if (Following == null)
				Following = new Dictionary<DBID, ClientSocialFriend>();
			// Removing an account that is not present does nothing.
			Following.Remove(relation.AccountId);
		}

		[CanBeNull]
		public ClientSocialFriend GetFollowing(DBID accountId) {
			if (Following == null)
				return null;
			if (!Following.TryGetValue(accountId, out var value))
				return null;
			return value;
		}
		
		public void AddFollower(ClientSocialFriend follower) {
			if (!XDebug.Verify(follower != null))
				return;
			if (Followers == null)
				Followers = new Dictionary<DBID, ClientSocialFriend>();
			Followers[follower.AccountId] = follower;
		}

		public void RemoveFollower(ClientSocialFriend follower) {
			if (!XDebug.Verify(follower != null))
				return;
			if (Followers == null)
				Followers = new Dictionary<DBID, ClientSocialFriend>();
			Followers.Remove(follower.AccountId);
		}

		[CanBeNull]
		public ClientSocialFriend GetFollower(DBID accountId) {
			if (Followers == null)
				return null;
			if (!Followers.TryGetValue(accountId, out var value))
				return null;
			return value;
		}

		public void AddBlocking(ClientSocialRelation relation) {
			if (!XDebug.Verify(relation != null))
				return;
			// Blocking an account also drops it from Following; Followers is left unchanged.
			if (Following != null)
				Following.Remove(relation.AccountId);
			if (Blocking == null)
				Blocking = new Dictionary<DBID, ClientSocialRelation>();
			Blocking[relation.AccountId] = relation;
		}

		public void RemoveBlocking(ClientSocialRelation relation) {
			if (!XDebug.Verify(relation != null))
				return;
			if (Blocking == null)
				Blocking = new Dictionary<DBID, ClientSocialRelation>();
			Blocking.Remove(relation.AccountId);
		}

		public static bool DefaultNameFilter(string name, string filter) {
			// Only the name is lowercased, so the filter "an" matches "Ana" but "An" does not.
			return string.IsNullOrEmpty(filter) || name.ToLowerInvariant().Contains(filter);
		}

		/// <summary>
		/// A negative result puts a first: online before offline, then favorites before others
		/// within the same online state, then by name. For example, an offline favorite sorts after
		/// an online non-favorite.
		/// </summary>
		public static int DefaultSortFriend(ClientSocialFriend a, ClientSocialFriend b) {
			if (a.IsOnline != b.IsOnline)
				return a.IsOnline ? -1 : 1;
			if (a.IsFavorite != b.IsFavorite)
				return a.IsFavorite ? -1 : 1;
			return a.Name.CompareTo(b.Name);
		}

		public static int DefaultSortRelation(ClientSocialRelation a, ClientSocialRelation b) {
			return a.Name.CompareTo(b.Name);
		}

		/// <summary>
		/// The list is cleared first, so a null Following yields an empty list. A null match keeps
		/// every entry, and a null comparison leaves the dictionary's enumeration order.
		/// </summary>
		public void GetFollowingData(List<ClientSocialFriend> data, Predicate<string> match, Comparison<ClientSocialFriend> sortComparison) {
			data.Clear();
			if (Following == null)
				return;
			foreach (var pair in Following) {
				if (match == null || match(pair.Value.Name))
					data.Add(pair.Value);
			}
			if (sortComparison != null)
				data.Sort(sortComparison);
		}

		public void GetFollowersData(List<ClientSocialFriend> data, Predicate<string> match, Comparison<ClientSocialFriend> sortComparison) {
			data.Clear();
			if (Followers == null)
				return;
			foreach (var pair in Followers) {
				if (match == null || match(pair.Value.Name))
					data.Add(pair.Value);
			}
			if (sortComparison != null)
				data.Sort(sortComparison);
		}

		public void GetBlockingData(List<ClientSocialRelation> data, Predicate<string> match, Comparison<ClientSocialRelation> sortComparison) {
			data.Clear();
			if (Blocking == null)
				return;
			foreach (var pair in Blocking) {
				if (match == null || match(pair.Value.Name))
					data.Add(pair.Value);
			}
			if (sortComparison != null)
				data.Sort(sortComparison);
		}
	}

	[Serializable]
	public class ClientSocialRelation
	{
		public DBID AccountId;
		public string Name;
		public long Seq;

		protected ClientSocialRelation() {
		}

		public ClientSocialRelation(DBID accountId, string name, long seq) {
			AccountId = accountId;
			Name = name;
			Seq = seq;
		}

		/// <summary>
		/// This is a two-way merge. The side with no name, or with a lower Seq, takes the other's
		/// name. For example, this has Seq 5 and no name, and csr has Seq 3 and the name "Bo", so
		/// this becomes "Bo". With equal Seq and both names set, nothing changes.
		/// </summary>
		public void UpdateName(ClientSocialRelation csr) {
			if (Name == null || (csr.Name != null && csr.Seq > Seq)) {
				Name = csr.Name;
			} else if (csr.Name == null || (Name != null && Seq > csr.Seq)) {
				csr.Name = Name;
			}
		}

		/// <summary>
		/// Afterwards both copies hold the larger Seq. Call this after the other Update methods,
		/// because once the Seq values are equal those methods only fill empty values.
		/// </summary>
		public void UpdateSeq(ClientSocialRelation csr) {
			if (csr.Seq > Seq) {
				Seq = csr.Seq;
			} else if (Seq > csr.Seq) {
				csr.Seq = Seq;
			}
		}
    }

	[Serializable]
	public class ClientSocialFriend : ClientSocialRelation
	{
		public GUID Pic;
		public DateTime LastOnline;
		public SocialFlags Flags;
		public DBID GameId;
		public MatchType MatchType;

		private ClientSocialFriend() {
		}

		/// <summary>
		/// This chains to the protected parameterless base constructor and then sets the inherited
		/// fields directly.
		/// </summary>
		public ClientSocialFriend(DBID accountId, string name, long seq) {
			AccountId = accountId;
			Name = name;
			Seq = seq;
		}

		public bool IsFavorite => (Flags & SocialFlags.Favorite) != 0;
		public bool IsBlocked => (Flags & SocialFlags.Blocked) != 0;
		/// <summary>
		/// Online is encoded as LastOnline equal to DateTime.MaxValue, and any other value counts
		/// as offline.
		/// </summary>
		public bool IsOnline => LastOnline == DateTime.MaxValue;

		public void UpdatePic(ClientSocialFriend csf) {
			// This follows the same rule as UpdateName, with GUID.Invalid as the empty value.
			if (Pic == GUID.Invalid || (csf.Pic != GUID.Invalid && csf.Seq > Seq)) {
				Pic = csf.Pic;
			} else if (csf.Pic == GUID.Invalid || (Pic != GUID.Invalid && Seq > csf.Seq)) {
				csf.Pic = Pic;
			}
		}

		/// <summary>
		/// Unlike Pic and Name, equal Seq values leave both copies untouched even when their
		/// LastOnline values differ.
		/// </summary>
		public void UpdateLastOnline(ClientSocialFriend csf) {
			if (csf.Seq > Seq) {
				LastOnline = csf.LastOnline;
			} else if (Seq > csf.Seq) {
				csf.LastOnline = LastOnline;
			}
		}

		public void UpdateGame(ClientSocialFriend csf) {
			// GameId and MatchType are copied together, so they always come from the same copy.
			if (csf.Seq > Seq) {
				GameId = csf.GameId;
				MatchType = csf.MatchType;
			} else if (Seq > csf.Seq) {
				csf.GameId = GameId;
				csf.MatchType = MatchType;
			}
		}
	}
}
