/*
 * Collects the rewards of one game action as a list of entries, each a Type tag plus four generic
 * number slots. New rewards are folded in by kind: currencies add into one entry per type,
 * experience adds per level, and RP and MMR add a change while moving a running total. Guid
 * unlocks keep one entry per guid, cards and items add per guid, and event records such as
 * missions or gauntlet stages are always appended. Merge replays another set through the same
 * rules, AddLootTableResults routes loot items to them by database lookup, and
 * ConvertCoinToPacksAtCoinCap trades gold above a ceiling for booster packs.
 */
using UnityEngine;
using System;
using System.Linq;
using System.Xml.Serialization;
using System.Collections.Generic;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    /////////////////////////////////////////////////////
    ///
    /////////////////////////////////////////////////////
    [Serializable]
    public class Rewards
        : IJsonSerializeReceiver
        , IEnumerable<Rewards.Reward>
    {
        /// <summary>
        /// Four number slots shared by every reward kind; which slots are used and what they hold
        /// depends only on the entry's Type, so code reading an entry must switch on Type first.
        /// </summary>
        public struct Value
        {
            /// <summary>
            /// Holds a 64-bit guid or DBID value, or the packed scheduled wild card key.
            /// </summary>
            public UInt64 ulValue;
            public Int32 iValue;
            public Int32 jValue;
            public Int32 kValue;
        }

        /// <summary>
        /// The explicit numbers are stored in saved or sent rewards, so existing values should not
        /// be renumbered. Merge groups these into summing, experience, rating, one-per-guid and
        /// append-only kinds.
        /// </summary>
        public enum Type
        {
            Nothing = 0,         // Unknown, for default struct
            Gold = 1,            // i: amount
            MaxTrickleGoldPerDayReached = 2,  // i: 0, flag
            Essence = 3,         // i: amount
            Premium = 4,         // i: amount
            Emblem = 5,          // i: amount
            Cards = 6,           // ul: card GUID i: num copies added, j: num copies to add to deck
            Item = 7,            // ul: item guid i: amount
			Portrait = 8,        // ul: portrait guid  Note: This is now a collection rewards
			Cardback = 9,        // ul: cardback guid  Note: This is now a collection rewards
			PlayerModifier = 10, // ul: relic guid
            RP = 11,             // i: amount
            MMR = 12,            // i: amount
            RankUp = 13,         // ul: guid of rank reached
            Experience = 14,     // i: value of xp, j: old, k: level
            LevelUp = 15,        // ul: level reached
            Maat = 16,           // i: amount
            MaatUp = 17,         // ul: maat treasure level reached
            GauntletStage = 18,  // ul: guid, i: stage, j: 0 lost, 1 won, 2 neither
            GauntletLevel = 19,  // ul: guid, i: level
            ArenaStage = 20,     // ul: guid, i: stage
			MissionGuid = 21,	   // ul: mission guid,  i: whether or not they are a winner
			DailyMissionsUnlocked = 22, // ul: DailyMissionMission Unlcoked
            DailyMissionProgress = 23, // ul: Daily Mission Guid, i:progressStart, j: progressEnd, k: 0 if incomplete 1 if complete
            DailyMissionGuidAdd = 24,
			PuzzleGuid = 25,	   // ul: puzzle guid,  i: whether or not they are a winner
            LimitedStoreOffer = 26, // ul: limited store item offer guid
			ScheduledWildCard = 27, // ul: encoded card set & rarity & schedule: card set from bit 16, 8 bits rarity, 8 bits schedule index; i: count
            Karma2 = 28,        // i: amount
        }

        /////////////////////////////////////////////////////
        ///
        /////////////////////////////////////////////////////
        public class Reward
        {
            /// <summary>
            /// Value is a struct held in a public field of this class, so code such as
            /// v.value.iValue += n changes the listed entry in place; turning value into a property
            /// would make those edits fail to compile.
            /// </summary>
            public Type  type;
            public Value value;

            /// <summary>
            /// Private so outside code cannot build a Reward without choosing a Type.
            /// </summary>
            private Reward() {}
            public Reward(Type type) { this.type = type; this.value = new Value(); }
            /// <summary>
            /// Copying value copies the struct, so the new entry shares no slots with the original.
            /// </summary>
            public Reward(Reward other)
            {
                type = other.type;
                value = other.value;
            }
        }


        /////////////////////////////////////////////////////
        /// auto initialize on construct
        /////////////////////////////////////////////////////
        public Rewards()
        {
            // Starts with an empty list, but the public field can still be set to null later,
            // which is why the add methods call initCheck.
            rewards = new List<Reward>();
        }

        /////////////////////////////////////////////////////
        ///
        /////////////////////////////////////////////////////
        public Rewards Clone()
        {
            // Makes a new Reward for every entry, so later edits to the clone's sums leave this
            // set unchanged.
            Rewards r = new Rewards();
            r.rewards = new List<Reward>(this.rewards.Count);
            foreach( Reward reward in rewards )
            r.rewards.Add( new Reward(reward) );
            return r;
        }

        /////////////////////////////////////////////////////
        ///
        /////////////////////////////////////////////////////
        public static Rewards Merge(Rewards r1, Rewards r2)
        {
            // When r1 is null the result is r2 itself, not a copy, and a later change through the
            // result also changes r2.
            if (r1 != null) r1.Merge(r2);
            else r1 = r2;
            return r1;
        }

        /////////////////////////////////////////////////////
        ///
        /////////////////////////////////////////////////////
        public void Merge(Rewards other)
        {
            if (other == null || other.rewards == null)
                return;

            // With no list of its own, this set takes a deep copy of the other's list instead of
            // replaying it, so the other's entries are kept as they are, duplicates included.
            if (this.rewards == null)
            {
                this.rewards = other.Clone().rewards;
                return;
            }

            // Each entry goes through merge, so matching entries are summed or dropped by the same
            // rules the Add methods use.
            foreach (Reward reward in other.rewards)
                this.merge(reward);
        }

        #region Merge Internal Helper Functions

        /////////////////////////////////////////////////////
        ///
        /////////////////////////////////////////////////////
        void merge(Reward reward)
        {
            // Routes one foreign entry to the matching add rule. Entries of Nothing,
            // MaxTrickleGoldPerDayReached or any unlisted type reach the default branch and are
            // logged, not added.
            if (reward == null) return;
            switch (reward.type)
            {
            case Type.Gold:
			case Type.Essence:
			case Type.Premium:
			case Type.Emblem:
            case Type.Maat:
            case Type.Karma2:
                addSimpleSumType(reward.type, reward.value.iValue);
                break;
            case Type.Experience:
                // Merged experience is matched by level in kValue; when a match exists only iValue
                // grows and the existing old value in jValue is kept.
                addExperienceType(reward.type, reward.value.iValue, reward.value.jValue, reward.value.kValue);
                break;
            case Type.RP:
            case Type.MMR:
                addRatingType(reward.type, reward.value.iValue, reward.value.jValue);
                break;
            case Type.Portrait:
            case Type.Cardback:
            case Type.PlayerModifier:
            case Type.DailyMissionGuidAdd:                
                // Passes the entry's count, but if the same type and guid are already present the
                // incoming entry is dropped and its count is not added. The PlayerModifier and
                // DailyMissionGuidAdd cases skip the database checks their public Add methods
                // make.
                addGuidSingletonType(reward.type, new GUID(reward.value.ulValue), reward.value.iValue);
                break;
            case Type.Cards:
                // jValue only becomes a yes/no here: an incoming card entry with iValue 3 and
                // jValue 1 adds 3 copies and 3 deck copies, while jValue 0 adds 3 copies and no
                // deck copies.
                AddCards(new GUID(reward.value.ulValue), reward.value.iValue, reward.value.jValue > 0);
                break;
            case Type.Item:
				// AddItems rejects counts of zero or less with a failed Verify and sends currency
				// guids to their own types.
				AddItems(new GUID(reward.value.ulValue), reward.value.iValue);
                break;
            case Type.RankUp:
            case Type.LevelUp:
            case Type.MaatUp:
            case Type.GauntletStage:
            case Type.GauntletLevel:
            case Type.ArenaStage:
            case Type.MissionGuid:
            case Type.DailyMissionsUnlocked:
            case Type.DailyMissionProgress:
            case Type.PuzzleGuid:
            case Type.LimitedStoreOffer:
            case Type.ScheduledWildCard:
            {
                // These kinds record events, not amounts, so every incoming entry is appended as a
                // copy, even if an equal one is already present.
                rewards.Add( new Reward(reward) );
                break;
            }
            default:
            {
                XDebug.LogError("Rewards.Merge: unhandled reward type {0}", reward.type);
                break;
            }
            }
        }

        /////////////////////////////////////////////////////
        ///
        /////////////////////////////////////////////////////
        public void OnBeforeJsonSerialize(BrisaTec.Util.Json.OptionFlags flags)
        {
        }

        /// <summary>
        /// Both serialization hooks do no work; the list is read and written as the public rewards
        /// field.
        /// </summary>
        public void OnAfterJsonDeserialize(BrisaTec.Util.Json.OptionFlags flags)
        {
        }

        #endregion

        /////////////////////////////////////////////////////
        ///
        /////////////////////////////////////////////////////
        System.Collections.IEnumerator      System.Collections.IEnumerable.GetEnumerator() { return GetEnumerator(); }
        public IEnumerator<Reward>      GetEnumerator() {
            // Enumerating a set whose list is null yields nothing instead of throwing.
            if (rewards == null) return Enumerable.Empty<Reward>().GetEnumerator();
            return rewards.GetEnumerator();
        }

        #region Reward Item Access API

        /////////////////////////////////////////////////////
        ///
        /////////////////////////////////////////////////////
        public Reward this[int index]
        {
            // The indexer and Insert work on the list directly, bypassing the summing and
            // duplicate rules, so they can leave two entries of a summing type.
            get { return rewards[index]; }
            set { rewards[index] = value; }
        }

        /////////////////////////////////////////////////////
        ///
        /////////////////////////////////////////////////////
        public void Insert(int index, Reward reward)
        {
            rewards.Insert(index, reward);
        }

        /////////////////////////////////////////////////////
        ///
        /////////////////////////////////////////////////////
        public Int32 Count
        {
            // Count and Empty treat a null list as zero entries.
            get { return rewards == null ? 0 : rewards.Count; }
        }

        /////////////////////////////////////////////////////
        ///
        /////////////////////////////////////////////////////
        public Boolean Empty
        {
            get { return rewards == null || !(rewards.Count > 0); }
        }

		/// <summary>
		/// Creates the list on demand; every add method that scans or appends calls it first.
		/// </summary>
		private void initCheck()
		{
			if (rewards == null)
				rewards = new List<Reward>();
		}


		public void AddMaat(Int32 value)
		{
			this.addSimpleSumType(Type.Maat, value);
		}

		public void AddKarma2(Int32 value)
		{
			this.addSimpleSumType(Type.Karma2, value);
		}

		public void AddGold(Int32 value)
		{
			this.addSimpleSumType(Type.Gold, value);
		}

		public void AddPremium(Int32 value)
		{
			this.addSimpleSumType(Type.Premium, value);
		}

		public void AddEssence(Int32 value)
		{
			this.addSimpleSumType(Type.Essence, value);
		}

		public void AddEmblems(Int32 value)
		{
			this.addSimpleSumType(Type.Emblem, value);
		}

		/// <summary>
		/// The types whose amount lives only in iValue and adds up across calls.
		/// </summary>
		private Boolean isSimpleSumType(Type type)
		{
			switch(type)
			{
			case Type.Maat:
			case Type.Gold:
			case Type.Premium:
			case Type.Essence:
			case Type.Emblem:
            case Type.Karma2:
				return true;
			}

			return false;
		}

		public void addSimpleSumType(Type type, Int32 value)
		{
			// A wrong type fails the Verify and nothing is added.
			if (!XDebug.Verify(isSimpleSumType(type)))
				return;

			// we don't care about negative or zero values
			// it just adds unnecessary storage and checks for later
			if (value <= 0)
				return;

			this.initCheck();

			// At most one entry per summing type exists, so the first match is the only one. For
			// example, AddGold(100) then AddGold(50) leaves a single Gold entry with iValue 150.
			foreach(var v in rewards)
			{
				if (v.type == type)
				{
					v.value.iValue += value;
					return;
				}
			}

			var r = new Reward(type);
			r.value.iValue = value;
			rewards.Add(r);
		}
		
		public void AddExperience(Int32 value)
		{
			this.addExperienceType(Type.Experience, value, 0, 0);
		}

		/// <summary>
		/// Entries are keyed by type and level, so gains at two different levels stay as separate
		/// entries. The first entry for a level fixes its old value in jValue.
		/// </summary>
		public void addExperienceType(Type type, Int32 value, Int32 oldValue, Int32 level)
		{
			// we don't care about negative or zero values
			// it just adds unnecessary storage and checks for later
			if (value <= 0)
				return;

			this.initCheck();

			foreach(var v in rewards)
			{
				if (v.type == type && v.value.kValue == level)
				{
					// Later gains at the same level add to iValue only, leaving jValue and kValue
					// from the first call.
					v.value.iValue += value;
					// don't switch old and new values
					return;
				}
			}
			
			var r = new Reward(type);
			r.value.iValue = value;
			r.value.jValue = oldValue;
			r.value.kValue = level;
			rewards.Add(r);
		}

		public void AddRp(Int32 value, Int32 total)
		{
			this.addRatingType(Type.RP, value, total);
		}

		public void AddMmr(Int32 value, Int32 total)
		{
			this.addRatingType(Type.MMR, value, total);
		}

		private Boolean isRatingType(Type type)
		{
			return type == Type.RP || type == Type.MMR;

		}

		/// <summary>
		/// iValue is the summed change and jValue the total after it. Negative changes are allowed
		/// here, unlike the currency and experience rules.
		/// </summary>
		public void addRatingType(Type type, Int32 value, Int32 total)
		{
			if (!XDebug.Verify(isRatingType(type)))
				return;
			// we don't care about zero values
			// allow negative ratings changes
			if (value == 0)
				return;

			this.initCheck();

			foreach(var v in rewards)
			{
				if (v.type == type)
				{
					// Later changes move both the sum and the stored total by the same amount. For
					// example, AddRp(10, 110) then AddRp(-5, 105) gives iValue 5 and jValue 105,
					// and the second call's total argument is not read.
					v.value.iValue += value;
					v.value.jValue += value;
					return;
				}
			}

			var r = new Reward(type);
			r.value.iValue = value;
			r.value.jValue = total;
			rewards.Add(r);
		}

		/// <summary>
		/// Keeps at most one entry per flag type, with iValue set to 1 to mark it present.
		/// </summary>
		public void AddFlag(Type type)
		{
			// if the flag's already there don't do anything
			foreach(var v in rewards)
			{
				if (v.type == type)
					return;			
			}

			// if we got this far, add the flag
			var r = new Reward(type);
			r.value.iValue = 1; // being here is true, intoxicating isn't it?
			rewards.Add(r);
		}

        public void AddPortrait( BrisaTec.GUID guid )
        {
            addGuidSingletonType( Type.Portrait, guid );
        }

        public void AddCardback( BrisaTec.GUID guid )
        {
            addGuidSingletonType( Type.Cardback, guid );
        }

        public void AddPlayerModifier( BrisaTec.GUID guid )
        {
            // Only guids found in the relic table are accepted; AddCards refuses the same guids,
            // so relics and cards never share a reward kind.
            if (XDebug.Verify(MTSingleton<CardDatabase>.Instance.Relics.ByCardGuid.ContainsKey(guid)))
                addGuidSingletonType( Type.PlayerModifier, guid );
        }

        public void AddDailyMissionAdd( BrisaTec.GUID guid)
        {
            // The mission must exist in the daily mission database, otherwise Verify logs the guid
            // and nothing is added.
            if (XDebug.Verify(MTSingleton<DailyMissionDatabase>.Instance.Get(guid) != null, "Failed to get daily mission with guid: {0}", guid))
                addGuidSingletonType( Type.DailyMissionGuidAdd, guid );
        }

        public Boolean HasDailyMissionReward
        {
            get
            {
                // Reports whether any DailyMissionGuidAdd entry is present.
                foreach (var v in rewards)
                {
                    if (v.type == Type.DailyMissionGuidAdd)
                        return true;
                }

                return false;
            }
        }

		public void AddScheduledWildCard(CardSet set, CardRarity rarity, Int32 scheduleIndex, Int32 count)
		{
			// Count must be from 1 to 4, the set's integer value must be below 1 and the rarity's
			// below 4, and the schedule index from 0 to 100. A failed check logs through Verify
			// and adds nothing.
			if (!XDebug.Verify(count > 0 && count <= 4))
				return;
			if (!XDebug.Verify((Int32)set < 1 && (Int32)rarity < 4))
				return;
			if (!XDebug.Verify(scheduleIndex >= 0 && scheduleIndex <= 100))
				return;

			// Each call appends its own entry; scheduled wild cards are never summed.
			initCheck();

			var reward = new Reward(Type.ScheduledWildCard);
			// Packs set, rarity and schedule index into one key. For example, set 0, rarity 2 and
			// index 5 give (0 << 16) | (2 << 8) | 5 = 517.
			reward.value.ulValue = ((UInt32)set << 16) | ((UInt32)rarity << 8) | (UInt32)scheduleIndex;
			reward.value.iValue = count;
			rewards.Add(reward);
		}

		/// <summary>
		/// Reverses the packing in AddScheduledWildCard. Continuing the example, 517 &gt;&gt; 16 is
		/// 0, (517 &gt;&gt; 8) &amp; 0xff is 2 and 517 &amp; 0xff is 5.
		/// </summary>
		public static Boolean UnpackScheduledWildCard(Rewards.Reward entry, out CardSet set, out CardRarity rarity, out Int32 scheduleIndex)
		{
			var setInt      = (Int32)(entry.value.ulValue >> 16);
			var rarityInt   = (Int32)(((UInt32)entry.value.ulValue >>  8) & 0xff);
			var scheduleInt = (Int32)(((UInt32)entry.value.ulValue >>  0) & 0xff);

			// Any field out of range returns false, with the outputs set to Core, Common and 0 so
			// every out parameter is assigned.
			if (!XDebug.Verify(setInt >= 0 && setInt < 1))
			{
				set = CardSet.Core;
				rarity = CardRarity.Common;
				scheduleIndex = 0;
				return false;
			}
			
			if (!XDebug.Verify(rarityInt >= 0 && rarityInt < 4))
			{
				set = CardSet.Core;
				rarity = CardRarity.Common;
				scheduleIndex = 0;
				return false;
			}

			if (!XDebug.Verify(scheduleInt >= 0 && scheduleInt < 100))
			{
				set = CardSet.Core;
				rarity = CardRarity.Common;
				scheduleIndex = 0;
				return false;
			}

			set = (CardSet)setInt;
			rarity = (CardRarity)rarityInt;
			scheduleIndex = scheduleInt;

			return true;
		}

        /// <summary>
        /// The one-per-guid kinds, where repeat grants of the same guid are dropped.
        /// </summary>
        private Boolean isGuidSingletonType(Type type)
        {
            return type == Type.Portrait || type == Type.Cardback || type == Type.PlayerModifier || type == Type.DailyMissionGuidAdd;
        }

        private void addGuidSingletonType(Type type, BrisaTec.GUID guid, Int32 count = 1)
        {
            if (!XDebug.Verify(isGuidSingletonType(type)))
                return;

            if (count <= 0)
                return;

            initCheck();

            // Matches on both type and guid, so the same guid can appear once under each type.
            foreach (var v in rewards)
            {
                if (v.type != type)
                    continue;

                if (v.value.ulValue != guid.value)
                    continue;

                // An existing entry is left unchanged, so its first count stays and later counts
                // are ignored.
                return;
            }

            var r = new Reward(type);
            r.value.ulValue = guid.value;
            r.value.iValue = count;
            rewards.Add(r);
        }

		public void AddCards( BrisaTec.GUID guid, Int32 count, Boolean addToDeck )
		{
			// we don't care about negative or zero values
			if (count <= 0)
				return;

			// Relic guids are refused here; AddLootTableResults checks relics before cards so
			// relic loot never reaches this check.
			if (!XDebug.Verify(!MTSingleton<CardDatabase>.Instance.Relics.ByCardGuid.ContainsKey(guid)))
				return;
			initCheck();

			// One Cards entry per card guid. iValue sums all copies and jValue sums only the
			// copies added with addToDeck true.
			foreach(var v in rewards)
			{
				if (v.type != Type.Cards)
					continue;

				if (v.value.ulValue != guid.value)
					continue;

                v.value.iValue += count;
                v.value.jValue += addToDeck ? count : 0;
                return;			
			}

			var r = new Reward(Type.Cards);
			r.value.ulValue = guid.value;
            r.value.iValue = count;
            r.value.jValue = addToDeck ? count : 0;
            rewards.Add(r);
		}

		public void AddItems( BrisaTec.GUID guid, Int32 count )
		{
			// malformed call guard, only add positive amounts
			if (!XDebug.Verify(count > 0))
				return;

			// Currency guids are routed to their own summing types so they never appear as Item
			// entries; only the remaining guids reach the per-guid item sum below.
			initCheck();
			
			// Gold, Experience, Maat, Karma, Essence and Premium items are added as their own reward types instead of an item entry
			if (guid == Item.Gold)
			{
				this.AddGold(count);
				return;
			}
			else if (guid == Item.Experience)
			{
				
				this.AddExperience(count);
				return;
			}
			else if (guid == Item.Maat)
			{
				this.AddMaat(count);
				return;
			}
			else if (guid == Item.Karma2)
			{
				this.AddKarma2(count);
				return;
			} 
			else if (guid == Item.Essence)
			{
				this.AddEssence(count);
				return;
			}
			else if (guid == Item.Premium)
			{
				this.AddPremium(count);
				return;
			}

            // One Item entry per guid; repeat calls add to its count.
            foreach (var v in rewards)
            {
                if (v.type != Type.Item)
                    continue;

                if (v.value.ulValue != guid.value)
                    continue;

                v.value.iValue += count;
                return;
            }

            var r = new Reward(Type.Item);
            r.value.ulValue = guid.value;
            r.value.iValue = count;
            rewards.Add(r);
		}

        public void AddDailyMissionProgress( GUID dailyMissionGuid, Int64 progressStart, Int64 progressEnd, Boolean isComplete)
        {
            // Verify this is a valid Daily Mission
			if (!XDebug.Verify(MTSingleton<DailyMissionDatabase>.Instance.Get(dailyMissionGuid) != null, "Failed to get daily mission with guid: {0}", dailyMissionGuid))
				return;
			// The progress values arrive as 64-bit and are stored in 32-bit slots, so both are
			// range checked before the casts below.
			if (!XDebug.Verify(progressStart >= Int32.MinValue && progressStart <= Int32.MaxValue))
                return;
            if (!XDebug.Verify(progressEnd >= Int32.MinValue && progressEnd <= Int32.MaxValue))
                return;

			initCheck();

            // Progress entries are always appended, so two calls for one mission leave two
            // entries.
            var r = new Reward( Type.DailyMissionProgress );
            r.value.ulValue = dailyMissionGuid.value;
            r.value.iValue = (Int32)progressStart;
            r.value.jValue = (Int32)progressEnd;
            r.value.kValue = isComplete ? 1 : 0;
            rewards.Add(r);
        }

        public void AddMissionGuid(GUID mission, Boolean isWinner)
        {
            initCheck();

            // Mission, puzzle, store offer and gauntlet records are appended on every call with no
            // check for duplicates.
            var r = new Reward(Type.MissionGuid);
            r.value.ulValue = mission.value;
            r.value.iValue = isWinner ? 1 : 0;
            rewards.Add(r);
        }

        public void AddPuzzleGuid(GUID puzzle, Boolean isWinner)
        {
            initCheck();

            var r = new Reward(Type.PuzzleGuid);
            r.value.ulValue = puzzle.value;
            r.value.iValue = isWinner ? 1 : 0;
            rewards.Add(r);
        }

		public void AddLimitedStoreOffer(GUID storeSkuGuid)
		{
			initCheck();

            var reward = new Reward(Type.LimitedStoreOffer);
            reward.value.ulValue = storeSkuGuid.value;
			rewards.Add(reward);
		}
		
        public void AddGauntletStage(Int32 stage, BrisaTec.DBID id, Boolean win, Boolean lose)
        {
            initCheck();

            var r = new Reward(Type.GauntletStage);
            r.value.ulValue = id.value;
            r.value.iValue = stage;
            // lose takes precedence over win: lose gives 0, win alone gives 1, and neither gives
            // 2, so both true also gives 0.
            r.value.jValue = lose ? 0 : win ? 1 : 2;
            rewards.Add(r);
        }

        public void AddGauntletLevel(Int32 level, BrisaTec.DBID id)
        {
            initCheck();

            var r = new Reward(Type.GauntletLevel);
            r.value.ulValue = id.value;
            r.value.iValue = level;
            rewards.Add(r);
        }

        /// <summary>
        /// Turns loot table items into rewards and returns true if at least one item was passed to
        /// an add method. The count goes up even when that call then adds nothing, such as a
        /// portrait already present.
        /// </summary>
        public Boolean AddLootTableResults(IEnumerable<Item> items, Boolean sanityCheck)
        {
            var rcount = 0U;
            // Items are tested in a fixed order: the currency guids, then boosters, portraits,
            // cardbacks, relics and cards. Items with a quantity of zero or less are skipped
            // without counting.
            foreach (var i in items)
            {
                if (i.ItemTypeGuid == Item.Gold)
                {
                    if (i.Quantity > 0)
                    {
                        // With sanityCheck on, each currency has an exclusive upper limit (gold
                        // 20000, experience 500, Maat 2000, Karma2 50, essence 5000, premium 100).
                        // A quantity at or over its limit fails Verify and the item is skipped
                        // without counting.
                        if (XDebug.Verify(!sanityCheck || i.Quantity < 20000))
                        {
                            AddGold(i.Quantity);
                            rcount++;
                        }
                    }
                    continue;
                }
                
                if (i.ItemTypeGuid == Item.Experience)
                {
                    if (i.Quantity > 0)
                    {
                        if (XDebug.Verify(!sanityCheck || i.Quantity < 500))
                        {
                            AddExperience(i.Quantity);
                            rcount++;
                        }
                    }
                    continue;
                }

                if (i.ItemTypeGuid == Item.Maat)
                {
                    if (i.Quantity > 0)
                    {
                        if (XDebug.Verify(!sanityCheck || i.Quantity < 2000))
                        {
                            AddMaat(i.Quantity);
                            rcount++;
                        }
                    }
                    continue;
                }

                if (i.ItemTypeGuid == Item.Karma2)
                {
                    if (i.Quantity > 0)
                    {
                        if (XDebug.Verify(!sanityCheck || i.Quantity < 50))
                        {
                            AddKarma2(i.Quantity);
                            rcount++;
                        }
                    }
                    continue;
                }

                if (i.ItemTypeGuid == Item.Essence)
                {
                    if (i.Quantity > 0)
                    {
                        if (XDebug.Verify(!sanityCheck || i.Quantity < 5000))
                        {
                            AddEssence(i.Quantity);
                            rcount++;
                        }
                    }
                    continue;
                }

                if (i.ItemTypeGuid == Item.Premium)
                {
                    if (i.Quantity > 0)
                    {
                        if (XDebug.Verify(!sanityCheck || i.Quantity < 100))
                        {
                            AddPremium(i.Quantity);
                            rcount++;
                        }
                    }
                    continue;
                }

                if (Item.IsBooster(i.ItemTypeGuid))
				{
					if (i.Quantity > 0)
					{
						// Booster quantities are kept as Item entries through AddItems.
						AddItems( i.ItemTypeGuid, i.Quantity );
                        rcount++;
					}
                    continue;
                }
				
                PlayerPortraitData portrait;
                if ((portrait = MTSingleton<WorldDatabase>.Instance.GetPlayerPortrait(i.ItemTypeGuid)) != null)
                {
                    // Hidden portraits are skipped without counting and without reaching the later
                    // lookups.
                    if (portrait.Hidden)
                        continue;

                    if (i.Quantity > 0)
                    {
                        // Portrait, cardback and relic rewards ignore the quantity beyond
                        // requiring it to be positive, since each guid is granted once.
                        AddPortrait(i.ItemTypeGuid);
                        rcount++;
                    }
                    continue;
                }

                CardbackData cardback;
                if (MTSingleton<WorldDatabase>.Instance.GetCardbacks().ByGuid.TryGetValue(i.ItemTypeGuid, out cardback))
                {
                    if (i.Quantity > 0)
                    {
                        AddCardback(i.ItemTypeGuid);
                        rcount++;
                    }
                    continue;
                }

                RelicData relic;
                // Relics are looked up before cards, so a relic guid is granted as a player
                // modifier and never reaches AddCards, which would refuse it.
                if (MTSingleton<CardDatabase>.Instance.Relics.ByCardGuid.TryGetValue(i.ItemTypeGuid, out relic))
                {
                    if (i.Quantity > 0)
                    {
                        AddPlayerModifier(i.ItemTypeGuid);
                        rcount++;
                    }
                    continue;
                }

                CardData loot;
                if (MTSingleton<CardDatabase>.Instance.byguid.TryGetValue(i.ItemTypeGuid, out loot))
                {
                    if (i.Quantity > 0)
                    {
                        // Loot cards are never added to the deck.
                        AddCards(i.ItemTypeGuid, i.Quantity, false);
                        rcount++;
                    }
                    continue;
                }
				
				// An item matching no branch fails Verify with the item in the message and is not
				// counted.
				XDebug.Verify(false, "Unhandled loot table item: {0}", i);
            }
			return rcount != 0U;
        }
		
		
		/// <summary>
		/// Lowers Gold entries so the player's gold plus rewarded gold stays within 50000, and
		/// grants one core booster pack for each full 1200 gold removed.
		/// </summary>
		public void ConvertCoinToPacksAtCoinCap(IPlayerData playerData)
        {
			initCheck();
			// Room left under the ceiling; a player already at or over it has 0 room.
			int playerCoinCarry = Math.Max(50000 - playerData.Gold, 0);
			int convertedCoins = 0;
			foreach (var v in rewards)
			{
				if (v.type != Type.Gold)
					continue;
				// Each Gold entry uses up the room in list order. Once the room is negative, that
				// overflow is cut from the entry and counted as converted, and the room stays at 0
				// for later entries.
				playerCoinCarry -= v.value.iValue;
				if (playerCoinCarry < 0)
				{
					// For example, with the player at 49000 gold and a 3500 Gold reward, the room
					// drops from 1000 to -2500, so the entry becomes 1000 and 2500 gold is
					// converted.
					v.value.iValue += playerCoinCarry;
					convertedCoins += -playerCoinCarry;
					playerCoinCarry = 0;
				}
			}
			// Entries cut to zero are removed, so a fully converted reward leaves no Gold entry
			// behind.
			rewards.RemoveAll(r => (r.type == Type.Gold && r.value.iValue <= 0));
			// Integer division drops any remainder: 2500 converted gold gives 2 packs and the
			// other 100 is given neither as gold nor as a pack.
			int packs = convertedCoins / 1200;
			if (packs > 0)
				AddItems(Item.CoreBoosterPack, packs);
        }
        #endregion

        #region Member Variables

        /// <summary>
        /// Entries in insertion order; summing kinds keep the position of their first entry. Public
        /// and possibly null, which the add methods handle through initCheck.
        /// </summary>
        public List<Reward> rewards;

        #endregion
    }
}
