/*
 * Holds one card's rules-side state inside a game: owner, zone, per-player face and stealth reveal
 * masks, burn state, flags, its ability collection and its value store, plus the static definition
 * looked up from the card database by GUID. Most queries (costs, tags, effect and ability flags,
 * cached values) pass the definition to the ability collection so it can combine base and added
 * abilities. Ability changes go through wrappers that build an AddOrRemoveAbilityContext, call the
 * collection and, when it reports a change, run OnAddOrRemoveAbilities to keep stealth reveal
 * consistent and queue a visual refresh in presentation games. Clone makes a copy-on-write copy
 * registered in another game, and Checksum and Print fold the same fields in the same order.
 * Deserialization runs in two steps: the first restores the definition, registration, parent and
 * reveal masks, the second hands off to the abilities.
 */
using BrisaTec.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using XDebug = BrisaTec.XDebug;

namespace BrisaTec.Ccg
{
	[Serializable]
	public class SCard : SEntity, ISEntity
	{
		#region  Generated Fields
		/// <summary>
		/// Excluded from serialization and checksums; set by the public constructor, by Clone and
		/// by the first deserialization step.
		/// </summary>
		[NonSerialized, OmitFromChecksum]private SGame sgame;
		public IID iid;
		public int owner;
		/// <summary>
		/// Per-player bitmask of who can see the card face, edited only through the SPlayer reveal
		/// helpers by player index or team mask.
		/// </summary>
		public uint revealed;
		/// <summary>
		/// Separate bitmask of who can see the card's stealth, kept apart from the face mask so a
		/// face-up card can still hide stealth from opponents.
		/// </summary>
		public uint revealedStealth;
		public GUID cardguid;
		/// <summary>
		/// Not persisted or transmitted, yet still folded into Checksum, so peers must set it the
		/// same way by other means.
		/// </summary>
		[NonSerialized, DoNotPersist, DoNotTransmit]public TargetZone zone;
		[OmitIfDefault]public BurnState BurnState;
		[OmitIfDefault]public CardFlags Flags;
		[OmitIfDefault]public SAbilities abilities;
		/// <summary>
		/// Filled from the containing entity during deserialization and copied by Clone.
		/// </summary>
		[NonSerialized, OmitFromChecksum]private IID parentEntityIid;
		public SValueStore ValueStore;
		#endregion

		public override ISEntity ISEntity
		{
			get { return this; }
		}

		public IID Iid
		{
			get { return iid; }
		}

		public SGame SGame
		{
			get { return sgame; }
		}

		public string Desc
		{
			get { return string.Format("SCard [{0} (IID:{1})]", Name, Iid); }
		}

        #region Clone Idx

        public int GetPlayerIdx(SGame sgame)
        {
			return owner;
		}

		public int GetTeamIndex(SGame sgame)
        {
			return sgame.GetTeamIndex(owner);
		}

		#endregion


		public bool HasCard
        {
			get { return true; }
        }

		SCard ISEntity.SCard
        {
			get { return this; }
        }

        public GUID CardGuid
		{
			get { return cardguid; }
		}

		/// <summary>
		/// After construction this is never null: a failed lookup or invalid GUID leaves the
		/// CardData.Invalid sentinel.
		/// </summary>
		public CardData CardData { get; private set; }

		public TargetZone Zone
		{
			get { return zone; }
			set { zone = value; }
		}

		public SAbilities Abilities
		{
			get { return abilities; }
		}

		//Index of the lane the action is being applied to.
		//Used when the card is being applied to leader.
		public int Lane
		{
			get { return -1; }
		}

		public ActionTarget.Type ActionTargetType
		{
			get { return ActionTarget.Type.Card; }
		}

		public ActionTarget BuildActionTarget()
		{
			return ActionTarget.BuildCard(this);
		}

		#region IValuesStore
		public bool ImplementsValuesStore
		{
			get { return true; }
		}

		public SValueStore ValueStoreImmutable
		{
			get { return ValueStore; }
		}

		/// <summary>
		/// Calls Modify on the store before handing it out, so code that writes should use this
		/// property while readers use ValueStoreImmutable.
		/// </summary>
		public SValueStore ValueStoreMutable
		{
			get
			{
				ValueStore.Modify();
				return ValueStore;
			}
		}
		#endregion //IValuesStore

		#region IPlayable Protocol
		#region CardEffect Flags
		public CardEffectFlagSet CardEffectFlags
		{
			get { return Abilities.GetEffectFlags(CardData); }
		}

		/// <summary>
		/// True only if every bit of flag is present; for a two-bit flag where the card has one of
		/// the bits, the result is false.
		/// </summary>
		public bool HasEffectFlag(CardEffectFlagSet flag)
		{
			return (CardEffectFlags & flag) == flag;
		}

		#endregion

		//NOTE: if this ever needs to be dynamic, don't cache the value set below:
		public bool IsPawn
		{
			get { return CardData != null && CardData.Pawn; }
		}

