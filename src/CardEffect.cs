using System;
using System.Collections.Generic;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// Base of every effect an ability can carry (EffectData.effectType). One shared instance per
	/// CardEffect.Type, built by the table in GetFromType with the parameters of that type. Keyword
	/// effects (Defender, Stealth...) do nothing when activated: they carry a CardEffectFlag in
	/// Flags, or an effect cache slot (ModifyAttack, Slayer...) that the owning SAbilities folds.
	/// </summary>
	public abstract class CardEffect
	{
		public enum Type
		{
			None,

			// Keywords that set a CardEffectFlag of the same name.
			Defender,
			Immobile,
			FirstStrike,
			DoubleStrike,
			Overrun,
			Haste,
			Backline,
			Agile,
			DeathTouch,
			Piercing,
			LifeSteal,
			LifeLink,
			Invulnerable,
			Warded,
			Teleport,
			Silenced,
			Stun,
			ZeroPower,
			Scarred,
			DefenderDoesntStrike,
			TridentAttack,
			BanishOnKilled,
			CannotAttack,
			HandRevealed,
			Pawn,
			Swift,
			DoubleDamageVsMinions,
			Flare,
			AllowEnchantmentClobber,
			CastingCostNoGems,
			StackingArtifact,
			Unsilenceable,
			Stealth,
			CastingCostNoMana,

			// Keywords that add their value to the effect cache slot of the same name.
			Blast,
			Blight,
			CombatDamageClamp,
			DamageReduction,
			Focused,
			Frailty,
			ManaCastingCostClear,
			ModifyAttack,
			ModifyHealth,
			ModifyTemporaryHealth,
			Regenerate,
			Slayer,

			// Effects with behaviour.
			Null,
			SuppressEffect,
			Damage,
			LoseLife,
			Heal,
			HealAll,
			HealNoScriptEvent,
			ActivateAbility,
			AddCardToHand,
			AllowClobberTags,
			AllowClobberByTags,
			ApplyAll,
			Banish,
			BanishIgnoreWarded,
			Bounce,
			BounceShuffle,
			BounceShuffleNotTop,
			BounceTopOfLibrary,
			BounceBottomOfLibrary,
			BrainWashing,
			Discard,
			DiscardRandom,
			DiscarderChooses,
			DiscardeeChooses,
			Divination,
			DivinationAndDraw,
			DivinationBottom,
			DivinationShuffle,
			DivinationExtended,
			DrawCard,
			DrawCardAndReveal,
			DrawCardAndShuffle,
			DrawCardAndShuffleNotTop,
			DrawCardAndShuffleLibrary,
			DrawCardWithTags,
			EnergyAdd,
			EnergySet,
			EvaluateOnSuccessEval,
			Fetch,
			Global,
			Local,
			GodsporeMushroom,
			SplicingLab,
			GrantAbility,
			GrantAbilityFreezeValues,
			GrantAction,
			GrantStandardAction,
			GrantMoveAction,
			GrantManaGem,
			GrantTempManaGem,
			GrantPlayerModifier,
			InsertCardIntoLibraryTop,
			InsertCardIntoLibraryBottom,
			InsertCardIntoLibraryShuffled,
			InsertCardIntoLibraryShuffledNotTop,
			MarchingOrders,
			MarchingOrdersCreatures,
			MarchingOrdersEnchantments,
			Mill,
			Pillage,
			PlayCardOutOfTurn,
			PushyOni,
			Reanimate,
			ReanimateGraveyardCreature,
			RefreshMana,
			RefreshManaColored,
			RemoveAbility,
			RemoveSourcedAbility,
			ShuffleLibrary,
			Summon,
			Transform,
			TransformKeepHealth,
			TransformKeepAbilities,
			TransformKeepHealthAndAbilities,
			TriggeredTargetedAbility,
			WaystoneGarden,
		}

		/// <summary>
		/// Slots of the per-entity effect cache (ECache), indexed by value.
		/// </summary>
		public enum EffectCache
		{
			None,
			Blast,
			Blight,
			CombatDamageClamp,
			DamageReduction,
			Focused,
			Frailty,
			ManaCastingCostClear,
			ModifyAttack,
			ModifyHealth,
			ModifyTemporaryHealth,
			Regenerate,
			Slayer,
			Count
		}

		/// <summary>
		/// How a cache effect's value folds into its slot. None leaves the slot alone.
		/// </summary>
		public enum EffectCacheOperation
		{
			None,
			Sum,
			Min,
			Max,
		}

		/// <summary>
		/// Tags the engine puts on players; never shown as card tags.
		/// </summary>
		public enum InternalTags
		{
			CantTakePlayerDamageBelowOne,
			DefyDeath,
			DefyDeathActivated,
		}

		public class KeywordData
		{
			public readonly Type type;
			public readonly CardAbilityData data;
			public readonly CardEffect effect;

			public KeywordData(Type type, CardAbilityData data, CardEffect effect)
			{
				this.type = type;
				this.data = data;
				this.effect = effect;
			}
		}

		/// <summary>
		/// Keyword abilities of the ability database in keyword order (see
		/// CardAbilityDatabase.PostProcess).
		/// </summary>
		public static readonly List<KeywordData> KeywordList = new List<KeywordData>();

		/// <summary>
		/// Default of each cache slot: 0, except the damage clamp, whose default means no clamp
		/// and which folds by Min.
		/// </summary>
		public static readonly ECache EffectCacheDefaults = new ECache(makeEffectCacheDefaults());

		static int[] makeEffectCacheDefaults()
		{
			var values = new int[(int)EffectCache.Count];
			values[(int)EffectCache.CombatDamageClamp] = int.MaxValue;
			return values;
		}

		public CardEffectFlagSet Flags { get; private set; }
		public EffectCache CacheIndex { get; private set; }
		public EffectCacheOperation CacheOperation { get; private set; }
		public int CacheAbsMaxValue { get; private set; } = int.MaxValue;
		public bool HasEffectCache => CacheIndex != EffectCache.None;

		public abstract TargetFlagSet ValidTargetFlags { get; }

		public abstract ActivationResult Activate(ref SActivationContext context, SCardAbility ability, int effectIndex);

		public virtual bool CanTarget(SActivationContext context, SCardAbility ability, int effectIndex, bool evaluateForTriggerScheduling)
		{
			return true;
		}

		/// <summary>
		/// Called for each ability of each card once both databases are loaded.
		/// </summary>
		public virtual void PostProcess(CardData cardData, int abilityIndex, CardAbilityData abilityData, int effectIndex)
		{
		}

		/// <summary>
		/// The entry point for running an effect. Each run takes the next effect invocation id;
		/// while an action is validated its results are kept by the GamePerformer, so the
		/// presentation pass can look up the result of the same invocation.
		/// </summary>
		public ActivationResult Activate0(ref SActivationContext context, SCardAbility ability, int effectIndex)
		{
			ActivationResult result = Activate(ref context, ability, effectIndex);
			SGame sgame = context.sgame;
			if (sgame.IsValidateAction && GamePerformer.IsInstantiated)
			{
				GamePerformer.Instance.EffectInvocationResults.Add(result);
			}
			++sgame.EffectInvocationId;
			return result;
		}

		#region Stealth

		/// <summary>
		/// Records whether the actor acted from stealth and whether the ability is visible to the
		/// local player (its visual effects play only then).
		/// </summary>
		public static void InitializeActivationResultStealth(ref ActivationResult result, ISEntity sactor, uint abilityRevealedStealth)
		{
			SCreature screature = sactor as SCreature;
			result.HadStealth = screature != null && screature.HasStealth && !screature.HasBrokenStealth;
			result.IsAbilityRevealedToLocalPlayer = Player.IsRevealedToLocalPlayer(abilityRevealedStealth);
		}

		public static void InitializeActivationResultStealth(ref ActivationResult result, ISEntity sactor, SCardAbility ability)
		{
			InitializeActivationResultStealth(ref result, sactor, ability != null ? ability.revealedStealth : ~0u);
			if (ability != null && ability.Data != null && ability.Data.effectFlags.HasFlags(CardEffectFlag.Stealth))
			{
				result.IsAbilityRevealedToLocalPlayer = true;
			}
		}

		/// <summary>
		/// A creature acting on an opposing entity gives its stealth away.
		/// </summary>
		public static void TryRevealStealthAndPresent(ref ActivationResult result, SGame sgame, ISEntity sactor, ISEntity starget, Presentation presentation, bool perform)
		{
			SCreature screature = sactor as SCreature;
			if (screature == null || !screature.HasStealth || screature.HasBrokenStealth)
			{
				return;
			}
			result.HadStealth = true;
			if (!perform || starget == null || starget == NullSEntity.Instance || starget == sactor)
			{
				return;
			}
			Relation relation = sgame.GetRelation(sactor, starget);
			if (relation == Relation.Opponent || relation == Relation.OpponentAlly)
			{
				screature.TryRevealStealthAndPresent(sgame, presentation);
			}
		}

		public static ActivationResult InitializeAndTryRevealStealthAndPresent(SGame sgame, ISEntity sactor, SCardAbility ability, ISEntity starget, Presentation presentation = null, bool perform = true)
		{
			var result = new ActivationResult(ActivationResultType.Success, null);
			InitializeActivationResultStealth(ref result, sactor, ability);
			TryRevealStealthAndPresent(ref result, sgame, sactor, starget, presentation, perform);
			return result;
		}

		/// <summary>
		/// Carries the stealth bits of a sub-activation into the overall result.
		/// </summary>
		public static void MergeStealthActivationResult(ref ActivationResult result, ActivationResultType other)
		{
			result.Type |= other & ActivationResultType.HasStealth;
		}

		#endregion

		/// <summary>
		/// Runs the secondary effect of the given effect slot on context (presented like any
		/// effect). A slot with no secondary effect, or whose secondary condition fails, does nothing.
		/// </summary>
		protected static ActivationResult ApplySecondaryEffect(CardEffect effect, ref SActivationContext context, SCardAbility ability, int effectIndex)
		{
			CardAbilityData.EffectData data = ability.Data.effects[effectIndex];
			if (data.SecondaryEffect == null || !CardAbilityData.EvaluateConditionEval(data.SecondaryConditionEval, ref context))
			{
				return new ActivationResult(ActivationResultType.NoTargets, null);
			}
			return SCardAbility.ActivateWithFx(ref context, ability, effectIndex, true);
		}

		public static bool IsTransformEffect(Type type)
		{
			return type == Type.Transform || type == Type.TransformKeepHealth || type == Type.TransformKeepAbilities || type == Type.TransformKeepHealthAndAbilities;
		}

		/// <summary>
		/// Grants of sourced abilities keep running while their ability is dead, so what they
		/// granted can follow the source.
		/// </summary>
		public static bool IsPersistentSourceEffect(CardAbilityData.EffectData data)
		{
			return data != null
				&& (data.effectType == Type.GrantAbility || data.effectType == Type.GrantAbilityFreezeValues)
				&& (data.secondaryAbilityFlags & SCardAbility.Flags.SourcedMask) != 0;
		}

		#region Table

		static Dictionary<Type, CardEffect> table;

		static CardEffect flag(CardEffectFlag flag)
		{
			return new NullEffect { Flags = flag };
		}

		static CardEffect cache(EffectCache index, EffectCacheOperation operation = EffectCacheOperation.Sum)
		{
			return new NullEffect { CacheIndex = index, CacheOperation = operation };
		}

		static Dictionary<Type, CardEffect> buildTable()
		{
			var t = new Dictionary<Type, CardEffect>();
			for (Type type = Type.Defender; type <= Type.CastingCostNoMana; ++type)
			{
				t[type] = flag((CardEffectFlag)Enum.Parse(typeof(CardEffectFlag), type.ToString()));
			}
			for (Type type = Type.Blast; type <= Type.Slayer; ++type)
			{
				var index = (EffectCache)Enum.Parse(typeof(EffectCache), type.ToString());
				t[type] = cache(index, index == EffectCache.CombatDamageClamp ? EffectCacheOperation.Min : EffectCacheOperation.Sum);
			}
			t[Type.Null] = new NullEffect();
			t[Type.SuppressEffect] = new NullEffect();
			t[Type.Damage] = new HarmOrHealEffect(-1, true);
			t[Type.LoseLife] = new HarmOrHealEffect(-1, false);
			t[Type.Heal] = new HarmOrHealEffect(1, false);
			t[Type.HealAll] = new HarmOrHealEffect(0, false);
			t[Type.HealNoScriptEvent] = new HarmOrHealEffect(2, false);
			t[Type.ActivateAbility] = new ActivateAbilityEffect();
			t[Type.AddCardToHand] = new AddCardToHandEffect();
			t[Type.AllowClobberTags] = new AllowClobberTags(false);
			t[Type.AllowClobberByTags] = new AllowClobberTags(true);
			t[Type.ApplyAll] = new ApplyAllEffect();
			t[Type.Banish] = new BanishEffect(true);
			t[Type.BanishIgnoreWarded] = new BanishEffect(false);
			t[Type.Bounce] = new BounceEffect(BounceEffect.Destination.ToOwnersHand);
			t[Type.BounceShuffle] = new BounceEffect(BounceEffect.Destination.ShuffledIntoOwnersLibrary);
			t[Type.BounceShuffleNotTop] = new BounceEffect(BounceEffect.Destination.ShuffledIntoOwnersLibraryNotTop);
			t[Type.BounceTopOfLibrary] = new BounceEffect(BounceEffect.Destination.TopOfOwnersLibrary);
			t[Type.BounceBottomOfLibrary] = new BounceEffect(BounceEffect.Destination.BottomOfOwnersLibrary);
			t[Type.BrainWashing] = new BrainWashingEffect();
			t[Type.Discard] = new DiscardEffect(DiscardEffectMethod.Discard);
			t[Type.DiscardRandom] = new DiscardEffect(DiscardEffectMethod.Random);
			t[Type.DiscarderChooses] = new DiscardEffect(DiscardEffectMethod.DiscarderChooses);
			t[Type.DiscardeeChooses] = new DiscardEffect(DiscardEffectMethod.DiscardeeChooses);
			t[Type.Divination] = new DivinationEffect(DivinationEffect.Style.Peek, false);
			t[Type.DivinationAndDraw] = new DivinationEffect(DivinationEffect.Style.Peek, true);
			t[Type.DivinationBottom] = new DivinationEffect(DivinationEffect.Style.Bottom, false);
			t[Type.DivinationShuffle] = new DivinationEffect(DivinationEffect.Style.Shuffle, false);
			t[Type.DivinationExtended] = new DivinationEffect(DivinationEffect.Style.Peek, false, true);
			t[Type.DrawCard] = new DrawCardEffect();
			t[Type.DrawCardAndReveal] = new DrawCardAndRevealEffect();
			t[Type.DrawCardAndShuffle] = new DrawCardAndShuffleEffect(false, false);
			t[Type.DrawCardAndShuffleNotTop] = new DrawCardAndShuffleEffect(false, true);
			t[Type.DrawCardAndShuffleLibrary] = new DrawCardAndShuffleEffect(true, false);
			t[Type.DrawCardWithTags] = new DrawCardWithTagsEffect();
			t[Type.EnergyAdd] = new EnergyModifyEffect(EnergyModifyEffect.ModifyType.Add);
			t[Type.EnergySet] = new EnergyModifyEffect(EnergyModifyEffect.ModifyType.Set);
			t[Type.EvaluateOnSuccessEval] = new EvaluateOnSuccessEvalEffect();
			t[Type.Fetch] = new FetchEffect();
			t[Type.Global] = new GlobalEffect(true);
			t[Type.Local] = new GlobalEffect(false);
			t[Type.GodsporeMushroom] = new GodsporeMushroomEffect();
			t[Type.SplicingLab] = new SplicingLabEffect();
			t[Type.GrantAbility] = new GrantAbilityEffect(false);
			t[Type.GrantAbilityFreezeValues] = new GrantAbilityEffect(true);
			t[Type.GrantAction] = new GrantActionEffect(GrantActionEffect.GrantActionType.Legacy);
			t[Type.GrantStandardAction] = new GrantActionEffect(GrantActionEffect.GrantActionType.Standard);
			t[Type.GrantMoveAction] = new GrantActionEffect(GrantActionEffect.GrantActionType.Move);
			t[Type.GrantManaGem] = new GrantManaGem(false);
			t[Type.GrantTempManaGem] = new GrantManaGem(true);
			t[Type.GrantPlayerModifier] = new GrantPlayerModifier();
			t[Type.InsertCardIntoLibraryTop] = new InsertCardIntoLibrary(InsertCardIntoLibrary.LibraryTargetT.Top);
			t[Type.InsertCardIntoLibraryBottom] = new InsertCardIntoLibrary(InsertCardIntoLibrary.LibraryTargetT.Bottom);
			t[Type.InsertCardIntoLibraryShuffled] = new InsertCardIntoLibrary(InsertCardIntoLibrary.LibraryTargetT.Shuffled);
			t[Type.InsertCardIntoLibraryShuffledNotTop] = new InsertCardIntoLibrary(InsertCardIntoLibrary.LibraryTargetT.ShuffledNotTop);
			t[Type.MarchingOrders] = new MarchingOrdersEffect(true, true);
			t[Type.MarchingOrdersCreatures] = new MarchingOrdersEffect(true, false);
			t[Type.MarchingOrdersEnchantments] = new MarchingOrdersEffect(false, true);
			t[Type.Mill] = new MillEffect();
			t[Type.Pillage] = new PillageEffect();
			t[Type.PlayCardOutOfTurn] = new PlayCardOutOfTurnEffect();
			t[Type.PushyOni] = new PushyOniEffect();
			t[Type.Reanimate] = new ReanimateEffect();
			t[Type.ReanimateGraveyardCreature] = new ReanimateGraveyardCreatureEffect();
			t[Type.RefreshMana] = new RefreshManaEffect();
			t[Type.RefreshManaColored] = new RefreshManaColoredEffect();
			t[Type.RemoveAbility] = new RemoveAbilityEffect(false);
			t[Type.RemoveSourcedAbility] = new RemoveAbilityEffect(true);
			t[Type.ShuffleLibrary] = new ShuffleLibraryEffect();
			t[Type.Summon] = new SummonEffect();
			t[Type.Transform] = new TransformEffect(false, false);
			t[Type.TransformKeepHealth] = new TransformEffect(true, false);
			t[Type.TransformKeepAbilities] = new TransformEffect(false, true);
			t[Type.TransformKeepHealthAndAbilities] = new TransformEffect(true, true);
			t[Type.TriggeredTargetedAbility] = new TriggeredTargetedAbilityEffect();
			t[Type.WaystoneGarden] = new WaystoneGardenEffect();
			return t;
		}

		/// <summary>
		/// The shared effect instance of a type; null (and an error) for a type with no effect.
		/// </summary>
		public static CardEffect GetFromType(Type type)
		{
			if (table == null)
			{
				table = buildTable();
			}
			CardEffect effect;
			if (!table.TryGetValue(type, out effect))
			{
				XDebug.LogError("CardEffect.GetFromType: no effect for type {0}", type);
				return null;
			}
			return effect;
		}

		/// <summary>
		/// An ability with no effect type takes the type named like the ability (e.g. "Defender").
		/// </summary>
		public static Type GetTypeFromName(string name)
		{
			Type type;
			return EnumUtil.TryParse(name, out type) ? type : Type.None;
		}

		public static void RegisterKeyword(Type type, CardAbilityData data)
		{
			KeywordList.Add(new KeywordData(type, data, data.effects[0].Effect));
		}

		#endregion
	}

	/// <summary>
	/// Names the CardEffect.Type values an effect class stands for.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public class CardEffectAttribute : Attribute
	{
		public readonly CardEffect.Type Type;

		public CardEffectAttribute(CardEffect.Type type)
		{
			Type = type;
		}
	}
}
