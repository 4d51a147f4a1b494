using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BrisaTec;
using BrisaTec.Ccg;
using BrisaTec.Util;
using BrisaTec.Server;

namespace BrisaTec.Ccg
{
	public class SRewardsController
	{
		#region |  PUBLIC METHODS  |

		public SRewardsController(ILog log, IPlayerData playerData, IServerSettingsHandle settingsHandle, SGameEventDispatcher gameEventDispatcher)
		{
			Log = log;
			this.PlayerData = playerData;
			this.SettingsHandle = settingsHandle;
			this.GameEventDispatcher = gameEventDispatcher;
		}

		//apply rewards and update the player state immediately 

		public PersistenceTableAsFlags Apply(Rewards rewards, ref List<NetMessage> updateMessages, MatchType matchType, string metricsSource)
		{
			PersistenceTableAsFlags changedTables = PersistenceTableAsFlags.None;
			if ((rewards != null))
			{
				uint oldUniqueCardCount = (PlayerData.Collection != null) ? PlayerData.Collection.UniqueCount : 0;
				for (int i = 0; i < rewards.Count; ++i)
				{
					Rewards.Reward entry = (rewards)[i];
					switch (entry.type)
					{
					case Rewards.Type.MaxTrickleGoldPerDayReached:
						// just a message we can skip
						break;
					case Rewards.Type.LevelUp:
						break;
					case Rewards.Type.MaatUp:
						break;
					case Rewards.Type.DailyMissionProgress:
						// Not rewards so don't support here.
						break;

					case Rewards.Type.MissionGuid:
						{
							GUID missionGUID = new GUID(entry.value.ulValue);
							if (missionGUID == GUID.Invalid) break;
							if (!Log.Verify(PlayerData.MissionState != null))
							{
								break;
							}
							// a zero value means the mission failed; just send the fail metric
							if (entry.value.iValue == 0)
							{
								Server.SMetrics.Instance.BeginWrite(new SMetricsMissionFail(PlayerData.AccountId, missionGUID));
								break;
							}

							MissionController.Complete(PlayerData.MissionState, missionGUID);
							GameEventDispatcher.Fire(ref updateMessages, GameScriptEvent.CompleteMission, matchType, missionGUID, 1);

							//server metrics 
							Server.SMetrics.Instance.BeginWrite(new SMetricsMissionComplete(PlayerData.AccountId, missionGUID));

							changedTables = changedTables | PersistenceTableAsFlags.Player;
						}
						break;
					case Rewards.Type.GauntletStage:
						{
							int stage = entry.value.iValue;
							DBID gauntletId = new DBID(entry.value.ulValue);
							bool isWin = entry.value.jValue == 1;
							bool isRetry = entry.value.jValue == 0;
							if (gauntletId == DBID.Invalid)
							{
								break;
							}

							if (!Log.Verify(PlayerData.GauntletState != null))
							{
								break;
							}
							PlayerData.GauntletState.Complete(stage, gauntletId, isWin, isRetry);
							changedTables = changedTables | PersistenceTableAsFlags.Gauntlet;

							if (isWin && PlayerData.GauntletState.State == GauntletState.EState.Complete)
							{
								this.GameEventDispatcher.Fire(ref updateMessages, GameScriptEvent.WinLastGauntlet, matchType, null, 1);
							}
						}
						break;
					case Rewards.Type.GauntletLevel:
						{
							int level = entry.value.iValue;
							DBID gauntletId = new DBID(entry.value.ulValue);
							if (gauntletId == DBID.Invalid)
							{
								break;
							}

							if (!Log.Verify(PlayerData.GauntletState != null))
							{
								break;
							}
							PlayerData.GauntletState.CompleteLevel(level, gauntletId);
							changedTables = changedTables | PersistenceTableAsFlags.Gauntlet;
						}
						break;
					case Rewards.Type.PuzzleGuid:
						{
							GUID puzzleGUID = new GUID(entry.value.ulValue);
							if (puzzleGUID == GUID.Invalid)
							{
								break;
							}

							if (entry.value.iValue == 0)
							{
								Server.SMetrics.Instance.BeginWrite(new SMetricsPuzzleFail(PlayerData.AccountId, puzzleGUID));
								break;
							}

							Puzzle.Complete(this.PlayerData, puzzleGUID);
							Server.SMetrics.Instance.BeginWrite(new SMetricsPuzzleComplete(PlayerData.AccountId, puzzleGUID));
							changedTables = changedTables | PersistenceTableAsFlags.Player;
						}
						break;
					case Rewards.Type.Experience:
						{
							int playerxp = entry.value.jValue = PlayerData.Experience;
							int playerlevel = entry.value.kValue = PlayerData.Level;

							bool levelup = WorldDatabase.Instance.AddXpAndCheckPlayerLevel(ref playerlevel, ref playerxp, ref entry.value.iValue, rewards, i);

							//actual update
							PlayerData.Experience = playerxp;
							PlayerData.Level = playerlevel;
							if (levelup)
							{
								//insert after reward thats giving player xp :)
								Rewards.Reward levelupEntry = new Rewards.Reward(Rewards.Type.LevelUp);
								levelupEntry.value.ulValue = (ulong)entry.value.kValue;
								levelupEntry.value.iValue = playerlevel;
								rewards.Insert(i + 1, levelupEntry);
								changedTables = changedTables | PersistenceTableAsFlags.Player;
							}
						

							if (PlayerData.Experience != entry.value.jValue)
							{
								addPropertyChanged(ref updateMessages, Property.Experience, PlayerData.Experience);
								changedTables = changedTables | PersistenceTableAsFlags.Player;

								Server.SMetrics.Instance.BeginWrite(new SMetricsEconEarn(PlayerData.AccountId, NonCurrencyAsset.Experience, entry.value.iValue, metricsSource));
							}
						}
						break;
					case Rewards.Type.Maat:
						{
							int playermaat = entry.value.jValue = PlayerData.Maat;

							bool maatup = WorldDatabase.Instance.AddAndCheckMaat(ref playermaat, ref entry.value.iValue);

							//actual update
							PlayerData.Maat = playermaat;
							if (maatup)
							{
								//insert after reward thats giving player maat
								Rewards.Reward levelupEntry = new Rewards.Reward(Rewards.Type.MaatUp);
								rewards.Insert(i + 1, levelupEntry);
							}
							

							if (PlayerData.Maat != entry.value.jValue)
							{
								addPropertyChanged(ref updateMessages, Property.Maat, PlayerData.Maat);
								changedTables = changedTables | PersistenceTableAsFlags.Player;

								Server.SMetrics.Instance.BeginWrite(new SMetricsEconEarn(PlayerData.AccountId, NonCurrencyAsset.Maat, entry.value.iValue, metricsSource));
							}
						}
						break;
					case Rewards.Type.Karma2:
						{
							int karmaCurrent = PlayerData.Karma;
							if (!this.applyReward(ref updateMessages, entry, ref karmaCurrent, 100, Property.Karma))
							{
								break;
							}
							changedTables = changedTables | PersistenceTableAsFlags.Player;
							PlayerData.Karma = karmaCurrent;
						}
						break;
					case Rewards.Type.Gold:
						{
							int gold = PlayerData.Gold;
							if (this.applyReward(ref updateMessages, entry, ref gold, 50000, Property.Gold) == true)
							{
								changedTables = changedTables | PersistenceTableAsFlags.Player;
								int actual = gold - PlayerData.Gold;
								PlayerData.Gold = gold;
								Server.SMetrics.Instance.BeginWrite(new SMetricsEconEarn(PlayerData.AccountId, Currency.Gold, actual, metricsSource));
							}
							// Called here to deal with changes in configs.
							PlayerData.RefreshDailyRewards(DateTime.UtcNow, this.SettingsHandle.ServerSettings.GameSettings);
							this.addPropertyChanged(ref updateMessages, Property.PveBonusEarnedToday, PlayerData.PveBonusEarnedToday);
							this.addPropertyChanged(ref updateMessages, Property.PvpBonusEarnedToday, PlayerData.PvpBonusEarnedToday);
							this.addPropertyChanged(ref updateMessages, Property.PersistentBonusEarnedToday, PlayerData.PersistentBonusEarnedToday);
							this.addPropertyChanged(ref updateMessages, Property.PersistentBonus, PlayerData.PersistentBonus);
						}
						break;
					case Rewards.Type.Essence:
						{
							int essence = PlayerData.Essence;
							if (!this.applyReward(ref updateMessages, entry, ref essence, 100000, Property.Essence))
							{
								break;
							}
							changedTables = changedTables | PersistenceTableAsFlags.Player;
							int actual = essence - PlayerData.Essence;
							PlayerData.Essence = essence;
							Server.SMetrics.Instance.BeginWrite(new SMetricsEconEarn(PlayerData.AccountId, Currency.Essence, actual, metricsSource));
						}
						break;
					case Rewards.Type.Premium:
						{
							int premium = PlayerData.Premium;
							if (!this.applyReward(ref updateMessages, entry, ref premium, 100000, Property.Mythril))
							{
								break;
							}
							changedTables = changedTables | PersistenceTableAsFlags.Player;
							int actual = premium - PlayerData.Premium;
							PlayerData.Premium = premium;
							Server.SMetrics.Instance.BeginWrite(new SMetricsEconEarn(PlayerData.AccountId, Currency.Mythril, actual, metricsSource));
						}
						break;
					case Rewards.Type.Emblem:
						{
							const int emblemMax = 5;
							int emblems = PlayerData.Emblems;
							if (!this.applyReward(ref updateMessages, entry, ref emblems, emblemMax, Property.Emblems))
							{
								break;
							}
							changedTables = changedTables | PersistenceTableAsFlags.Player;
							int actual = emblems - PlayerData.Emblems;
							PlayerData.Emblems = emblems;
							Server.SMetrics.Instance.BeginWrite(new SMetricsEconEarn(PlayerData.AccountId, Currency.Emblem, actual, metricsSource));
						}
						break;
					case Rewards.Type.RP:
						{
							if (!this.applyRP(ref updateMessages, entry, metricsSource))
							{
								break;
							}
							changedTables = changedTables | PersistenceTableAsFlags.Player;
						}
						break;
					case Rewards.Type.MMR:
						{
							if (!this.applyMMR(entry, metricsSource))
							{
								break;
							}
							changedTables = changedTables | PersistenceTableAsFlags.Player;
						}
						break;
					case Rewards.Type.Portrait:
						{
							if (!this.applyPortrait(entry, metricsSource))
							{
								break;
							}
							changedTables = changedTables | PersistenceTableAsFlags.Player;
						}
						break;
					case Rewards.Type.Cardback:
						{
							if (!this.applyCardback(entry, metricsSource))
							{
								break;
							}
							changedTables = changedTables | PersistenceTableAsFlags.Player;
						}
						break;
					case Rewards.Type.PlayerModifier:
						{
							if (!this.applyPlayerModifier(entry, metricsSource))
							{
								break;
							}
							changedTables = changedTables | PersistenceTableAsFlags.Player;
						}
						break;
					case Rewards.Type.Cards:
						if (!XDebug.Verify(PlayerData.Collection != null))
						{
							Log.LogError("applyRewards null collection for AccountId={0}; Player={1};", PlayerData.AccountId, PlayerData.Name);
							break;
						}
						grantCards(entry, ref changedTables, metricsSource);
						this.addPropertyChanged(ref updateMessages, Property.DailyWins, PlayerData.DailyWins);
						break;

					case Rewards.Type.Item:
						grantItems(entry, ref changedTables, metricsSource);
						break;
					case Rewards.Type.DailyMissionGuidAdd:
						{
							SDailyMissionCollection missions = this.PlayerData.DailyMissionCollection;
							SDailyMission addedMission = missions.AddMission(new GUID(entry.value.ulValue));
							if (addedMission == null)
							{
								break;
							}
							addedMission.RecheckCompletion(ref updateMessages, this.PlayerData);
							changedTables |= PersistenceTableAsFlags.Player;
							XList.GetAndCreateIfNull(ref updateMessages).Add(new DailyMissionsAdded_FeCl(addedMission.SerializeForClient(), missions.LastDailyMissionRefresh));
						}
						break;
					case Rewards.Type.DailyMissionsUnlocked:
						{
							if ((this.PlayerData.Flags & PlayerDataStatusFlags.DailyMissionsUnlocked) == 0)
							{
								this.PlayerData.Flags |= PlayerDataStatusFlags.DailyMissionsUnlocked;
								bool refreshed;
								List<SDailyMissionState> randomMissions = this.PlayerData.DailyMissionCollection.RefreshDailyMissions(this.PlayerData, this.SettingsHandle.ServerSettings, out refreshed);
								if (randomMissions != null && randomMissions.Count > 0)
								{
									XList.GetAndCreateIfNull(ref updateMessages);
									updateMessages.Add(new DailyMissionsAdded_FeCl(randomMissions, this.PlayerData.DailyMissionCollection.LastDailyMissionRefresh));
								}
								changedTables |= PersistenceTableAsFlags.Player;
							}
							else
							{
								entry.value.iValue = 0;
							}
						}
						break;
					case Rewards.Type.LimitedStoreOffer:
						{
							Dictionary<GUID, DateTime> lookup = this.PlayerData.StoreSkuToLimitedOfferData;
							if (lookup == null)
							{
								lookup = new Dictionary<GUID, DateTime>();
								this.PlayerData.StoreSkuToLimitedOfferData = lookup;
							}
							lookup[new GUID((ulong)entry.value.ulValue)] = DateTime.UtcNow;
							changedTables |= PersistenceTableAsFlags.Player;
							break;
						}
					case Rewards.Type.ScheduledWildCard:
						{
							if (XDebug.Verify(PlayerData.Collection != null) == false)
							{
								Log.LogError("applyRewards null collection for AccountId={0}; Player={1};", PlayerData.AccountId, PlayerData.Name);
								break;
							}
							this.grantWildCards(entry, ref changedTables, metricsSource);
						}
						break;
					default:
						Log.LogWarning("Unhandled reward type: {0}", entry.type);
						break;
					}
				}
				uint newUniqueCardCount = (PlayerData.Collection != null) ? PlayerData.Collection.UniqueCount : 0;
				if (oldUniqueCardCount != newUniqueCardCount)
				{
					this.GameEventDispatcher.Fire(ref updateMessages, GameScriptEvent.UniqueCards, matchType, null, (int)newUniqueCardCount);
				}
				if ((changedTables & PersistenceTableAsFlags.Inventory) != PersistenceTableAsFlags.None)
				{
					XList.GetAndCreateIfNull(ref updateMessages).Add(new InventoryGetResponse_FeCl(0, PlayerData.Inventory));
				}
			}
			return changedTables;
		}