		//Includes Pawns, also checks for effect flags. TriggerOnEntered handling for ephemeral.
		//Currently this is only polled and not otherwise used for anything.
		public bool IsEphemeral
		{
			get { return IsPawn || HasEffectFlag(CardEffectFlag.Pawn); }
		}

		public bool IsBurnable
		{
			// Requires a burnable definition, a burn state still Available, and no
			// CastingCostNoGems effect.
			get { return CardData.IsBurnable && BurnState == BurnState.Available && !HasEffectFlag(CardEffectFlag.CastingCostNoGems); }
		}

		public bool HasStealth
		{
			get { return HasEffectFlag(CardEffectFlag.Stealth); }
		}

		public bool IsTriggeredFromHand
		{
			get { return Abilities.GetAbilityFlags(CardData).HasFlag(SCardAbility.Flags.TriggersFromHand); }
		}

		public IID ParentEntityIid { get { return parentEntityIid; } set { parentEntityIid = value; } }

		public bool BanishAfterUse
		{
			get
			{
				foreach (var ability in GetAbilities())
				{
					if (ability.Data.abilityFlags.HasFlag(CardAbilityData.Flags.BanishAfterUse))
						return true;
				}
				return false;
			}
		}

		//Only supporting a single type of clear mana in the cost at this point.
		public int CastingCostClear
		{
			get
			{
				// A CastingCostNoMana effect zeroes the clear cost before any modifier is applied.
				if (Abilities.GetEffectFlags(CardData).HasFlags(CardEffectFlag.CastingCostNoMana)) return 0;
                // Base clear cost plus the cached modifier, floored at zero; for example a base of
                // 3 with a cached modifier of -5 gives -2, which the next line raises to 0.
                int castingCostClear = CardData.ClearCost + GetCachedValue(CardEffect.EffectCache.ManaCastingCostClear);
                return Math.Max(castingCostClear, 0);
			}
		}

		public int GetCastingCost(ManaType manaType)
		{
			// A definition without a cost table reports 0 for every type, including clear,
			// whatever modifiers exist.
			if (CardData.cost == null) return 0;

			switch (manaType)
			{
				case ManaType.Clear: return CastingCostClear;
					
				case ManaType.Blue:
				case ManaType.Red:
				case ManaType.Yellow:
				case ManaType.Green:
				case ManaType.Orange:
				case ManaType.Purple:
					break;
				default:
					XDebug.Verify(false, "Unhandled mana type: {0}", manaType);
					return 0;
			}

			// Only the colored types reach here; a CastingCostNoGems effect zeroes them but leaves
			// the clear cost alone.
			if (Abilities.GetEffectFlags(CardData).HasFlags(CardEffectFlag.CastingCostNoGems)) return 0;
			return CardData.GetCost(manaType);
		}

		public bool HasAbilityFlag(SCardAbility.Flags flag)
		{
			// Unlike HasEffectFlag, any one matching bit is enough.
			return (abilities.GetAbilityFlags(CardData) & flag) != (SCardAbility.Flags)0;
		}

		public bool HasAbilityTriggeredFromGraveyard
		{
			get { return (abilities.GetAbilityFlags(CardData) & SCardAbility.Flags.TriggersFromGraveyard) != (SCardAbility.Flags)0; }
		}
		#endregion // IPlayable Protocol

		// IPlayable
		public GUID Guid
		{
			get { return cardguid; }
		}

		// IPlayable
		public string Name
		{
			// The Invalid sentinel and a missing definition both display as "UnknownCard".
			get { return CardData == null || CardData == CardData.Invalid ? "UnknownCard" : CardData.name; }
		}
		public int GetCachedValue(CardEffect.EffectCache cacheIndex)
		{
			return abilities.GetCachedValue(CardData, cacheIndex);
		}

		public HashSet<string> Tags
		{
			get { return abilities.GetTags(CardData); }
		}

		public HashSet<string> AllowClobberTags
		{
			get { return Abilities.GetAllowClobberTags(CardData); }
		}

		public HashSet<string> AllowClobberByTags
		{
			get { return Abilities.GetAllowClobberByTags(CardData); }
		}

		public bool IsCachedValueAffected(ref SActivationContext context)
		{
			return Abilities.IsCachedValueAffected(CardData, ref context);
		}

		public bool IsPersistWhileAffected(ref SActivationContext context)
		{
			return Abilities.IsPersistWhileAffected(CardData, ref context);
		}

		public bool IsConditionalAbilityAffected(ref SActivationContext context)
		{
			return Abilities.IsConditionalAbilityAffected(CardData, ref context);
		}

		private SCard()
		{
			CardData = CardData.Invalid;
		}

