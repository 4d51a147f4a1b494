using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using BrisaTec.Util;
using UnityEngine;
using Random = System.Random;

using Debug = BrisaTec.XDebug;

namespace BrisaTec.Ccg {
    [Serializable]
    public class CardData {

        static readonly string[] tagsInitializer = new string[] {};
        static readonly SCardAbility[] abilitiesInitializer = new SCardAbility[] {};
        static readonly HashSet<string> tagCacheInitializer = new HashSet<string>();
        public static CardData Invalid = new CardData();

        public GUID guid;
        public CardType type;
        public string name;
        [OmitIfDefault] public string text = "";
        [OmitIfDefault] public string flavor = "";
        [OmitIfDefault] public string lore = "";
        public GUID art;
        public IEval<GUID> artOverride;
        public GUID galleryUnlock;
        [OmitIfDefault] public GUID token;
        public IEval<GUID> tokenOverride;
        [OmitIfDefault] public GUID backtoken;
        [OmitIfDefault] public GUID slug;
        [OmitIfDefault] public GUID square;
        [OmitIfDefault] public GUID mini;
        [OmitIfDefault] public GUID deckArt;
        [OmitIfDefault] public GUID equiv;
        [OmitIfDefault] public GUID baseGuid;
        [OmitIfDefault] public GUID src;
        [OmitIfDefault] public Dictionary<GUID, GUID> framingRemapping;

        [Flags]
        public enum Flags {
            Hide = (1),
            Pawn = (1 << 1),
            HasEnergy = (1 << 2),
            VariableCost = (1 << 3),
            VariableAttack = (1 << 4),
            VariableHealth = (1 << 5),
            IsBurnable = (1 << 6),
            Vanity = (1 << 7),
        }
        public Flags flags;

        [OmitIfDefault] public int attack;
        [OmitIfDefault] public int health;
        // (Display only var) These are only used to display
        // the attack and health on the card.
        public IEval<long> DisplayOnlyAttackOverrideEval;
        public IEval<long> DisplayOnlyHealthOverrideEval;
        [OmitIfDefault] public int Energy;
        public int sortOrdering;
        public CardSet set;
        public ManaType burn;
        [OmitIfDefault] public CardRarity rarity;
        [OmitIfDefault]  public bool TargetingLine;
        public float rating;

        [OmitIfDefault] public FxResourceData AttackFx;
        [OmitIfDefault] public FxResourceData DefendFx;
        [OmitIfDefault] public FxResourceData DeathFx;
        [OmitIfDefault] public FxResourceData EnterSfx;
        [OmitIfDefault] public FxResourceData AwakenFx;

        public int[] cost = new int[7];
        public string[] tags;

        [OmitIfDefault]
        public AbilityCascadeType abilityCascadeType;

        public SCardAbility[] Abilities;

        [OmitIfDefault]
        public float DraftRating = 1f;

        [OmitIfDefault]
        public int DraftWeight = 1;

        // Determines how many copies of this card are included in a given booster pack.
        [OmitIfDefault]
        public int BoosterWeight = 1;

        // Key-value potentially prepopulated with common effect lookups, e.g.
        // "how many triggers total do I have".
        public ECache EffectCache;

        [OmitIfDefault]
        public string targetingVfx = "";
        [OmitIfDefault]
        public string castingVfx = "";
        [OmitIfDefault]
        public string SummonBoardContactFx = "";

        #region CCG-Specific code
        [OmitIfDefault] public CardEffectFlagSet EffectFlags;
        [OmitIfDefault] public SCardAbility.Flags AbilityFlags;
        [OmitIfDefault] public TriggerSet AbilityTriggers;
        [OmitIfDefault] public TriggerSet GlobalAbilityTriggers;
        [OmitIfDefault] public TriggerSet CachedTriggers;
        [OmitIfDefault] public TargetFlagSet CachedValueTargetFlags;
        [OmitIfDefault] public TriggerSet CachedPersistWhileTriggers;
        [OmitIfDefault] public TargetFlagSet CachedPersistWhileTargetFlags;
        [OmitIfDefault] public TriggerSet CachedConditionEvalTriggers;
        [OmitIfDefault] public TargetFlagSet CachedConditionEvalTargetFlags;

        /// <summary>
        /// Tags derived from card attributes.
        /// </summary>
        public HashSet<string> TagCache;

        /// <summary>
        /// Tags that if present on the potential attack target prevent this card
        /// from being able to attack it.
        ///
        /// If null/empty list, this card can attack any card the AI told it to.
        /// </summary>
        [OmitIfDefault]
        public HashSet<string> DamageImmunityFromTags;