		#endregion

		#region |  PRIVATE METHODS  |

		private void grantCards(Rewards.Reward entry, ref PersistenceTableAsFlags changedTables, string metricsSource)
		{
			GUID cardguid = new GUID(entry.value.ulValue);
			uint cardCount = (uint)entry.value.iValue;

			if (cardguid != GUID.Invalid && cardCount != 0 && Log.Verify(cardCount <= 4))
			{
				// obscure and dubious way to let us know how many the player had before
				// that we currently use to tell if it is new (encode first part in Action code, second part in hi-lo of int)
				uint prior = this.PlayerData.Collection.GetCardCount(cardguid);

				if (this.PlayerData.Collection.AddCard(cardguid, cardCount))
				{
					this.PlayerData.Collection.SetIsNew(cardguid, true);
					changedTables |= PersistenceTableAsFlags.Collection | PersistenceTableAsFlags.Player;
					this.PlayerData.Flags |= PlayerDataStatusFlags.HasNewCards;
					
					//ensure we verify the ui for collection completion works for gauntlet
					this.PlayerData.UpdateCardCompletion();

					entry.value.kValue = (int)prior;

					int actual = (int)(this.PlayerData.Collection.GetCardCount(cardguid) - prior);
					Server.SMetrics.Instance.BeginWrite(new SMetricsEconEarn(PlayerData.AccountId, NonCurrencyAsset.Card, cardguid, actual, metricsSource));

					if (cardCount > 0 && entry.value.jValue != 0)
					{
						if (this.PlayerData.Decklist == null)
						{
							Log.LogError("applyRewards null decklist for AccountId={0}; Player={1};", PlayerData.AccountId, PlayerData.Name);
							return;
						}
						if (this.PlayerData.Decks == null)
						{
							Log.LogError("applyRewards null decks for AccountId={0}; Player={1};", PlayerData.AccountId, PlayerData.Name);
							return;
						}
						if (this.PlayerData.Decklist.Equipped != DBID.Invalid && this.PlayerData.Decks.ContainsKey(this.PlayerData.Decklist.Equipped))
						{
							DbDeck currentActiveDeck = this.PlayerData.Decks[this.PlayerData.Decklist.Equipped];
							if (Log.Verify(currentActiveDeck != null))
							{
								uint currentCount = currentActiveDeck.GetCardCount(cardguid);
								// NB: copied from old; won't work with Wild Cards!
								if (currentActiveDeck.AddCard(cardguid, (uint)entry.value.iValue, true) > 0)
								{
									changedTables = changedTables | PersistenceTableAsFlags.DeckList;
									//append the deck's prior count above the lowest 8 bits
									entry.value.kValue = entry.value.kValue | (int)((int)currentCount << 8);
								}
							}
						}

					}
					return;
				}
			}
			entry.value.iValue = 0;
			entry.value.jValue = 0;
		}