		public SCard(SGame sgame, GUID cardguid, int owner, TargetZone zone, CardFlags flags = CardFlags.None, bool allowInvalidCardGUID = false, bool addToGame = true)
			: this(sgame, IID.Invalid, cardguid, owner, zone, flags, allowInvalidCardGUID, addToGame)
		{
		}
		/// <summary>
		/// Registration depends on the iid: an invalid iid is replaced by a generated one only when
		/// addToGame is set, and the card is added to the game only if it ends with a valid iid, so
		/// passing a valid iid registers it even with addToGame false.
		/// </summary>
		public SCard(SGame sgame, IID iid, GUID cardguid, int owner, TargetZone zone, CardFlags flags = CardFlags.None, bool allowInvalidCardGUID = false, bool addToGame = true)
		{
			this.sgame = sgame;
			this.owner = owner;
			if (!XDebug.Verify(cardguid != GUID.Invalid || allowInvalidCardGUID))
			{
				XDebug.Log("whoah!");
			}
			this.cardguid = cardguid;
			// Starts Available and drops to Unburnable below once the definition is found and is
			// not burnable.
			this.BurnState = BurnState.Available;
			Flags = flags;

			if (iid == IID.Invalid && addToGame)
				iid = sgame.GenerateIID();
			this.iid = iid;

			if(cardguid != GUID.Invalid)
			{
				this.CardData = MTSingleton<CardDatabase>.Instance.GetCardData(cardguid, "SCard");
				if(XDebug.Verify(this.CardData != null, "Card Database GUID[{0}] not found", cardguid))
				{
					this.BurnState = this.CardData.IsBurnable ? BurnState.Available : BurnState.Unburnable;
				}
			}

			// Guarantees the non-null sentinel when the GUID was invalid or the database lookup
			// returned null.
			if (this.CardData == null) this.CardData = CardData.Invalid;

			if (iid != IID.Invalid)
				sgame.AddEntity(this.iid, this);

			// Zone is assigned after registration, so it is still unset while AddEntity runs.
			this.zone = zone;
		}

		/// <summary>
		/// Looks only at live abilities, and skips null entries in an ability's effect array.
		/// </summary>
		public bool HasEffect(CardEffect.Type effectType)
		{
			return GetAbilities().FirstOrDefault(ability =>
			{
				if (!ability.IsAlive) return false;
				for (int i = 0; i < ability.Data.effects.Length; ++i)
				{
					if (ability.Data.effects[i] != null && ability.Data.effects[i].effectType == effectType)
						return true;
				}
				return false;
			})
			!= null;
		}

		public bool HasTags(IEnumerable<string> tags)
		{
			return TagCollection.HasTags(Tags, tags);
		}

		// Makes a COW copy
		public SCard Clone(SGame sgame)
		{
			const String failedCardCloneError = "Invalid card iid in SCard.Clone() for [{0}]; GameId={1};";
			// Refuses to clone a card without a valid iid, since the clone must share the same iid
			// in the target game.
			if (!XDebug.Verify(iid.IsValid, failedCardCloneError, CardData != null ? CardData.name : "?", sgame != null ? sgame.GameId : DBID.Invalid))
				return null;

			if (sgame != null)
			{
				// A target game that already holds an entity under this iid means the card was
				// cloned there before; null is returned rather than a second copy.
				if (!XDebug.Verify(sgame.GetEntity(iid) == null))
				{
					XDebug.LogError(string.Format("Attempted to clone a card twice [{0}]; GameId={1};", this, sgame.GameId));
					return null;
				}
			}
			// The private constructor starts from the Invalid sentinel; the real definition is
			// copied over on the following lines.
			SCard clone = new SCard();
			clone.sgame = sgame;
			clone.iid = iid;
			clone.owner = owner;
			clone.revealed = revealed;
			clone.revealedStealth = revealedStealth;
			clone.cardguid = cardguid;
			clone.CardData = CardData;
			clone.zone = zone;
			clone.BurnState = BurnState;
			clone.Flags = Flags;

			if(sgame != null)
			{
				// Registered before abilities and value store are copied; a null target game
				// yields an unregistered clone.
				sgame.AddEntityClone(iid, clone);
			}

			// Abilities are shared copy-on-write while the value store gets its own clone.
			clone.abilities = abilities.CoW();
			clone.parentEntityIid = parentEntityIid;
			clone.ValueStore = ValueStore.Clone();

			return clone;
		}

		public static bool IsValid(SCard card)
		{
			// The Invalid sentinel is non-null, so a card with a valid GUID whose lookup failed
			// still passes.
			return card != null && card.CardData != null && card.Guid != GUID.Invalid;
		}
		public static bool IsValid(SCreature creature)
		{
			return creature != null && IsValid(creature.scard);
		}
		public static bool IsValid(SLaneEnchantment enchantment)
		{
			return enchantment != null && IsValid(enchantment.scard);
		}

		public SCardAbility[] GetAbilities()
		{
			return Abilities.GetAbilities(CardData);
		}

		public void RevealCardFaceToPlayer(int playerIndex, bool reveal = true)
		{
			// Changes only the face mask; abilities are not notified, unlike the stealth setters
			// below.
			revealed = SPlayer.Reveal(revealed, playerIndex, reveal);
		}

		public void SetRevealCardFace(uint revealed)
		{
			this.revealed = revealed;
		}