        /// <summary>
        /// Tags that if present on the card to be played this card may be played over that card.
        ///
        /// If null/empty list, card cannot be played over another card.
        /// </summary>
        [OmitIfDefault] public HashSet<string> AllowClobberTags;

        /// <summary>
        /// Tags that all of this card's card to be played must contain for this card
        /// to be played over that card.
        /// 
        /// If null/empty list, tags aren't verified in the clobber verification.
        /// </summary>
        [OmitIfDefault] public HashSet<string> AllowClobberByTags;

        [OmitIfDefault] public IEval<long> CastConditionEval;
        [OmitIfDefault] public string CastConditionEvalStr;

        [OmitIfDefault] public long CraftingUndoMin;
        [OmitIfDefault] public long CraftingUndoMax;
        #endregion

        [OmitIfDefault]
        public AiStyle AiStyle;

        [OmitIfDefault] public float AiQuant;

        public List<CastingChoice> CastingChoices;

        public const int ValueMax = 4;

        public CardData() {
            guid = GUID.Invalid;
            name = "Invalid";
            tags = tagsInitializer;
            Abilities = abilitiesInitializer;
            EffectCache = CardEffect.EffectCacheDefaults;
            TagCache = tagCacheInitializer;
        }

        public ActionTarget.Type ActionTargetType {
            get {
                return GetActionTargetType(type);
            }
        }

        public bool IsConditionEvalAffectedByChangeController {
            get {
                return (AbilityFlags & SCardAbility.Flags.IsConditionEvalAffectedByChangeController) != 0;
            }
        }

        public int ConvertedManaCost{
            get{
                if (cost == null) {
                    return 0;
                }
                return cost[(int)ManaType.Clear];
            }
        }

        public int TotalGemCost{
            get{
                int totalGemCost = 0;
                if (cost != null) {
                    var numManaTypes = XMath.Min(cost.Length, (int)ManaType.Clear);
                    for (int i = 0; i < numManaTypes; i++) {
                        totalGemCost += cost[i];
                    }
                }
                return totalGemCost;
            }
        }

        public bool CostsColored {
            get {
                if (cost != null) {
                    for (int i = 0; i < (int)ManaType.Clear; ++i) {
                        if (cost[i] > 0) {
                            return true;
                        }
                    }
                }
                return false;
            }
        }

        public bool IsMonoColored {
            get {
                if (cost != null) {
                    for (int i = 0; i < (int)ManaType.Clear; ++i) {
                        if (cost[i] > 0) {
                            if (i != (int)burn) {
                                return false;
                            }
                        }
                    }
                }
                return true;
            }
        }

        public bool Hide {
            get {
                return (flags & Flags.Hide) != 0;
            }
        }

        public bool HasEnergy {
            get {
                return (flags & Flags.HasEnergy) != 0;
            }
        }

        public bool HasDurability {
            get {
                return type == CardType.Artifact && health > 0;
            }
        }

        public bool Pawn {
            get {
                return (flags & Flags.Pawn) != 0;
            }
        }

        public bool VariableCost {
            get {
                return (flags & Flags.VariableCost) != 0;
            }
        }

        public bool VariableAttack {
            get {
                return (flags & Flags.VariableAttack) != 0;
            }
        }

        public bool VariableHealth {
            get {
                return (flags & Flags.VariableHealth) != 0;
            }
        }

        public bool IsBurnable {
            get {
                return (flags & Flags.IsBurnable) != 0;
            }
        }

        public bool IsVanity {
            get {
                return (flags & Flags.Vanity) != 0;
            }
        }

        public int ClearCost {
            get {
                if (cost == null || cost.Length <= (int)ManaType.Clear) {
                    return 0;
                }
                return cost[(int)ManaType.Clear];
            }
        }

        public int GetCost(ManaType manaType) {
            if (cost == null || (int)manaType >= cost.Length) {
                return 0;
            }
            return cost[(int)manaType];
        }

        public int GetCost(int manaType) {
            if (cost == null || manaType < 0 || manaType >= cost.Length) {
                return 0;
            }
            return cost[manaType];
        }

        public bool TryGetCastSpellOrItemTrigger(out Trigger trigger) {
            switch (type) {
            case CardType.Spell:
                trigger = Trigger.CastSpell;
                return true;
            case CardType.Item:
                trigger = Trigger.CastItem;
                return true;
            }
            Debug.LogWarning(String.Format("Unhandled card type: {0}", type));
            trigger = Trigger.Last;
            return false;
        }