		private void grantItems(Rewards.Reward entry, ref PersistenceTableAsFlags changedTables, string metricsSource)
		{
			GUID itemGuid = new GUID((ulong)entry.value.ulValue);
			if (itemGuid == GUID.Invalid || entry.value.iValue <= 0)
			{
				return;
			}

			if (Item.IsBooster(itemGuid))
			{
				if (this.Log.Verify(this.PlayerData.Inventory != null))
				{
					//needs DBID
					this.PlayerData.Inventory.Add(new Item(DBID.Generate(DBID.Class.Other), itemGuid, (int)entry.value.iValue));
					Server.SMetrics.Instance.BeginWrite(new SMetricsEconEarn(this.PlayerData.AccountId, NonCurrencyAsset.Item, itemGuid, (int)entry.value.iValue, metricsSource));
					changedTables |= PersistenceTableAsFlags.Inventory;
				}
			}
			else
			{
				this.Log.LogWarning(string.Format("RewardsController.grantItems() Unhandled item guid={0};", itemGuid));
			}
		}

		private void grantWildCards(Rewards.Reward entry, ref PersistenceTableAsFlags changedTables, string metricsSource)
		{
			CardSet cardSet;
			CardRarity rarity;
			int colorSeed;
			if (!Log.Verify(Rewards.UnpackScheduledWildCard(entry, out cardSet, out rarity, out colorSeed)))
			{
				// Should never happen.
				return;
			}

			int numWildCards = entry.value.iValue;
			if (!Log.Verify(numWildCards > 0 && numWildCards <= 4))
			{
				// Should never happen.
				return;
			}

			Rng rng = new Rng((uint)PlayerData.AccountId.value);
			List<ManaType> manaTypes = new List<ManaType>(7);
			for (int i = 0; i < 7; ++i)
			{
				manaTypes.Add((ManaType)i);
			}
			Algorithm.Shuffle(manaTypes, rng, 0, 5);
			ManaType mana = manaTypes[colorSeed % manaTypes.Count];
			if (mana == ManaType.Clear)
			{
				// Not random enough.
				rng.SetSeed((ulong)PlayerData.Experience + Rng.GetClockSeed());
				mana = (ManaType)rng.GenerateInt(5);
			}

			GUID cardGuid = CardDatabase.Instance.GetWildCard(cardSet, rarity, mana);
			entry.type = Rewards.Type.Cards;
			entry.value.ulValue = cardGuid.value;
			this.grantCards(entry, ref changedTables, metricsSource);
		}