		public void RevealCardFaceToTeam(SGame sgame, int playerIndex, bool reveal = true)
		{
			// Reveals to every player on playerIndex's team by applying that team's mask.
			revealed = SPlayer.RevealMask(revealed, sgame.TeamRevealMask(playerIndex), reveal);
		}

		public void RevealCardFaceAll(SGame sgame)
		{
			revealed = sgame.AllPlayersRevealedFlags;
		}

		public bool IsCardFaceRevealed(int playerIndex)
		{
			return SPlayer.IsRevealed(revealed, playerIndex);
		}

		/// <summary>
		/// After storing the mask, tells the ability collection through a context whose actor and
		/// target are both this card, so stealth-dependent abilities can react.
		/// </summary>
		public void SetRevealedStealth(uint revealedStealth)
		{
			this.revealedStealth = revealedStealth;

			var activationContext = new SActivationContext(sgame, this, TriggerSet.None, this);
			AddOrRemoveAbilityContext context = new AddOrRemoveAbilityContext(ref activationContext, this);
			abilities.SetRevealedStealth(CardData, ref context, revealedStealth);
		}

		/// <summary>
		/// Same notification as SetRevealedStealth, but for a single player's bit.
		/// </summary>
		public void RevealStealth(int playerIndex, bool reveal = true)
		{
			revealedStealth = SPlayer.Reveal(revealedStealth, playerIndex, reveal);

			var activationContext = new SActivationContext(sgame, this, TriggerSet.None, this);
			AddOrRemoveAbilityContext context = new AddOrRemoveAbilityContext(ref activationContext, this);
			abilities.RevealStealthToPlayer(CardData, ref context, playerIndex, reveal);
		}

		public void RevealStealthToTeam(SGame sgame, int playerIndex, bool reveal = true)
		{
			// Team version of the stealth reveal: the mask comes from playerIndex's team.
			revealedStealth = SPlayer.RevealMask(revealedStealth, sgame.TeamRevealMask(playerIndex), reveal);

			var activationContext = new SActivationContext(sgame, this, TriggerSet.None, this);
			AddOrRemoveAbilityContext context = new AddOrRemoveAbilityContext(ref activationContext, this);
			abilities.RevealStealthToTeam(CardData, ref context, playerIndex, reveal);
		}

		public void RevealStealthAll(SGame sgame)
		{
			revealedStealth = sgame.AllPlayersRevealedFlags;

			var activationContext = new SActivationContext(sgame, this, TriggerSet.None, this);
			AddOrRemoveAbilityContext context = new AddOrRemoveAbilityContext(ref activationContext, this);
			abilities.RevealStealthAll(CardData, ref context);
		}

		public bool IsRevealedStealth(int playerIndex)
		{
			return SPlayer.IsRevealed(revealedStealth, playerIndex);
		}

		public void RevealAll(SGame sgame)
		{
			RevealCardFaceAll(sgame);
			RevealStealthAll(sgame);
		}

		public void RevealCardFaceAndStealthToTeam(SGame sgame, int actingPlayerIndex)
		{
			// A stealthy card keeps its stealth visible only to the acting player's team; without
			// stealth, the stealth mask is opened to everyone.
			RevealCardFaceToTeam(sgame, actingPlayerIndex);
			if (HasStealth)
				RevealStealthToTeam(sgame, actingPlayerIndex);
			else
				RevealStealthAll(sgame);
		}

		public void RevealCardFaceToAllAndStealthToTeam(SGame sgame)
		{
			// Same stealth split as above, but the team is the owner's rather than an acting
			// player's.
			RevealCardFaceAll(sgame);
			if (HasStealth)
				RevealStealthToTeam(sgame, owner);
			else
				RevealStealthAll(sgame);
		}

		public void InitializeAbilityRevealForCreatureSummon(SGame sgame)
		{
			// Face goes to all; the stealth mask is then built in one pass and applied once
			// through SetRevealedStealth so abilities are notified a single time.
			RevealCardFaceAll(sgame);

			uint rstealth;
			if (HasStealth)
			{
				// Combines the current stealth mask with the owner's team mask, so existing
				// reveals are kept.
				rstealth = SPlayer.RevealMask(revealedStealth, sgame.TeamRevealMask(owner));
			}
			else
			{
				rstealth = sgame.AllPlayersRevealedFlags;
			}

			SetRevealedStealth(rstealth);
		}

		public uint Checksum(uint cur, ChecksumFlags checksumFlags)
		{
			uint crc = cur;
			// IgnoreIid lets states be compared when the same card has different iids in different
			// games.
			if ((checksumFlags & ChecksumFlags.IgnoreIid ) == 0)
				crc = CRC32.Add(Iid, crc);
			crc = CRC32.Add(CardGuid, crc);
			// Owner is hashed as a byte, and zone and BurnState as floats; Print must use the same
			// conversions or its running values will not match.
			crc = CRC32.Add((byte)owner, crc);
			crc = CRC32.Add((float)zone, crc);
			crc = CRC32.Add(revealed, crc);
			crc = CRC32.Add(revealedStealth, crc);
			crc = CRC32.Add((float)BurnState, crc);
			// A None flag set contributes nothing, so cards without flags hash the same whether or
			// not this field exists in their data.
			if (Flags != CardFlags.None)
				crc = CRC32.Add((uint)Flags, crc);

			// Abilities and value store chain onto the running CRC, so their order matters too.
			crc = abilities.Checksum(crc, checksumFlags);
			crc = ValueStore.Checksum(crc, checksumFlags);
			return crc;
		}