        public void PostProcess() {
            if (Abilities == null) {
                Abilities = new SCardAbility[0];
            }
            for (int i = 0; i < Abilities.Length; ++i) {
                SCardAbility ability = Abilities[i];
                ability.PostSerialize();
                CardAbilityData abilityData = ability.Data;
                for (int j = 0; j < abilityData.effects.Length; ++j) {
                    if (abilityData.effects[j].Effect != null) {
                        abilityData.effects[j].Effect.PostProcess(this, i, abilityData, j);
                    }
                }
            }
        }

        // Construct a dummy SActivationContext for the given card data to be represented by.
        // We use this when we need an activation context to evaluate a card statically without
        // an instance of that card in game, such as for a deck card in deckbuilder.
        public static SActivationContext CreateDummyActivationContext(CardData cardData) {
            var game = new SGame(GameSetup.CreateDummy(), true);
            for (int i = 0; i < game.teams.Length; i++) {
                game.teams[i] = new STeam(game, i);
            }
            var team = game.teams[0];
            for (int i = 0; i < 2; i++) {
                game.AddPlayer(new SPlayer(game, i, PlayerSetup.CreateDummy()));
            }
            var player = game.players[0];
            ISEntity sourceEntity;
#if !BRISATEC_RELEASE
            using (Presentation.Build(game, "CreateDummyActivationContext")) {
#endif
                switch (cardData.type) {
                case CardType.Spell:
                case CardType.Item: {
                    sourceEntity = new SCard(
                        game,
                        cardData.guid,
                        0,
                        TargetZone.Hand,
                        0);
                    break;
                }
                case CardType.Creature: {
                    var card = new SCard(
                        game,
                        cardData.guid,
                        0,
                        TargetZone.InPlay,
                        0);
                    var creature = new SCreature(
                        game, game.GenerateIID(), card,
                        0);
                    team.AddCreatureToLane(creature, 3);
                    sourceEntity = creature;
                    break;
                }
                case CardType.LaneEnchantment: {
                    var card = new SCard(
                        game,
                        cardData.guid,
                        0,
                        TargetZone.InPlay,
                        0);
                    var enchantment = new SLaneEnchantment(
                        game, game.GenerateIID(), card,
                        0);
                    team.AddEnchantmentToLane(enchantment, 3);
                    sourceEntity = enchantment;
                    break;
                }
                case CardType.Artifact: {
                    var card = new SCard(
                        game,
                        cardData.guid,
                        0,
                        TargetZone.InPlay,
                        0);
                    var modifier = new SPlayerModifier(game, card, 0);
                    player.SetPlayerModifier(game, modifier, 0);
                    sourceEntity = modifier;
                    break;
                }
                case CardType.Brand: {
                    var card = new SCard(
                        game,
                        cardData.guid,
                        0,
                        TargetZone.InPlay,
                        0);
                    var modifier = new SPlayerModifier(game, card, 0);
                    player.SetPlayerModifier(game, modifier, 0);
                    sourceEntity = modifier;
                    break;
                }
                case CardType.Path: {
                    var card = new SCard(
                        game,
                        cardData.guid,
                        0,
                        TargetZone.InPlay,
                        0);
                    var relic = new SRelic(game, card);
                    player.path = relic;
                    game.ActingPlayer = player.Index;
                    SAbilities.TriggerAbilities(new SActivationContext(
                            game, relic, Trigger.EnterPlay, relic));
                    sourceEntity = relic;
                    break;
                }
                case CardType.Power: {
                    var card = new SCard(
                        game,
                        cardData.guid,
                        0,
                        TargetZone.InPlay,
                        0);
                    var relic = new SRelic(game, card);
                    player.power = relic;
                    game.ActingPlayer = player.Index;
                    SAbilities.TriggerAbilities(new SActivationContext(
                            game, relic, Trigger.EnterPlay, relic));
                    sourceEntity = relic;
                    break;
                }
                case CardType.Player: {
                    sourceEntity = new SPlayer(game, 0, PlayerSetup.CreateDummy());
                    break;
                }
                case CardType.Wild:
                case CardType.Event: {
                        sourceEntity = NullSEntity.Instance;
                        break;
                    }
                default: {
                    var c = NullSEntity.Instance;
                    sourceEntity = c;
                    break;
                    }
                }
#if !BRISATEC_RELEASE
            }
#endif

            game.ActingPlayer = player.Index;
            return new SActivationContext(game, sourceEntity, TriggerSet.None, sourceEntity);
        }

