/*
 * Static helpers that turn card and ability data into rich text and icons. Ability sprites are
 * loaded once from the asset bundle path on the first icon lookup and are found by sprite name.
 * BuildCardText gathers the top keyword-ordered abilities, action and energy counts and keyword
 * shorthands into one comma-separated line. It then passes each remaining ability to
 * appendAbilityDesc, which can prefix a cost string from appendCost. The other methods evaluate
 * target counts, play condition-change effects and merge the effect flags that the local player
 * can see.
 */
using UnityEngine;
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Xml.Serialization;
using System.Linq;
using BrisaTec;
using BrisaTec.Util;
using Date = System.DateTime;
using TMPro;

namespace BrisaTec.Ccg {
////////////////////////////////////////////////////////////////////////////////

public class CardAbilities
{
	private static CardAbilities instance { get; set; }
	/// <summary>
	/// Maps each sprite name to its sprite, and stays null until loadIcons() first runs.
	/// </summary>
	private Dictionary<string, Sprite> byname;

	private string AbilityIconPath = "Sprites/ability";

	private void loadIcons(string path)
	{
		UnityEngine.Object[] os = GlobalSingleton<AssetBundleLoader>.Instance.LoadAssetWithSubAssets(path);

		if (os != null) {
			foreach (UnityEngine.Object o in os) {
				Sprite obj = o as Sprite;
				if ((bool)obj) {
					// Dictionary.Add throws if two sprites in the bundle share a name; non-Sprite
					// assets and null entries are skipped by the cast test.
					byname.Add(obj.name, obj);
				}
			}
		}
	}
	
	private void loadIcons()
	{
		if (byname == null) {
			byname = new Dictionary<string, Sprite>();

			loadIcons(AbilityIconPath);
		}
	}
	
	static void initialize()
	{
		// Every public icon lookup calls this first, so the sheet loads on first use and only
		// once.
		if (instance == null) {
			instance = new CardAbilities();
			instance.loadIcons();
		}
	}
	
	public static Sprite GetAbilityIcon(CardAbilityData abilityData, bool tooltip=false)
	{
		initialize();

		Sprite icon = null;
		
		// An icon flagged tooltipOnlyIcon is returned only when tooltip is true. An empty icon
		// name returns null without a warning, and a missing name logs a warning and also returns
		// null.
		if (tooltip || !abilityData.tooltipOnlyIcon) {
			if (!string.IsNullOrEmpty(abilityData.iconName) && (!instance.byname.TryGetValue(abilityData.iconName, out icon))) {
				XDebug.LogWarning("Icon name '{0}' not found in sprite sheet", abilityData.iconName);
			}
		}


		return icon;
	}

	public static Sprite GetActionIcon(CardAbilityData abilityData)
	{
		initialize();

		Sprite icon = null;

		if (!string.IsNullOrEmpty(abilityData.actionIcon) && (!instance.byname.TryGetValue(abilityData.actionIcon, out icon))) {
			XDebug.LogWarning("Action Icon '{0}' not found in sprite sheet", abilityData.actionIcon);
		}

		return icon;
	}

	public static bool BuildKeyword(StringBuilder strb, CardEffect.KeywordData keyworddata, object[] args)
	{
		string key = keyworddata.data.name;
		// When the key is missing, nothing is appended and the caller gets false; format errors
		// from AppendFormat are not caught here.
		if (!Localization.ContainsKey(key)) {
			return false;
		}

		string s = Localization.Get(key);
		
		strb.AppendFormat(s, args);
		return true;
	}
	
	public static bool BuildAbilityName(StringBuilder strb, SCardAbility ability)
	{
		string key = ability.Data.name;
		if (!Localization.ContainsKey(key)) {
			return false;
		}

		string format = Localization.Get(key);
		// The ability values are copied into an object array so that each one fills the matching
		// {n} placeholder.
		object[] args = new object[ability.Values.Length];
		for (int i = 0; i < ability.Values.Length; ++i) {
			args[i] = ability.Values[i];
		}

		try {
			strb.AppendFormat(format, args);
		} catch (FormatException e) {
			GUID abilityGuid = GUID.Invalid;
			CardAbilityData data = ability.Data;
			if (data != null) {
				abilityGuid = data.guid;
			}
			// The message names the format, the ability guid (GUID.Invalid when Data is null) and
			// each argument in brackets, and the original exception is kept as the inner
			// exception.
			string message = $"Failed to format ability name: {format}[{abilityGuid}] with args: {string.Join(", ", args.Select(a => $"[{a}]").ToArray())}";
			XDebug.LogError(message);
			throw new FormatException(message, e);
		}
		return true;
	}
	