		/// <summary>
		/// Mirrors Checksum field for field and appends each value with the running CRC after it,
		/// so the first line that differs between two dumps shows where two states diverge.
		/// </summary>
		public uint Print(StringBuilder strb, uint cur, ChecksumFlags checksumFlags)
		{
			uint crc = cur;
			if ((checksumFlags & ChecksumFlags.IgnoreIid) == 0)
				strb.AppendFormat("iid: {0} [{1:x}]\n", (uint)Iid, crc = CRC32.Add(Iid, crc));
			strb.AppendFormat("CardGuid: {0} [{1:x}]\n", CardGuid, crc = CRC32.Add(CardGuid, crc));
			strb.AppendFormat("owner: {0} [{1:x}]\n", owner, crc = CRC32.Add((byte)owner, crc));
			strb.AppendFormat("zone: {0} [{1:x}]\n", zone, crc = CRC32.Add((float)zone, crc));
			strb.AppendFormat("revealed: {0} [{1:x}]\n", revealed, crc = CRC32.Add(revealed, crc));
			strb.AppendFormat("revealedStealth: {0} [{1:x}]\n", revealedStealth, crc = CRC32.Add(revealedStealth, crc));
			strb.AppendFormat("BurnState: {0} [{1:x}]\n", BurnState, crc = CRC32.Add((float)BurnState, crc));
			if (Flags != CardFlags.None)
				strb.AppendFormat("Flags: {0} [{1:x}]\n", Flags, crc = CRC32.Add((uint)Flags, crc));

			crc = abilities.Print(strb, crc, checksumFlags);
			crc = ValueStore.Print(strb, crc, checksumFlags);
			return crc;
		}

		/// <summary>
		/// Backline is checked first, so a card with both Backline and Defender gets 2; Defender
		/// alone gives 0, neither gives 1.
		/// </summary>
		public int GetLaneLine()
		{
			return HasEffect(CardEffect.Type.Backline) ? 2
				: HasEffect(CardEffect.Type.Defender) ? 0
				: 1;
		}

		public bool CanBeBounced
		{
			get
			{
				switch (CardData.type)
				{
					case CardType.Creature: return true;
					default:
						return true;
				}
			}
		}
        public bool CanBeBanished
        {
            get
            {
                switch (CardData.type)
                {
                    case CardType.Creature: return true;
                    default:
                        return true;
                }
            }
        }

        public bool CanTarget(SGame sgame, ISEntity target)
        {
            // Creatures and lane enchantments return early without a trigger; spells and items add
            // their cast trigger, and any other type is rejected.
            var trigger = TriggerSet.None;

            switch (CardData.type)
            {
                case CardType.Creature:
                case CardType.LaneEnchantment:
                    return canTargetSummonOrLaneEnchantment(sgame, target);
                case CardType.Spell:
                    if (!CardData.TryGetCastSpellOrItemTrigger(out var spellTrigger))
                        return false;
                    trigger |= spellTrigger;
                    break;
                case CardType.Item:
                    if (!CardData.TryGetCastSpellOrItemTrigger(out var itemTrigger))
                        return false;
                    trigger |= itemTrigger;
                    break;
                default:
                    XDebug.LogWarning(string.Format("Unhandled card type: {0}", CardData.type));
                    return false;
            }

            var player = sgame.GetPlayer(owner);
            // A mismatch is only logged; the check still uses the owner's mana.
            if (sgame.ActingPlayer != owner)
                XDebug.LogWarning("Owner and acting player mismatch");

            var context = new SActivationContext(sgame, this, trigger, target);
            SAbilities abilities = Abilities;
            // Stores the owner's clear mana minus the clear cost of every ability, so ability
            // conditions can read what will be left; for example 5 mana with abilities costing 2
            // and 1 stores 2.
            if (abilities.CostManaRemaining(CardData))
            {
                var mana = player.GetMana(ManaType.Clear);
                abilities = Abilities;
                foreach (var ability in abilities.GetAbilities(CardData))
                    mana -= ability.GetManaCost(ManaType.Clear);
                context.GetOrCreateValueStore().Add("CostManaRemaining", mana);
            }

            abilities = Abilities;
            if (abilities.CostGemsRemaining(CardData))
            {
                // Indexed by the ManaType cast to int; the size 6 assumes every type from Blue up
                // to but not including Clear fits below index 6.
                var manas = new int[6];
                for (var type = ManaType.Blue; type < ManaType.Clear; ++type)
                    manas[(int)type] = player.GetMana(type);

                // One bit per colored type, set when any ability's cost asks for the remaining
                // gems of that type.
                int consumedFlags = 0;
                abilities = Abilities;
                foreach (var ability in abilities.GetAbilities(CardData))
                {
                    for (var type = ManaType.Blue; type < ManaType.Clear; ++type)
                    {
                        manas[(int)type] -= ability.GetManaCost(type);
                        if (ability.Cost != null && ability.Cost.CostGemsRemaining(type))
                            consumedFlags |= 1 << (int)type;
                    }
                }

                // Only flagged types get a "CostGemsRemaining" entry named after the type; the
                // rest are computed but not stored.
                for (var type = ManaType.Blue; type < ManaType.Clear; ++type)
                {
                    if ((consumedFlags & (1 << (int)type)) != 0)
                        context.GetOrCreateValueStore().Add("CostGemsRemaining" + EnumUtil.GetName(type), manas[(int)type]);
                }
            }

            return CanTarget(ref context);
        }