        public static HashSet<string> BuildTagCache(
            IEnumerable<string> baseTags,
            CardType cardType,
            CardEffectFlagSet effectFlags) {
            var cache = baseTags != null
                ? new HashSet<string>(baseTags)
                : new HashSet<string>();
            Debug.Verify(CardEffectFlagSet.FlagCount <= 64);

            int effectFlagIndex = 0;
            while (effectFlags.HasAnyFlags) {
                var effectFlag = new CardEffectFlagSet((CardEffectFlag)effectFlagIndex);
                if ((effectFlags & effectFlag).HasAnyFlags) {
                    string strFlag = ((CardEffectFlag)effectFlagIndex).GetName();
                    if (Debug.Verify(strFlag != null)) {
                        cache.Add(strFlag);
                    }
                    effectFlags &= ~effectFlag;
                }
                effectFlagIndex += 1;
            }

            cache.Add(Util.EnumUtil.GetName(cardType));
            
            return cache;
        }

        public static ActionTarget.Type GetActionTargetType(CardType cardType) {
            switch (cardType) {
            case CardType.Creature:
                return ActionTarget.Type.Creature;
            case CardType.LaneEnchantment:
                return ActionTarget.Type.LaneEnchantment;
            case CardType.Spell:
            case CardType.Item:
                return ActionTarget.Type.Card;
            case CardType.Artifact:
            case CardType.Brand:
                return ActionTarget.Type.PlayerModifier;
            case CardType.Path:
                return ActionTarget.Type.Path;
            case CardType.Power:
                return ActionTarget.Type.Power;
            case CardType.Player:
                return ActionTarget.Type.Player;
            default:
                return ActionTarget.Type.None;
            }
        }

        #region Gallery

        public bool IsFullArt {
            get {return type==CardType.Wild ||  type==CardType.Event || IsVanity;}
        }
        
        #endregion

        #region Path Card

        public bool UsePathCard{
            get{
                switch (type) {
                case CardType.Brand:
                case CardType.Path:
                case CardType.Power:
                    return true;
                }

                return false;
            }
        }

        public string LocalizedPathCardTypeString {
            get {
                switch (type) {
                    case CardType.Brand:
                        return Localization.Get("Brand").ToUpper();
                    case CardType.Path:
                        return Localization.Get("Path").ToUpper();
                    case CardType.Power:
                        return Localization.Get("Power").ToUpper();
                    default:
                        return null;
                }
            }
        }

        #endregion

        public bool IsValidInDeck(GameSettings gameSettings) {
            return type <= CardType.Item
                && CardSetData.IsInCurrentRotation(gameSettings, this);
        }

        public static CardData BuildPlayerCard() {
            var cardData = new CardData() {
                name = "Player Card",
                type = CardType.Player,
                Abilities = new SCardAbility[0],
            };
            cardData.PostProcess();
            return cardData;
        }

        public CardData CreateVariant(
            CardVariantData cardVariantData) {
            var newCloneCardData = this.MemberwiseClone() as CardData;
            // Note that the cloned newCloneCardData has
            // a shared reference `tagCache` of the HashSet<string>
            // onto both original card and new variant copy
            // of the card data.

            // Clone fields.
            newCloneCardData.guid = cardVariantData.guid;
            newCloneCardData.baseGuid = this.baseGuid;
            newCloneCardData.equiv = this.equiv;

            // Remap fields.
            newCloneCardData.set = cardVariantData.set;
            newCloneCardData.framingRemapping =
                cardVariantData.framingRemapping;

            // Deep copied fields.
            {
                if (Abilities != null && Abilities.Length > 0)
                {
                    newCloneCardData.Abilities =
                        new SCardAbility[Abilities.Length];
                    for (int i = 0; i < Abilities.Length; ++i)
                    {
                        if (Debug.Verify(
                            Abilities[i] != null
                            && Abilities[i].CardGuid == guid))
                        {
                            newCloneCardData.Abilities[i] =
                                Abilities[i].CloneCardVariant(cardVariantData.guid);
                        }
                    }
                }
            }

            // Flags set if variant
            {
                if (cardVariantData.vanity)
                {
                    newCloneCardData.flags |= Flags.Vanity;
                }
            }


            // Only set if we have specified a new value for the guid.
            //
            // This pulls:
            // art, mini, deckArt, slug, square, token, backtoken
            {
                if (cardVariantData.art.IsValid)
                {
                    newCloneCardData.art = cardVariantData.art;
                }
                if (cardVariantData.mini.IsValid)
                {
                    newCloneCardData.mini = cardVariantData.mini;
                }
                if (cardVariantData.deckArt.IsValid)
                {
                    newCloneCardData.deckArt = cardVariantData.deckArt;
                }
                if (cardVariantData.slug.IsValid)
                {
                    newCloneCardData.slug = cardVariantData.slug;
                }
                if (cardVariantData.square.IsValid)
                {
                    newCloneCardData.square = cardVariantData.square;
                }
                if (cardVariantData.token.IsValid)
                {
                    newCloneCardData.token = cardVariantData.token;
                }
                if (cardVariantData.backtoken.IsValid)
                {
                    newCloneCardData.backtoken = cardVariantData.backtoken;
                }
            }

            return newCloneCardData;
        }