	public static char ToManaCharCode(int clearManaCost)
	{
		// The character code is offset by 16, so a cost of 0 gives code 16 and a cost of 3 gives
		// code 19.
		return (char)(16 + clearManaCost);
	}
	
	static void appendCost(StringBuilder strb, CardData carddata, SCardAbility ability, CardTextMaterials cardTextMaterials)
	{
		// The cost is built in its own builder, so the gray-material replacement below touches
		// only the cost text.
		StringBuilder strb2 = new StringBuilder();

		var cost = ability.Cost;

		bool isFree = true;
		
		if (cost != null) {
			if (cost.costMana != null) {
				// The element at index 6 is written as one glyph for the whole amount, while
				// elements 0 to 5 below repeat their mana type's glyph once per point.
				if (cost.costMana.Length > 6 && cost.costMana[6] > 0) {
					strb2.AppendFormat("{0}{1}{2}", cardTextMaterials.GlyphTextMaterial, ToManaCharCode(cost.costMana[6]), cardTextMaterials.NormalTextMaterial);
					isFree = false;
				}
				
				for (int i = 0; (i < cost.costMana.Length) && (i < 6); ++i) {
					if (cost.costMana[i] > 0) {
						for (int j = 0; j < cost.costMana[i]; ++j)
							strb2.Append(ManaTypeExtensions.ManaTypeToTextEntry[i].FormattedCharCode);
						isFree = false;
					}
				}
			}
			
			if (cost.costEnergy > 0) {
				strb2.AppendFormat("{0}{1}\x000F{2}", cost.costEnergy, cardTextMaterials.GlyphTextMaterial, cardTextMaterials.NormalTextMaterial);
				isFree = false;
			}

			// A negative energy cost writes no text but still counts as a cost, so the free glyph
			// is not added.
			if (cost.costEnergy < 0) {
				XDebug.LogWarning(ability.Data.name + " needs update");
				isFree = false;
			}

			// The action glyph is left out for Power cards even when costAction is set.
			if (cost.costAction && carddata.type != CardType.Power) {
				strb2.AppendFormat("{0}\x0001{1}", cardTextMaterials.GlyphTextMaterial, cardTextMaterials.NormalTextMaterial);
				isFree = false;
			}
			
			if (cost.costEnergyAction) {
				strb2.AppendFormat("{0}\x001A{1}", cardTextMaterials.GlyphTextMaterial, cardTextMaterials.NormalTextMaterial);
				isFree = false;
			}

			if (cost.costDiscardCards > 0) {
				string s = Localization.Get((cost.costDiscardCards == 1) ? "Discard1Desc" : "DiscardNDesc");
				// The comma is added after any glyph or text cost written before this one.
				if (!isFree)
					strb2.Append(", ");
				strb2.AppendFormat(s, cost.costDiscardCards);
				isFree = false;
			}

			if (cost.costSacrificeGem > 0) {
				string s = Localization.Get((cost.costSacrificeGem == 1) ? "Sac1GemDesc" : "SacNGemDesc");
				if (!isFree)
					strb2.Append(", ");
				strb2.AppendFormat(s, cost.costSacrificeGem);
				isFree = false;
			}
			
			if (cost.costCreatureLife > 0) {
				string s = Localization.Get("CreatureLifeCostDesc");
				if (!isFree)
					strb2.Append(", ");
				strb2.AppendFormat(s, cost.costCreatureLife);
				isFree = false;
			}

			if (cost.costPlayerLife > 0) {
				string s = Localization.Get("PlayerLifeCostDesc");
				if (!isFree)
					strb2.Append(", ");
				strb2.AppendFormat(s, cost.costPlayerLife);
				isFree = false;
			}

			if (cost.costSacrificeSelf) {
				if (!isFree)
					strb2.Append(", ");
				strb2.AppendFormat(Localization.Get("SacrificeSelf"));
				isFree = false;
			}

			if (cost.costSacrificeCreature > 0) {
				if (!isFree)
					strb2.Append(", ");
				strb2.AppendFormat(Localization.Get((cost.costSacrificeCreature == 1) ? "SacACreature" : "SacNCreatures"), cost.costSacrificeCreature);
				isFree = false;
			}

		}

		// If nothing above was written, the cost shows as the zero-cost glyph. For example,
		// costMana[6] = 2 plus one discard yields glyph code 18, then ", " and the Discard1Desc
		// text, then ": ".
		if (isFree)
			strb2.AppendFormat("{0}{1}{2}", cardTextMaterials.GlyphTextMaterial, ToManaCharCode(0), cardTextMaterials.NormalTextMaterial);
		strb2.Append(": ");
		
		string s2 = strb2.ToString();
		if (ability.IsRemoved) {
			// Hack: For removed abilities, replace all references to the normal materials with gray materials
			s2 = CardTextMaterials.ReplaceWithGrayMaterials(s2);
		}

		strb.Append(s2);
	}