		private bool applyReward(ref List<NetMessage> updateMessages, Rewards.Reward entry, ref int current, int maxValue, Property property)
		{
			//because premium economy & essence allow "override" need to limit when necessary (ie essence)
			int maxRewardable = Math.Max(maxValue - current, 0);
			entry.value.jValue = current;
			entry.value.iValue = XMath.Clamp(entry.value.iValue, 0, maxRewardable);
			if (entry.value.iValue <= 0)
			{
				return false;
			}
			current = XMath.Clamp(current + entry.value.iValue, 0, maxValue);
			if (property != Property.Karma)
			{
				addPropertyChanged(ref updateMessages, property, current);
			}
			return true;
		}

		private bool applyRP(ref List<NetMessage> updateMessages, Rewards.Reward entry, string metricsSource)
		{
			Ranking ranking = this.PlayerData.Ranking;
			if (!XDebug.Verify(ranking != null && ranking.Data != null && ranking.Data.Count > 0))
			{
				Log.LogWarning("{0} Error in applyRP(): Null ranking or ranking data. AccountId={1};", this.PlayerData.Name, this.PlayerData.AccountId);
				return false;
			}

			int rpCurrent = ranking.Data[0].RP;
			RankTier tierCurrent = Ranking.GetRankTierFromRP(rpCurrent);

			//peg RP lossage to min of current tier tho
			int minRPofCurrentTiernum = ((int)tierCurrent - 1) * 10 * 10;
			int desiredRP = ranking.Data[0].RP + entry.value.iValue;
			if (rpCurrent + entry.value.iValue < minRPofCurrentTiernum)
			{
				desiredRP = minRPofCurrentTiernum;
				entry.value.iValue = desiredRP - rpCurrent;
			}

			if (rpCurrent == desiredRP)
			{
				return false;
			}

			int rpdiff = desiredRP - ranking.Data[0].RP;
			ranking.Data[0].RP = desiredRP;
			// add 1 for session if tier >= GC
			if ((int)tierCurrent >= 5)
			{
				ranking.Data[0].RPgc++;
			}
			ranking.Data[0].HighestRP = Math.Max(ranking.Data[0].HighestRP, desiredRP);

			this.addPropertyChanged(ref updateMessages, Property.RP, desiredRP);
			this.PlayerData.OnUpdateRanking();

			Server.SMetrics.Instance.BeginWrite(new SMetricsEconEarn(this.PlayerData.AccountId, NonCurrencyAsset.RP, rpdiff, metricsSource));
			return true;
		}