        public bool CanTarget(SGame sgame, ISEntity[] targets)
        {
            var trigger = TriggerSet.None;

            switch (CardData.type)
            {
                case CardType.Creature:
                case CardType.LaneEnchantment:
                    // Every target must pass the lane check; an empty array passes.
                    foreach (var target in targets)
                    {
                        if (!canTargetSummonOrLaneEnchantment(sgame, target))
                            return false;
                    }
                    return true;
                case CardType.Spell:
                    if (!CardData.TryGetCastSpellOrItemTrigger(out var spellTrigger))
                        return false;
                    trigger |= spellTrigger;
                    // Unlike the single-target overload, both spells and items also carry the
                    // CastItem trigger here.
                    trigger |= Trigger.CastItem;
                    break;
                case CardType.Item:
                    if (!CardData.TryGetCastSpellOrItemTrigger(out var itemTrigger))
                        return false;
                    trigger |= itemTrigger;
                    trigger |= Trigger.CastItem;
                    break;
                default:
                    XDebug.LogWarning(string.Format("Unhandled card type: {0}", CardData.type));
                    return false;
            }

            // Here an owner mismatch fails a verify instead of only logging.
            XDebug.Verify(sgame.ActingPlayer == owner);
            var context = new SActivationContext(sgame, this, trigger, targets);
            return CanTarget(ref context);
        }

        bool canTargetSummonOrLaneEnchantment(SGame sgame, ISEntity target)
        {
            if (target.ActionTargetType != ActionTarget.Type.Lane)
                return false; //can't target leader with creature/enchantment
            // Teams are compared by the target's player index, so a lane of any teammate is
            // allowed.
            if (sgame.GetTeamIndex(target.GetPlayerIdx(sgame)) != sgame.GetTeamIndex(owner))
                return false;
            int lane = target.Lane;
            var player = sgame.GetPlayer(owner);
            // Creatures and enchantments defer to the owner's per-lane rules; other types never
            // pass.
            if (CardData.type == CardType.Creature)
                return player.CanSummonInLane(this, lane);
            if (CardData.type == CardType.LaneEnchantment)
                return player.CanEnchantLane(this, lane);
            return false;
        }

		/// <summary>
		/// The card's cascade type decides how ability answers combine: Independent accepts at the
		/// first ability that triggers on the target; PriorDependency ignores non-base abilities
		/// and needs every base ability to trigger, plus at least one base ability to exist; any
		/// other type never sets causeFound and so yields false.
		/// </summary>
		public bool CanTarget(ref SActivationContext context)
		{
			bool causeFound = false;
			bool cascade = CardData.abilityCascadeType == AbilityCascadeType.Independent;
			bool priorDependency = CardData.abilityCascadeType == AbilityCascadeType.PriorDependency;

			foreach (var ability in abilities.GetAbilities(CardData))
			{
				bool cond = ability.IsNonBase;
				if (priorDependency && cond)
					continue;

				bool found = ability.IsTriggeredOnTarget(context);
				if (cascade && found)
				{
					return true;
				}
				if (priorDependency)
				{
					if (!found)
						return false;
					causeFound = true;
				}
			}

			return causeFound;
		}

		/// <summary>
		/// Builds a fresh context for each ability. Independent returns true at the first hit;
		/// PriorDependency returns false at the first miss. Unlike CanTarget(ref), non-base
		/// abilities are not skipped.
		/// </summary>
		public bool IsTriggeredOnTarget(SGame sgame, ISEntity target, Trigger trigger)
		{
			XDebug.Verify(sgame.ActingPlayer == owner);
			foreach (var ability in GetAbilities())
			{
				var context = new SActivationContext(sgame, this, trigger, target);
				if (ability.IsTriggeredOnTarget(context))
				{
					if (CardData.abilityCascadeType == AbilityCascadeType.Independent)
						return true;
				}
				else
				{
					if (CardData.abilityCascadeType == AbilityCascadeType.PriorDependency)
						return false;
				}
			}
			// Reached with no early return: true only for PriorDependency with at least one
			// ability, so an Independent card whose abilities all miss, or a card without
			// abilities, gives false.
			return CardData.abilityCascadeType == AbilityCascadeType.PriorDependency && GetAbilities().Length > 0;
		}