	public static void BuildCardText(StringBuilder strb, List<string> lines, CardData carddata, SActivationContext activationContext, SAbilities sabilities, ushort standardActions, ushort moveActions, int energy, CardTextMaterials cardTextMaterials, IBuildCardTextData buildData)
	{
		SCardAbility[] abilities = sabilities.GetAbilities(carddata);
		
		// Abilities that always show at the top
		for (int ii = 0; ii < abilities.Length; ++ii) {
			SCardAbility ability = abilities[ii];
			if (ability.Data.keywordOrder < 0) {
				appendAbilityDesc(strb, lines, carddata, activationContext, ii, ability, cardTextMaterials, buildData, true);
			}
		}

		
		// Build actions/energy line
		string normalText = cardTextMaterials.GlyphTextMaterial;
		string normalText2 = cardTextMaterials.NormalTextMaterial;
		// A single standard action is not shown; only counts of 2 or more get a number and glyph.
		if (standardActions > 1) {
			if (strb.Length > 0)
				strb.Append(", ");
			strb.Append($"{normalText2}{standardActions}{normalText}\x0001{normalText2}");
		}
		if (moveActions > 0) {
			if (strb.Length > 0)
				strb.Append(", ");
			strb.Append($"{normalText2}{moveActions}{normalText}\x000E{normalText2}");
		}
		if (carddata.HasEnergy && energy >= 0) {
			if (strb.Length > 0)
				strb.Append(", ");
			strb.AppendFormat("{2}{0}{1}\x000F{2}", energy, normalText, normalText2);
		}

		CardEffectFlagSet validEffects;
		// The editor shows every effect flag, while play shows only those from alive abilities
		// revealed to the local player, minus their suppressed flags.
		if (buildData.IsEditor)
			validEffects = sabilities.GetEffectFlags(carddata);
		else
			validEffects = VisibleCardEffectFlags(sabilities, carddata);

		// Build card keywords
		foreach (CardEffect.KeywordData kwd in CardEffect.KeywordList) {
			// Effect shorthands
			bool ok = false;
			object[] args = new object[] { };
			// Only the first effect of a keyword's data decides whether it shows. A flag-based
			// keyword shows when any flag overlaps, and a cache-based one shows when its cached
			// value is not zero, which is passed as {0}.
			CardEffectFlagSet effect = kwd.data.effects[0].Effect.Flags;
			CardEffect.EffectCache effectCache = kwd.data.effects[0].Effect.CacheIndex;
			if ((effect != CardEffectFlagSet.None) && (validEffects & effect).HasAnyFlags) {
				ok = true;
			} else if (effectCache != CardEffect.EffectCache.None) {
				int value = sabilities.GetCachedValue(carddata, effectCache);
				if (value != 0) {
					args = new object[] { value };
					ok = true;
				}
			}
			if ((kwd.type == CardEffect.Type.Silenced) && validEffects.HasFlags(CardEffectFlag.Unsilenceable)) {
				ok = false;
			}
			if (ok) {
				if (strb.Length > 0)
					strb.Append(", ");
				if ((kwd.type == CardEffect.Type.Stealth) && (buildData.HasBrokenStealth))
					strb.Append($"\\3");
				else
					strb.Append(cardTextMaterials.LinkTextMaterial);
				// Exceptions from BuildKeyword are swallowed, so the keyword's text is dropped but
				// the materials around it are still written.
				try {
					BuildKeyword(strb, kwd, args);
				} catch {}
				strb.Append(cardTextMaterials.NormalTextMaterial);
			}
		}
		if ((lines != null) && (strb.Length > 0))
			lines.Add(strb.ToString());

		// Build card abilities
		for (int ii = 0; ii < abilities.Length; ++ii) {
			SCardAbility ability = abilities[ii];
			if (ability.Data.keywordOrder >= 0) {
				if (lines == null) {
					appendAbilityDesc(strb, lines, carddata, activationContext, ii, ability, cardTextMaterials, buildData);
				} else {
					strb.Clear();
					appendAbilityDesc(strb, lines, carddata, activationContext, ii, ability, cardTextMaterials, buildData);
					if (strb.Length > 0) {
						lines.Add(strb.ToString());
					}
				}
			}
		}
	}

