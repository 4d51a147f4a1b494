using System;
using System.Collections.Generic;
using System.Linq;
using BrisaTec;
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// Keyed cache of asynchronously loaded items. Concurrent requests for the same key share one
	/// load, and failed loads are retried with doubling delays.
	/// </summary>
	internal class RankingCacheCollection<T> : IEnumerable<T>
	{
		private readonly Dictionary<DBID, CacheEntry> Items = new Dictionary<DBID, CacheEntry>();
		public delegate void DoLoad(DBID key, T existingItem, Action<XResult<T>> onLoaded);
		private readonly DoLoad doLoad;

		// After an entry is loaded from the network, we don't hit the network for any subsequent access for this duration.
		public TimeSpan CacheTimeToLive = TimeSpan.FromSeconds(5);

		// Retries stop once RetryDelay exceeds this value.
		public TimeSpan RetryDelayMax = TimeSpan.FromSeconds(30);

		public RankingCacheCollection(DoLoad doLoad)
		{
			this.doLoad = doLoad;
		}

		public void Get(DBID key, Action<T> callback)
		{
			CacheEntry entry;
			if (Items.TryGetValue(key, out entry))
			{
				if (entry.IsLoaded)
				{
					// Cached data is served directly for CacheTimeToLive after the last completed
					// load.
					if (entry.CachedAt + CacheTimeToLive > DateTime.UtcNow)
					{
						// Cached and no need to refresh yet so return the data immediately
						callback?.Invoke(entry.Data);
						return;
					}
					else
					{
						// Data is present but may need reloading
						entry.LoadCallbacks = new List<Action<T>>() { callback };
						StartLoad(key, entry.Data);
					}
				}
				else
				{
					// This is already in-flight from a previous request. Queue the callback.
					entry.LoadCallbacks.Add(callback);
				}
			}
			else
            {
                entry = new CacheEntry();
                entry.LoadCallbacks.Add(callback);
                Items[key] = entry;
                StartLoad(key, default(T));
            }
		}

		void OnItemLoaded(DBID key, XResult<T> item)
		{
			CacheEntry entry;
			// An entry may have been removed by HardClear while its load was in flight; it is
			// recreated so the result still has somewhere to go.
			if (!Items.TryGetValue(key, out entry))
			{
				entry = new CacheEntry();
				Items.Add(key, entry);
			}

			if (item.Success)
			{
				entry.Data = item.Result;
				CallCallbacks(entry);
			}
			else
			{
				// With delays of 1, 2, 4, 8, 16 and 32 s, the 32 s delay exceeds the 30 s cap. So
				// five retries are scheduled, and the failure after the fifth gives up.
				if (entry.RetryDelay > RetryDelayMax)
				{
					XDebug.LogWarning($"Failed to load {typeof(T)} {key}: {item.Error}. Aborting.");

					// After giving up, the callbacks still fire with the last good data, or
					// default(T) if there is none.
					CallCallbacks(entry);
				}
				else
				{
					XDebug.LogWarning($"Failed to load {typeof(T)} {key}: {item.Error}. Retrying in {entry.RetryDelay} seconds");

					GlobalSingleton<ClientController>.Instance.DoAfterDelay(entry.RetryDelay, () =>
					{
						StartLoad(key, entry.Data);
					});
					// The delay is never reset after a success, so later failures on the same
					// entry continue from the larger value.
					entry.RetryDelay = entry.RetryDelay.Multiply(2);
				}
			}
		}

		void StartLoad(DBID key, T existingItem)
		{
			doLoad(key, existingItem, (item) =>
			{
				OnItemLoaded(key, item);
			});
		}

		void CallCallbacks(CacheEntry entry)
		{
			// Also set when giving up, so a failed entry is treated as fresh for CacheTimeToLive
			// and not reloaded straight away.
			entry.CachedAt = DateTime.UtcNow;

			var callbacks = entry.LoadCallbacks;
			// Cleared before invoking, which marks the entry loaded. A callback that calls Get for
			// the same key then sees a loaded entry instead of adding itself to this list.
			entry.LoadCallbacks = null;
			if (callbacks == null)
				return;

			// Trigger callbacks but no need to keep them around
			foreach (var callback in callbacks)
			{
				// One callback throwing must not stop the rest from being called.
				try
				{
					callback?.Invoke(entry.Data);
				}
				catch (Exception ex)
				{
					XDebug.LogWarning($"Uncaught exception: {ex}");
				}
			}
		}

		public void HardClear()
		{
			Items.Clear();
		}

		public void ClearStale()
		{
			List<DBID> stale = new List<DBID>();

			DateTime now = DateTime.UtcNow;
			foreach (var kv in Items)
			{
				// Entries with a load in flight are never removed here.
				if (kv.Value.IsLoaded && kv.Value.CachedAt + CacheTimeToLive < now)
				{
					stale.Add(kv.Key);
				}
			}

			foreach (var key in stale)
			{
				Items.Remove(key);
			}
		}

		class CacheEntry
		{
			public T Data;          // Latest successfully loaded data, possibly null if nothing has been successfully loaded
			public DateTime CachedAt;       // Last successful load time.

			public bool IsLoaded => LoadCallbacks == null;      // Data has either been loaded, or it was loaded and returned null

			// Non-NULL only while a load is in flight. It holds the callbacks
			// that are all called once the data is loaded.
			public List<Action<T>> LoadCallbacks = new List<Action<T>>();

			// The number of seconds to wait until retrying after a failure, will be multipled by 2
			// after each failure, starting with 1 second, until it exceeds RetryDelayMax.
			public TimeSpan RetryDelay = TimeSpan.FromSeconds(1);

		};

		/// <summary>
		/// Yields only loaded entries, which may include default(T) from failed loads or empty
		/// results.
		/// </summary>
		public IEnumerator<T> GetEnumerator()
		{
			foreach (var entry in Items.Values)
			{
				if (entry.IsLoaded)
				{
					yield return entry.Data;
				}
			}
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}

	public class RankingCache
	{
		readonly RankingCacheCollection<SeasonInfo> SeasonInfos;
		readonly RankingCacheCollection<LeagueCacheEntry> Leagues;

		public RankingCache()
		{
			SeasonInfos = new RankingCacheCollection<SeasonInfo>(LoadSeason);
			Leagues = new RankingCacheCollection<LeagueCacheEntry>(LoadLeague);
		}

		public void GetSeason(int index, Action<SeasonInfo> callback)
		{
			foreach (var seasonData in WorldDatabase.Instance.seasondb.data)
			{
				if (seasonData.Index == index)
				{
					GetSeason(seasonData.Dbid, callback);
					return;
				}
			} 

			// A null result means no season in the database has this index.
			callback?.Invoke(null);
		}

		public void GetSeason(DBID seasonId, Action<SeasonInfo> callback)
		{
			// HACK: Special case. If this is the active season, we use a well-known cache key
			if (seasonId == WorldDatabase.Instance.GetSeasonData()?.Dbid)
			{
				// The active season is cached under DBID.Invalid, so its key stays the same even
				// when the active season changes.
				SeasonInfos.Get(DBID.Invalid, callback);
				return;
			}

			SeasonInfos.Get(seasonId, callback);
		}

		public void GetLeague(DBID leagueId, Action<LeagueInfo> callback)
		{
			Leagues.Get(leagueId, entry =>
			{
				callback?.Invoke(entry.LeagueInfo);
			});
		}

		public void HardClear()
		{
			SeasonInfos.HardClear();
			Leagues.HardClear();
		}

		void LoadSeason(DBID seasonId, SeasonInfo existing, Action<XResult<SeasonInfo>> callback)
		{
			if (!GlobalSingleton<ClientController>.Instance.IsStandAlone)
			{
				// A sequence ID of 0 means there is no existing data. A response repeating a
				// non-zero ID lets the cached object be reused without parsing.
				uint existingSequenceId = (uint)(existing?.SequenceId ?? 0);

				var responseId = GlobalSingleton<ClientController>.Instance.ResponseTable.Register(
					GlobalSingleton<ClientController>.Instance,
					(untypedResponse, issueTime) =>
				{
					var response = untypedResponse as GetRankedSeasonInfo_FeCl;
					if (response != null)
					{
						if (response.SequenceId != 0 && response.SequenceId == existingSequenceId)
							callback(XResult.FromResult(existing));		// Return existing since sequence IDs match
						else if (response.Data != null)
						{
							if (BrisaTec.Util.Json.Parse<SeasonInfo>(response.Data, out var json, out var error))
								callback(XResult.FromResult(json));
							else
								callback(XResult<SeasonInfo>.FromError($"Failed to parse season {seasonId}, error={error}"));
						}
						else
							callback(XResult.FromResult((SeasonInfo)null));		// No season info with ID
					}
					else
					{
						callback(XResult<SeasonInfo>.FromError($"Unhandled response: {untypedResponse}"));
					}
				});

				GlobalSingleton<ClientController>.Instance.Send(
					new GetRankedSeasonInfo_ClFe(
						responseId,
						existingSequenceId,
						seasonId));
			}
		}

		struct LeagueCacheEntry
		{
			public readonly LeagueInfo LeagueInfo;
			public readonly uint SequenceId;

            public LeagueCacheEntry(LeagueInfo leagueInfo, uint sequenceId)
            {
                LeagueInfo = leagueInfo;
                SequenceId = sequenceId;
            }
        }

		void LoadLeague(DBID leagueId, LeagueCacheEntry existing, Action<XResult<LeagueCacheEntry>> callback)
		{
			// In standalone mode no request is sent and the callback is never called, so the entry
			// stays in flight and any queued callbacks never run.
			if (!GlobalSingleton<ClientController>.Instance.IsStandAlone)
			{
				var responseId = GlobalSingleton<ClientController>.Instance.ResponseTable.Register(
					GlobalSingleton<ClientController>.Instance,
					(untypedResponse, issueTime) =>
				{
					var response = untypedResponse as GetRankedInfo_FeCl;
					if (response != null)
					{
						if (response.SequenceId != 0 && response.SequenceId == existing.SequenceId)
						{
							callback(XResult.FromResult(existing));       // Return existing since sequence IDs match
						}
						else if (response.Data != null)
						{
							if (BrisaTec.Util.Json.Parse<LeagueInfo>(response.Data, out var json, out var error))
								callback(XResult.FromResult(new LeagueCacheEntry(json, response.SequenceId)));
							else
								callback(XResult<LeagueCacheEntry>.FromError($"Failed to parse season {leagueId}, error={error}"));
						}
						else
							callback(XResult.FromResult(new LeagueCacheEntry()));       // No league with ID
					}
					else
					{
						callback(XResult<LeagueCacheEntry>.FromError($"Unhandled response: {untypedResponse}"));
					}
				});

				GlobalSingleton<ClientController>.Instance.Send(
					new GetRankedInfo_ClFe(
						responseId,
						existing.SequenceId,
						leagueId));
			}
		}
	}
}