		public bool CanClobber(SCreature toClobber)
		{
			// An empty slot or a cardless creature can always be replaced.
			if (toClobber == null || !toClobber.HasCard)
				return true;
			var av = AllowClobberTags;
			// Clobbering is allowed when this card's allow tags overlap the target's tags, or the
			// target's allow-by tags overlap this card's tags; a null set on either side skips
			// that test.
			if (av != null && toClobber.Tags != null && av.Overlaps(toClobber.Tags)) return true;
			av = toClobber.SCard.AllowClobberByTags;
			var t = Tags;
			if (av != null && t != null && av.Overlaps(t)) return true;

			return false;
		}
		public bool CanClobber(SLaneEnchantment toClobber)
		{
			if (toClobber == null || !toClobber.HasCard)
				return true;
			// Same as the creature version, except the owner can allow enchantment clobbering
			// outright.
			if (sgame.GetPlayer(owner).AllowEnchantmentClobber)
				return true;
			var av = AllowClobberTags;
			if (av != null && toClobber.Tags != null && av.Overlaps(toClobber.Tags)) return true;
			av = toClobber.SCard.AllowClobberByTags;
			var t = Tags;
			if (av != null && t != null && av.Overlaps(t)) return true;

			return false;
		}

		public bool UpdateCachedEvalValues(ref AddOrRemoveAbilityContext context)
		{
			return abilities.UpdateCachedEvalValues(CardData, ref context);
		}

		/// <summary>
		/// Wraps the activation context and delegates; the refresh in OnAddOrRemoveAbilities runs
		/// only when the collection reports that something was added.
		/// </summary>
		public bool AddAbility(SCardAbility ability, ref SActivationContext context)
		{
			AddOrRemoveAbilityContext aoracontext = new AddOrRemoveAbilityContext(ref context, this);
			return AddAbility(ability, ref aoracontext);
		}

		public bool AddAbility(SCardAbility ability, ref AddOrRemoveAbilityContext context)
		{
			if (abilities.AddAbility(CardData, ability, ref context))
			{
				OnAddOrRemoveAbilities(ref context);
				return true;
			}
			return false;
		}

		public void AddPersistOutOfPlayAbilities(SCardAbility[] abilities)
		{
			// A null array is ignored; this path does not run OnAddOrRemoveAbilities.
			if (abilities != null)
			{
				this.abilities.AddPersistOutOfPlayAbilities(sgame, this, CardData, abilities);
			}
		}
		
		public bool RemoveAbility(CardAbilityData abilityData, IID sourceIid, ref SActivationContext context)
		{
			AddOrRemoveAbilityContext aoracontext = new AddOrRemoveAbilityContext(ref context, this);
			return RemoveAbility(abilityData, sourceIid, ref aoracontext);
		}
		/// <summary>
		/// Soft removal keyed by both the ability data and the iid of the entity that granted it.
		/// </summary>
		public bool RemoveAbility(CardAbilityData abilityData, IID sourceIid, ref AddOrRemoveAbilityContext context)
		{
			if (abilities.RemoveAbilitySoft(CardData, abilityData, sourceIid, ref context))
			{
				OnAddOrRemoveAbilities(ref context);

				return true;
			}
			return false;
		}

		public void SuppressSourcedAbilities(ref SActivationContext activationContext, IID source, HashSet<GUID> abilityGuids)
		{
            AddOrRemoveAbilityContext context = new AddOrRemoveAbilityContext(ref activationContext, this);
            // The refresh runs only when the collection reports that something changed.
            if (abilities.SuppressSourcedAbilities(this, source, abilityGuids, ref context))
            {
                OnAddOrRemoveAbilities(ref context);
            }
        }

        public void UnsuppressSourcedAbilities(ref SActivationContext activationContext, IID source, HashSet<GUID> abilityGuids)
        {
            AddOrRemoveAbilityContext context = new AddOrRemoveAbilityContext(ref activationContext, this);
            if (abilities.UnsuppressSourcedAbilities(this, source, abilityGuids, ref context))
            {
                OnAddOrRemoveAbilities(ref context);
            }
        }

		/// <summary>
		/// The mask and source select which expired abilities go; the refresh follows only if any
		/// were removed.
		/// </summary>
		public bool RemoveExpiredAbilities(ref AddOrRemoveAbilityContext context, SCardAbility.Flags mask, ISEntity source)
		{
			if (abilities.RemoveExpiredAbilities(mask, source, ref context))
			{
				OnAddOrRemoveAbilities(ref context);

				return true;
			}
			return false;
		}

		public void UpdateConditionalAbilities(ref SActivationContext activationContext)
		{
			AddOrRemoveAbilityContext context = new AddOrRemoveAbilityContext(ref activationContext, this);
			if (abilities.UpdateConditionalAbilities(this, ref context))
			{
				OnAddOrRemoveAbilities(ref context);
			}
		}