	static void appendAbilityDesc(StringBuilder strb, List<string> lines, CardData carddata, SActivationContext activationContext, int ii, SCardAbility ability, CardTextMaterials originalCardTextMaterials, IBuildCardTextData buildData, bool keywordLine = false)
	{
		// The highlighted ability uses the default materials. When a highlight is set, every other
		// ability's text is grayed further down.
		CardTextMaterials cardTextMaterials = (ii == buildData.HighlightedAbilityIndex) ? CardTextMaterials.Default : originalCardTextMaterials;

		string desc;
		if ((buildData.IsEditor || (activationContext.sgame == null || activationContext.sgame.MatchType == MatchType.None)) && !string.IsNullOrEmpty(ability.Data.EditorDescriptionOverride)) {
			desc = ability.Data.EditorDescriptionOverride;
		} else if (ability.Data.alternativeDescriptionEval != null) {
			// The evaluated number is appended to the description key. For example, description
			// "Foo" with an evaluation of 2 looks up "Foo2" in Localization.
			long num = ability.Data.alternativeDescriptionEval.Evaluate(ref activationContext);
			desc = ability.Data.description + num;
		} else {
			desc = ability.Data.description;
		}

		// Suppressed abilities are hidden. Failed-condition abilities are hidden only if flagged
		// to be, removed ones show only when DisableOnActivate is set, and outside the editor the
		// ability must be revealed to the local player.
		bool shouldAppendAbility = (!ability.IsSuppressed &&
			(!ability.IsFailedConditionEval || (ability.IsFailedConditionEval && !ability.Data.HideIfFailedConditionEval)) &&
			(!ability.IsRemoved || (ability.IsRemoved && ability.IsRemoved && ability.Data.DisableOnActivate)) &&
			(Player.IsAbilityRevealedToLocalPlayer(ability)
			|| buildData.IsEditor));

		if (shouldAppendAbility && !string.IsNullOrEmpty(desc)) {
			// Keyword-line entries take a comma separator, and body entries take a newline only
			// when all text goes into a single builder.
			if (keywordLine) {
				if (strb.Length > 0)
					strb.Append(", ");
			} else if (lines == null) {
				strb.Append("\n");
			}
			strb.Append(ability.IsRemoved ? $"\\3" : cardTextMaterials.NormalTextMaterial);

			string loc = Localization.Get(desc);

			if (ability.IsRemoved || (buildData.HighlightedAbilityIndex >= 0 && ii != buildData.HighlightedAbilityIndex)) {
				loc = CardTextMaterials.ReplaceWithGrayMaterials(loc);
			}
		
			if (ability.IsTriggered(Trigger.Activate)) {
				appendCost(strb, carddata, ability, cardTextMaterials);
			}

			// Data entries begin at 3
			const int val_base = 3;

			int descArgCount = (ability.Data.descriptionValueEvals != null) ? ability.Data.descriptionValueEvals.Length : 0;
			// Slots 0 to 2 come from the ability values, so Values must have at least three
			// entries. Evaluated description values follow from slot 3; with two evaluations the
			// array has length 5 and they fill {3} and {4}.
			string[] args = new string[val_base + descArgCount];

			if (ability.Data.IsValuesCardGuid) {
				// A card-guid value shows the localized card name, falling back to the UnknownCard
				// text when the database has no matching card.
				string cardName = Localization.Get("UnknownCard");
				CardData cardData;
				
				cardData = MTSingleton<CardDatabase>.Instance.GetCardData(ability.Values[0].EvaluateGuid(ref activationContext), "BuildCardText");
				if (cardData != null) {
					cardName = Localization.Get(cardData.name);
				}
				args[0] = cardName;
			} else if (ability.Data.IsValuesStringKey) {
				string key = ability.Values[0].String;
				args[0] = Localization.Get(key);
			} else {
				args[0] = ability.Values[0].String;
			}
		
			args[1] = ability.Values[1].String;
			args[2] = ability.Values[2].String;

			for (int jj = 0; jj < descArgCount; jj++) {
				if (ability.Data.descriptionValueEvals[jj] != null) {
					args[val_base + jj] = ability.Data.descriptionValueEvals[jj].EvaluateUntyped(ref activationContext).ToString();
				} else {
					// A null evaluation leaves an empty string, so its placeholder renders as
					// nothing.
					args[val_base + jj] = string.Empty;
				}
			}

			string errorMessage = $"Error building text for card:{carddata.name}  ability:{ability.Data.name}";
			strb.TryAppendFormat(errorMessage, loc, args);
		}
	}