		private bool applyMMR(Rewards.Reward entry, string metricsSource)
		{
			const int minMMR = -2000;

			if (entry.value.iValue == 0)
			{
				return false;
			}

			int mmrCurrent = this.PlayerData.Ranking != null ? this.PlayerData.Ranking.MMR : 0;
			int desiredMMR = mmrCurrent + entry.value.iValue;

			// Clamp to minMMR
			desiredMMR = Math.Max(minMMR, desiredMMR);

			if (mmrCurrent == desiredMMR)
			{
				// min/max reached, clamp reward number and bail
				entry.value.iValue = 0;
				return false;
			}

			if (this.PlayerData.Ranking == null)
			{
				this.PlayerData.Ranking = new Ranking();
			}
			int mmrdiff = desiredMMR - this.PlayerData.Ranking.MMR;
			this.PlayerData.Ranking.MMR = desiredMMR;

			// hide details from client; we just update ui
			entry.value.iValue = 0;
			entry.value.jValue = 0;
			this.PlayerData.OnUpdateRanking();

			Server.SMetrics.Instance.BeginWrite(new SMetricsEconEarn(this.PlayerData.AccountId, NonCurrencyAsset.MMR, mmrdiff, metricsSource));
			return true;
		}

		private bool applyPortrait(Rewards.Reward entry, string metricsSource)
		{
			GUID portraitGuid = new GUID(entry.value.ulValue);
			bool success = this.PlayerData.UnlockedPlayerPortraits.Add(portraitGuid);
			if (success)
			{
				Server.SMetrics.Instance.BeginWrite(new SMetricsEconEarn(this.PlayerData.AccountId, NonCurrencyAsset.Portrait, portraitGuid, 1, metricsSource));
				return success;
			}

			// do not show it was added since it was not because player already has it
			entry.value.iValue = 0;
			return success;
		}