		public void RemoveInPlayAbilities(ref AddOrRemoveAbilityContext context)
		{
			// Unlike the other wrappers, the refresh runs whether or not anything was removed.
			abilities.RemoveInPlayAbilities(CardData, ref context);
			OnAddOrRemoveAbilities(ref context);
		}

		public void RemoveSourcedAbilities(ref SActivationContext activationContext, IID source, HashSet<GUID> abilityGuids)
		{
			AddOrRemoveAbilityContext context = new AddOrRemoveAbilityContext(ref activationContext, this);
			// Forces the actor to this card before removal, whatever actor the caller's context
			// carried.
			context.ActivationContext.sactor = this;
			if (abilities.RemoveSourcedAbilities(this, source, abilityGuids, ref context))
			{
				OnAddOrRemoveAbilities(ref context);
			}
		}

		/// <summary>
		/// If the change gave the card stealth it did not have before, the stealth mask is copied
		/// from the face mask, so everyone who sees the face also sees the stealth.
		/// </summary>
		public void OnAddOrRemoveAbilities(ref AddOrRemoveAbilityContext context)
		{
			//Make sure cards revealed via stealth (e.g. Bloodsiphon fangs) remain revealed
			if (!context.HadStealth && HasStealth)
			{
				revealedStealth = revealed;
			}

			if (context.ActivationContext.sgame != null && context.ActivationContext.sgame.IsPresentation)
			{
				using (var p = new Presentation("SCard.OnAddOrRemoveAbilities"))
				{
					// Iid, a clone of the abilities and both masks are captured now, because the
					// queued delegate runs later and must show the state as of this change rather
					// than later mutations.
					var cardIid = this.Iid;
					var ability = this.Abilities.Clone();
					uint localRevealed = this.revealed;
					uint localRevealedStealth = this.revealedStealth;
					p.Sequence(cardIid, PresentationChannel.Property, 0f, delegate ()
					{
						// The view object is looked up by iid when the delegate runs; if it no
						// longer exists, nothing happens.
						var card = GameController.Instance.TryGetObject<BaseCard>(cardIid);
						if (card != null)
						{
							card.OverwriteAbilities(ability);

							var c = card as Card;
							if (c != null)
							{
								c.SetReveal(localRevealed, localRevealedStealth, null, null);
								c.UpdateCastableHighlight();
								c.RefreshCardText();
							}

							var pc = card as PathCard;
							if (pc != null)
							{
								pc.UpdateText();
							}
						}
					});
				}
			}
		}

		public override string ToString()
		{
			return string.Format("SCard({0}[{1}])@{2}", this.Name, this.cardguid, this.iid);
		}

		/// <summary>
		/// Fails with false on an invalid GUID, a missing definition or an iid already registered,
		/// before the card is restored into the game.
		/// </summary>
		public bool OnAfterJsonDeserialize1Self(SGame sgame, ISEntity containingEntity, uint minimumRevealedSet, uint minimumRevealedStealthSet)
		{
			if (!XDebug.Verify(cardguid != GUID.Invalid, "Game state deserialization card invalid guid"))
			{
				return false;
			}
			this.CardData = MTSingleton<CardDatabase>.Instance.GetCardData(cardguid, "OnAfterJsonDeserialize");
			if (!XDebug.Verify(this.CardData != null, "Card Database GUID[{0}] not found", cardguid))
			{
				return false;
			}

			if(!XDebug.Verify(sgame.GetEntity<SEntity>(Iid) == null, "Game state deserialization card Iid duplication"))
			{
				return false;
			}

			this.sgame = sgame;
			sgame.RestoreEntity(Iid, this);

			if(containingEntity != null)
            {
				//NOTE: (containingEntity as SEntity).iid does not correctly get set 
				// during the normal OnAfterJsonDeserialize1 path, so instead, call our virtual function chain
				// to set parentEntityIid:
				parentEntityIid = containingEntity.Iid;
			}

			// Each saved mask must contain its minimum set; when it does not, the verify fails and
			// the missing bits are ORed in, so 0b01 with a minimum of 0b11 becomes 0b11.
			if (!XDebug.Verify((revealed & minimumRevealedSet) == minimumRevealedSet, "Game state deserialization card {0} revealed mismatch", this))
			{
				revealed |= minimumRevealedSet;
			}

			if (!XDebug.Verify((revealedStealth & minimumRevealedStealthSet) == minimumRevealedStealthSet, "Game state deserialization card {0} revealed stealth mismatch", this))
			{
				revealedStealth |= minimumRevealedStealthSet;
			}

			//NOTE: required for BonusAttack attachments
			if (!abilities.OnAfterJsonDeserialize1Self(sgame, containingEntity))
				return false;

			return true;
		}

		/// <summary>
		/// Second deserialization step; only the abilities take part, using the game and container
		/// passed in.
		/// </summary>
		public bool OnAfterJsonDeserialize2Post(SGame sgame, ISEntity containingEntity)
        {
			return abilities.OnAfterJsonDeserialize2Post(sgame, containingEntity);
        }

		private static int fieldCount = BrisaTec.Util.Extensions.GetFieldCount(typeof(SCard));
    }
}