	public static bool UseSingleTargetTargetingController(SGame sgame, ISEntity sentity, TriggerSet triggers)
	{
		IEnumerable<SCardAbility> abilitiesForTrigger = sentity.Abilities.GetAbilitiesForTrigger(sentity.CardData, triggers);
		foreach (SCardAbility ability in abilitiesForTrigger) {
			SActivationContext context = new SActivationContext(sgame, sentity, triggers, NullSEntity.Instance, null);
			int targetMin = (int)ability.TargetsMin.Evaluate(ref context);
			int targetMax = (int)ability.TargetsMax.Evaluate(ref context);
			
			// Any ability that needs other than exactly one target, and does not target
			// out-of-play cards, rules out the single-target controller. No abilities at all gives
			// true.
			if (targetMin != 1 || targetMax != 1) {
				if (!ability.Data.targetFlags.HasAnyFlags(TargetFlagPreset.CardsOutOfPlay)) {
					return false;
				}
			}
		}

		return true;
	}

	public static void GetPlayerCardTargetCounts(SGame sgame, ISEntity sentity, TriggerSet triggers, ISEntity starget, out int targetsMin, out int targetsMax)
	{
		// These stay at 1 unless an out-of-play targeting ability is found, and when several exist
		// the last one's counts win.
		targetsMin = 1;
		targetsMax = 1;

		IEnumerable<SCardAbility> abilitiesForTrigger = sentity.Abilities.GetAbilitiesForTrigger(sentity.CardData, triggers);
		foreach (SCardAbility ability in abilitiesForTrigger) {
			if (ability.Data.targetFlags.HasAnyFlags(TargetFlagPreset.CardsOutOfPlay)) {
				SActivationContext context = new SActivationContext(sgame, sentity, triggers, starget, null);
				int min = (int)ability.TargetsMin.Evaluate(ref context);
				int max = (int)ability.TargetsMax.Evaluate(ref context);

				targetsMin = min;
				targetsMax = max;
			}
		}
	}

	public static void TryPlayConditionEvalAbilitiesFx(HashSet<GUID> changedConditionEvalAbilities, Entity entity, bool added = true)
	{
		if (changedConditionEvalAbilities != null) {
			foreach (var abilityGuid in changedConditionEvalAbilities) {
				var abilityData = MTSingleton<CardAbilityDatabase>.Instance.GetCardAbilityData(abilityGuid);
				if (XDebug.Verify(abilityData != null)) {
					// The added flag chooses between the add and remove effect resources, and
					// abilities with no resource are skipped.
					var resourceId = added ? abilityData.ConditionEvalFxAdd : abilityData.ConditionEvalFxRemove;
					if (!string.IsNullOrEmpty(resourceId)) {
						FxRoot.PlayFromResource(resourceId, new FxParams((FxEntity)entity, (FxEntity)(Entity)entity));
					}
				}
			}
		}
	}

	public static CardEffectFlagSet VisibleCardEffectFlags(SAbilities sabilities, CardData carddata)
	{
		return VisibleCardEffectFlags(sabilities.GetAbilities(carddata));
	}

	public static CardEffectFlagSet VisibleCardEffectFlags(SCardAbility[] abilities)
	{
		CardEffectFlagSet effects = CardEffectFlagSet.None;
		CardEffectFlagSet sffects = CardEffectFlagSet.None;
		if (abilities != null) {
			foreach (var e in abilities) {
				if (e.IsAlive && Player.IsAbilityRevealedToLocalPlayer(e)) {
					effects |= e.Data.effectFlags;
					sffects |= e.Data.suppressedEffectFlags;
				}
			}
			// Suppressed flags from any revealed ability remove that effect even when another
			// ability grants it; a null array gives None.
			effects &= ~sffects;
		}
		return effects;
	}

	public static CardEffectFlagSet ActiveAndVisibleCardEffectFlags(CardData carddata, SAbilities abilities)
	{
		var effects = CardEffectFlagSet.None;

		var ces = abilities.GetAbilities(carddata);
		foreach (var ce in ces) {
			// This uses IsActiveAbility rather than IsAlive and subtracts no suppressed flags.
			if (abilities.IsActiveAbility(carddata, ce) && Player.IsAbilityRevealedToLocalPlayer(ce)) {
				effects |= ce.Data.effectFlags;
			}
		}
		return effects;
	}
}

} // namespace BrisaTec.Ccg
