/*
 * Provides the data behind cycling icons and the component that displays one.
 * CreatureCyclingIcon.Bind copies an ICyclingIconData's sprite and text onto its renderers and
 * then follows that data's Text change notifications. There are three data kinds: fixed icons
 * taken from the UI data, icons per card ability ordered by keyword, and an energy counter whose
 * text updates when Energy changes. The LerpToggle properties set both toggles together, so the
 * sprite and the text transition in step.
 */
using System;
using System.Collections.Generic;
using BrisaTec.Ccg;
using BrisaTec.Util;
using TMPro;
using UnityEngine;

namespace BrisaTec.Ccg{
	public class CreatureCyclingIcon : MonoBehaviour{
		/// <summary>
		/// Each fixed icon is created on first access from the game database's UI data and reused
		/// afterwards; the standard actions sort at 0 and the move action at 1.
		/// </summary>
		public static ICyclingIconData StandardAction2{
			get{
				return standardAction2 ?? (standardAction2 =
					new CyclingIconDataGeneric(GlobalSingleton<GameDatabase>.Instance.uiData.CyclingIconStandardAction2, 0));
			}
		}
		public static ICyclingIconData StandardAction3{
			get{
				return standardAction3 ?? (standardAction3 =
					new CyclingIconDataGeneric(GlobalSingleton<GameDatabase>.Instance.uiData.CyclingIconStandardAction3, 0));
			}
		}
		public static ICyclingIconData StandardActionPlus{
			get{
				return standardActionPlus ?? (standardActionPlus =
					new CyclingIconDataGeneric(GlobalSingleton<GameDatabase>.Instance.uiData.CyclingIconStandardActionPlus, 0));
			}
		}
		public static ICyclingIconData MoveAction{
			get{
				return moveAction ?? (moveAction =
					new CyclingIconDataGeneric(GlobalSingleton<GameDatabase>.Instance.uiData.CyclingIconMoveAction, 1));
			}
		}

		static ICyclingIconData standardAction2;
		static ICyclingIconData standardAction3;
		static ICyclingIconData standardActionPlus;
		static ICyclingIconData moveAction;

		public LerpToggle LerpToggleSprite;
		public LerpToggle LerpToggleText;
		public SpriteRenderer SpriteRenderer;
		public TextMeshPro TextMeshPro;
		public Animator Animator;

		public bool LerpToggleIsOn{
			set{
				LerpToggleSprite.IsOn = value;
				LerpToggleText.IsOn = value;
			}
			// Reads only the sprite toggle and relies on the setters keeping both toggles equal.
			get{ return LerpToggleSprite.IsOn; }
		}

		public float TransitionSec{
			get{ return LerpToggleSprite.TransitionSec; }
			set{
				LerpToggleSprite.TransitionSec = value;
				LerpToggleText.TransitionSec = value;
			}
		}

		public float ConversionProportion{
			get{ return LerpToggleSprite.ConversionProportion; }
			set{
				LerpToggleSprite.ConversionProportion = value;
				LerpToggleText.ConversionProportion = value;
			}
		}

		public string Text{
			get{ return TextMeshPro.text; }
			set{
				TextMeshPro.text = value;
			}
		}

		ICyclingIconData Data;

		/// <summary>
		/// Unsubscribes from the previous data first, so only the bound data can update the text;
		/// binding null leaves the last sprite and text showing.
		/// </summary>
		public void Bind(ICyclingIconData data){
			if(Data != null){
				Data.PropertyChanged -= onDataPropertyChanged;
			}
			Data = data;
			if(Data != null){
				SpriteRenderer.sprite = Data.Sprite;
				TextMeshPro.text = Data.Text;
				Data.PropertyChanged += onDataPropertyChanged;
			}
		}