        public override string ToString() {
            return String.Format("CardData({0}[{1}])", name, guid);
        }

        public int GetEffectCacheValue(CardEffect.EffectCache cacheIndex) {
            return EffectCache[(int)cacheIndex];
        }

        public static int getTypeSortOrder(CardData data)
        {
            switch (data.type)
            {
                case CardType.Path:
                    return 0;
                case CardType.Power:
                    return 1;
                case CardType.Wild:
                    return 2;
                default:
                    return 3;
            }
        }


        public static int Sort(CardData dataA, CardData dataB)
        {
            if (dataA == dataB)
            {
                return 0;
            }

            {
                var typeOrderA = getTypeSortOrder(dataA);
                var typeOrderB = getTypeSortOrder(dataB);
                if (typeOrderA != typeOrderB)
                {
                    return typeOrderA - typeOrderB;
                }
            }

            // Push all of the Set.Test cards to the end of the list.
            if (
                (dataA.set == CardSet.Test)
                != (dataB.set == CardSet.Test))
            {
                if (dataA.set != CardSet.Test)
                {
                    return -1;
                }
                else
                {
                    return 1;
                }
            }

            // Respect custom sort ordering, if specified.
            if (dataA.sortOrdering != dataB.sortOrdering)
            {
                return dataA.sortOrdering < dataB.sortOrdering ? -1 : 1;
            }

            {
                var costA = dataA.ConvertedManaCost;
                var costB = dataB.ConvertedManaCost;
                if (costA != costB)
                {
                    return costA < costB ? -1 : 1;
                }
            }

            {
                var nameA = Localization.Get(dataA.name);
                var nameB = Localization.Get(dataB.name);
                var nameOrder = String.Compare(
                    nameA, nameB,
                    false, Localization.CultureInfo);
                if (nameOrder != 0)
                {
                    return nameOrder;
                }
            }

            // Make vanity variant card(s) at the end of the list for
            // a given card name.
            if (dataA.IsVanity)
            {
                return 1;
            }
            else
            {
                return -1;
            }
        }

        public static int Sort(GUID guidA, GUID guidB) {
            if (guidA == guidB) {
                return 0;
            }
            
            CardData cardDataA = Util.MTSingleton<CardDatabase>.Instance.GetCardData(guidA, "CardData.Sort");
            CardData cardDataB = Util.MTSingleton<CardDatabase>.Instance.GetCardData(guidB, "CardData.Sort");
            return CardData.Sort(cardDataA, cardDataB);
        }

        public bool CanWildMake(CardData carddata)
        {
            if (type != CardType.Wild)
            {
                return false;
            }
            if (!Debug.Verify(carddata != null))
            {
                return false;
            }
            if (carddata.type < CardType.Spell || carddata.type > CardType.Artifact)
            {
                return false;
            }
            if (set != carddata.set)
            {
                return false;
            }
            if (rarity != carddata.rarity)
            {
                return false;
            }
            if (burn != carddata.burn)
            {
                return false;
            }
            return true;
        }
    }

    class IntArrayEqualityComparer: IEqualityComparer<int[]>
    {
        public bool Equals(int[] array1, int[] array2)
        {
            if (array1 == array2)
            {
                return true;
            }
            if (array1 == null || array2 == null)
            {
                return false;
            }
            if (array1.Length != array2.Length)
            {
                return false;
            }
            for (int i = 0; i < array1.Length; ++i)
            {
                if (array1[i] != array2[i])
                {
                    return false;
                }
            }
            return true;
        }

        public int GetHashCode(int[] array) {
            if (array == null) {
                return 0;
            }
            unchecked {
                int hash = 17;
                for (int i = 0; i < array.Length; ++i) {
                    hash = hash * 31 + array[i];
                }
                return hash;
            }
        }
    }
}