		private bool applyCardback(Rewards.Reward entry, string metricsSource)
		{
			GUID cardbackGuid = new GUID(entry.value.ulValue);
			bool success = this.PlayerData.UnlockedCardbacks.Add(cardbackGuid);
			if (success)
			{
				Server.SMetrics.Instance.BeginWrite(new SMetricsEconEarn(this.PlayerData.AccountId, NonCurrencyAsset.Cardback, cardbackGuid, 1, metricsSource));
				return success;
			}

			// do not show it was added since it was not because player already has it
			entry.value.iValue = 0;
			return success;
		}

		private bool applyPlayerModifier(Rewards.Reward entry, string metricsSource)
		{
			GUID playerModifierGuid = new GUID(entry.value.ulValue);
			bool success = this.PlayerData.PlayerModifiers.Add(playerModifierGuid);
			if (success)
			{
				Server.SMetrics.Instance.BeginWrite(new SMetricsEconEarn(this.PlayerData.AccountId, NonCurrencyAsset.PlayerModifier, playerModifierGuid, 1, metricsSource));
			}
			entry.value.ulValue = (ulong)(success ? playerModifierGuid.value : 0);

			return success;
		}

		private void addPropertyChanged<T>(ref List<NetMessage> updateMessages, Property property, T value)
		{
			XList.GetAndCreateIfNull(ref updateMessages);
			updateMessages.Add(new PropertyChange_FeCl<T>(property, value));
		}

		#endregion

		#region |  DATA  |

		readonly ILog Log;
		readonly IPlayerData PlayerData;
		readonly IServerSettingsHandle SettingsHandle;
		readonly SGameEventDispatcher GameEventDispatcher;

		#endregion
	}
}