		void onDataPropertyChanged(object sender, PropertyChangedArgs args){
			var propertyName = args.PropertyName;
			// Only Text changes are followed; the sprite is set once, at bind time.
			switch(propertyName){
				case nameof(CyclingAbilityIconData.Text):
					TextMeshPro.text = Data.Text;
					break;
			}
		}
	}

	class CyclingAbilityIconData : ICyclingIconData{
		public readonly CardAbilityData CardAbilityData;
		public Sprite Sprite{ get; private set; }

		public string Text{
			get{ return null; }
		}

		public ulong SortOrder{ get; private set; }

		public string AnimationNameBase{
			get{ return CardAbilityData.iconName; }
		}

		static readonly Dictionary<CardAbilityData, CyclingAbilityIconData> AbilityDataToCyclingIconData
			= new Dictionary<CardAbilityData, CyclingAbilityIconData>();

		CyclingAbilityIconData(CardAbilityData cardAbilityData, Sprite sprite){
			CardAbilityData = cardAbilityData;
			Sprite = sprite;
			SortOrder = CalculateSortOrder(cardAbilityData);
		}

		/// <summary>
		/// Results are cached per ability data, including null when the ability has no icon, so a
		/// missing icon is looked up only once.
		/// </summary>
		public static ICyclingIconData Get(CardAbilityData abilityData){
			CyclingAbilityIconData ret;
			if(!AbilityDataToCyclingIconData.TryGetValue(abilityData, out ret)){
				var sprite = CardAbilities.GetAbilityIcon(abilityData);
				if(sprite != null){
					ret = new CyclingAbilityIconData(abilityData, sprite);
				}
				AbilityDataToCyclingIconData.Add(abilityData, ret);
			}
			return ret;
		}

		/// <summary>
		/// Subscriptions are discarded, since this data never raises changes.
		/// </summary>
		public event EventHandler<PropertyChangedArgs> PropertyChanged{
			add { }
			remove { }
		}

		/// <summary>
		/// Keyword order, with negatives treated as 0, fills the high 32 bits and the name hash
		/// fills the low 32. Keyword order therefore decides the sort and the hash only breaks
		/// ties; keyword order 3 gives 12884901888 plus the hash bits.
		/// </summary>
		static ulong CalculateSortOrder(CardAbilityData abilityData){
			return ((ulong)(abilityData.keywordOrder < 0 ? 0 : abilityData.keywordOrder) << 32) |
			       unchecked((uint)abilityData.name.GetHashCode());
		}
	}

	class CyclingEnergyIconData : ICyclingIconData{
		public Sprite Sprite{
			get{ return null; }
		}

		int energy;
		public int Energy{
			get{ return energy; }
			// Raises a change named Text only when the value differs, and Text is the one name
			// CreatureCyclingIcon reacts to.
			set{ PropertyChangedUtil.RaiseIf(this, PropertyChanged, ref energy, value, (a, b) => a == b, nameof(Text)); }
		}

		public string Text{
			get{ return string.Format("{0}<sprite name=\"energy\">", energy); }
		}

		public ulong SortOrder{
			get{ return 2; }
		}

		public string AnimationNameBase{
			get{ return "energy"; }
		}

		/// <summary>
		/// The energy value is copied once; later changes must go through the Energy setter to
		/// reach bound icons.
		/// </summary>
		public CyclingEnergyIconData(Creature creature){
			this.energy = creature.Energy;
		}

		public event EventHandler<PropertyChangedArgs> PropertyChanged;
	}

	class CyclingIconDataGeneric : ICyclingIconData{
		public Sprite Sprite{ get; private set; }

		public string Text{
			get{ return null; }
		}

		public ulong SortOrder{ get; private set; }

		public string AnimationNameBase{
			get{ return ""; }
		}

		public CyclingIconDataGeneric(Sprite sprite, ulong sortOrder){
			Sprite = sprite;
			SortOrder = sortOrder;
		}

		public event EventHandler<PropertyChangedArgs> PropertyChanged{
			add { }
			remove { }
		}
	}
}
