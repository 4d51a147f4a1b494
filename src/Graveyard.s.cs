/*
 * SGraveyard holds a player's discard pile on the game-state side as an ordered card list that is
 * serialized to JSON. A second list, created only when needed, tracks the cards that have
 * abilities triggered from the graveyard. Add and Remove keep each card's zone, parent IID and
 * add-turn value in step with list membership and fire property-change triggers. After JSON
 * loading, OnAfterJsonDeserialize1Self must run before OnAfterJsonDeserialize2Post: the first
 * restores the owner, IID and card zones, and the second finishes the cards and rebuilds the
 * trigger list.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BrisaTec.Util;
using JetBrains.Annotations;

namespace BrisaTec.Ccg
{
	[System.Serializable]
	public class SGraveyard : SEntity, ISEntity
	{
		/// <summary>
		/// Not serialized. The constructor and OnAfterJsonDeserialize1Self rebuild it from the
		/// owning player's index, so a clone or reload gets the same IID.
		/// </summary>
		[System.NonSerialized]
		private IID iid;

		[SerializeToJson]
		private List<SCard> cards;
		/// <summary>
		/// Either null or a non-empty subset of cards: it is created on the first qualifying add
		/// and set back to null when Remove empties it. It is not serialized;
		/// OnAfterJsonDeserialize2Post rebuilds it.
		/// </summary>
		[System.NonSerialized]
		private List<SCard> cardsTriggeredFromGraveyard;

		/// <summary>
		/// Value-store key under which Add records the turn a card entered the graveyard; Remove
		/// deletes it.
		/// </summary>
		private const string ValueStoreGraveyardAddTurn = "GraveyardAddTurn";
			
		public SPlayer SPlayer { get; private set; }

		[PublicAPI]
		public IEnumerable<SCard> Cards => this.cards;
			public IEnumerable<SCard> CardsTriggeredFromGraveyard => this.cardsTriggeredFromGraveyard;

		public IID Iid => this.iid;
		public string Desc => string.Format("Graveyard({0}[{1}])", SPlayer.Name, SPlayer.index);

		public int GetPlayerIdx(SGame sgame)
		{
			return SPlayer.GetPlayerIdx(sgame);
		}

		public int GetTeamIndex(SGame sgame) => SPlayer.GetTeamIndex(sgame);

		/// <summary>
		/// The graveyard is an entity but not a card, so the card-related members return empty
		/// values: false, null, GUID.Invalid, default and lane -1.
		/// </summary>
		public bool HasCard => false;

		[CanBeNull] public SCard SCard => null;

		public GUID CardGuid => GUID.Invalid;

		[CanBeNull] public CardData CardData => null;

		public TargetZone Zone => TargetZone.InPlay;

		public SAbilities Abilities => default;
		public bool HasEffectFlag(CardEffectFlagSet flag) => false;

		public int Lane => -1;
		public ActionTarget.Type ActionTargetType => ActionTarget.Type.Graveyard;
		public ActionTarget BuildActionTarget() => ActionTarget.BuildGraveyard(this.SPlayer.SGame, this);

		public void OnAddOrRemoveAbilities(ref AddOrRemoveAbilityContext context)
		{
		}
		#region ISEntity

		bool ISEntity.ImplementsValuesStore => false;

		SValueStore ISEntity.ValueStoreImmutable => default;
		SValueStore ISEntity.ValueStoreMutable => default;

		public override ISEntity ISEntity => this;

		#endregion

		public int Count => this.cards.Count;

		/// <summary>
		/// Used by Clone, which fills in every field itself instead of creating a new IID.
		/// </summary>
		private SGraveyard()
		{
		}

		public SGraveyard(SGame sgame, SPlayer splayer)
		{
			this.SPlayer = splayer;
			this.iid = sgame.CreateStaticIID(SGame.StaticIIDType.Graveyard, splayer.Index, 0);
			this.cards = new List<SCard>();
		}

		/// <summary>
		/// Deep-copies each card with card.Clone and drops any null clone, so the copy can hold
		/// fewer cards than the source. The trigger list is created only if the source has one, and
		/// then it holds the clones of cards that have graveyard-triggered abilities.
		/// </summary>
		public SGraveyard Clone(SGame sgame, SPlayer player)
		{
			var zone = new SGraveyard();
			zone.SPlayer = player;
			zone.iid = this.iid;
			zone.cards = new List<SCard>(this.cards.Count);
			if (this.cardsTriggeredFromGraveyard != null)
				zone.cardsTriggeredFromGraveyard = new List<SCard>(this.cardsTriggeredFromGraveyard.Count);

			foreach (var card in this.Cards)
			{
				var cardClone = card.Clone(sgame);
				if (cardClone != null)
				{
					zone.cards.Add(cardClone);
					if (this.cardsTriggeredFromGraveyard != null && card.HasAbilityTriggeredFromGraveyard)
						zone.cardsTriggeredFromGraveyard.Add(cardClone);
				}
			}
			return zone;
		}

		/// <summary>
		/// A null card fails XDebug.Verify and is ignored. In-play abilities are removed before the
		/// card joins the list. Next come zone, parent, add-turn and trigger-list bookkeeping, then
		/// the card's AddCardToGraveyard trigger, then a PropertyChanged trigger on the graveyard
		/// with the card as its source.
		/// </summary>
		public void Add(SGame sgame, SCard card)
		{
			if (!XDebug.Verify(card != null))
				return;

			SActivationContext context = new SActivationContext(sgame, card, TriggerSet.None, NullSEntity.Instance);
			AddOrRemoveAbilityContext addOrRemoveAbilityContext = new AddOrRemoveAbilityContext(ref context, card);
			card.RemoveInPlayAbilities(ref addOrRemoveAbilityContext);
			
			cards.Add(card);
			card.Zone = TargetZone.Graveyard;
			card.ParentEntityIid = this.Iid;
			card.ValueStore.Add(ValueStoreGraveyardAddTurn, (long)sgame.turn);
			this.tryAddCardTriggeredFromGraveyard(card);
			
			SAbilities.TriggerAbilities(new SActivationContext(sgame, card, Trigger.AddCardToGraveyard, NullSEntity.Instance));
			SAbilities.TriggerAbilities(new SActivationContext(sgame, this, Trigger.PropertyChanged, card));

			// Card tracking is updated only while the game is being repopulated on reload.
			if (sgame.IsPopulateOnReload)
				GameController.TrackCard(card.owner, this.SPlayer.Index, card.Iid, card.CardGuid, card.BurnState, card.Flags, card.revealedStealth,
					CardTracker.TrackedZone.Graveyard);
		}

		/// <summary>
		/// Resets the card's zone, parent and add-turn value even when the card was not in the
		/// list. PropertyChanged fires, and true is returned, only if the card was actually
		/// removed.
		/// </summary>
		public bool Remove(SGame sgame, SCard card)
		{
			bool ret = cards.Remove(card);
			card.zone = TargetZone.InPlay;
			card.ParentEntityIid = IID.Invalid;
			card.ValueStore.Remove(ValueStoreGraveyardAddTurn);

			if (this.cardsTriggeredFromGraveyard != null)
				XList.RemoveAndSetToNullIfEmpty(ref this.cardsTriggeredFromGraveyard, card);
			
			if (ret)
				SAbilities.TriggerAbilities(new SActivationContext(sgame, this, Trigger.PropertyChanged, card));
			return ret;
		}

		public bool Contains(SCard card)
		{
			return this.Cards.Contains(card);
		}

		/// <summary>
		/// Linear scan that compares IIDs; the SCard overload compares references through the Cards
		/// sequence.
		/// </summary>
		public bool Contains(IID iid)
		{
			return cards.FindIndex(cc => cc.iid == iid) >= 0;
		}

		public int IndexOf(SCard card)
		{
			return cards.IndexOf(card);
		}

		public int FindIndex(IID iid)
		{
			return cards.FindIndex(scard => scard.iid == iid);
		}

		/// <summary>
		/// Returns null for an out-of-range index instead of throwing.
		/// </summary>
		public SCard At(int index)
		{
			return cards.IsValidIdx(index) ? cards[index] : null;
		}

		private void tryAddCardTriggeredFromGraveyard(SCard card)
		{
			if (card.HasAbilityTriggeredFromGraveyard)
				XList.GetAndCreateIfNull(ref this.cardsTriggeredFromGraveyard).Add(card);
		}

		/// <summary>
		/// Folds each card's checksum into the running value in list order, so two graveyards with
		/// the same cards in a different order give different checksums.
		/// </summary>
		public uint Checksum(uint cur, ChecksumFlags checksumFlags)
		{
			foreach (var card in Cards)
				cur = card.Checksum(cur, checksumFlags);

			return cur;
		}

		public uint Print(StringBuilder strb, uint cur, ChecksumFlags checksumFlags)
		{
			strb.Append("Graveyard:\n");
			uint checksum = cur;
			foreach (var card in Cards)
				checksum = card.Print(strb, checksum, checksumFlags);

			return checksum;
		}

		/// <summary>
		/// Returns false as soon as one card fails, leaving the rest unprocessed. A null cards list
		/// from JSON is replaced with an empty one first.
		/// </summary>
		public bool OnAfterJsonDeserialize1Self(SGame sgame, SPlayer splayer)
		{
			this.SPlayer = splayer;
			this.iid = sgame.CreateStaticIID(SGame.StaticIIDType.Graveyard, splayer.Index, 0);
			XList.GetAndCreateIfNull(ref this.cards);
			foreach (var card in this.cards)
			{
				card.Zone = TargetZone.Graveyard;
				if (!card.OnAfterJsonDeserialize1Self(sgame, this, sgame.AllPlayersRevealedFlags, sgame.AllPlayersRevealedFlags))
					return false;
			}

			return true;
		}

		/// <summary>
		/// Depends on OnAfterJsonDeserialize1Self having run first. The trigger list is rebuilt
		/// only for cards that finish loading before any failure.
		/// </summary>
		public bool OnAfterJsonDeserialize2Post(SGame sgame, SPlayer splayer)
		{
			foreach (var card in this.cards)
			{
				if (!card.OnAfterJsonDeserialize2Post(sgame, card))
					return false;

				this.tryAddCardTriggeredFromGraveyard(card);
			}

			return true;
		}

		public override string ToString()
		{
			return string.Format("SGraveyard({0})", SPlayer);
		}
	}
}
