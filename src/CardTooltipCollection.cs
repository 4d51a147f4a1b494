using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	#region CLASS - CardTooltipCollection (MonoBehavior)

	/// <summary>
	/// The CardTooltipCollection is the top-most object for tooltips created during a card tooltip
	/// update.
	/// </summary>
	public class CardTooltipCollection : UITooltip, IRefreshText
	{
		#region MONO - INSPECTOR

		public CanvasGroup        CanvasGroup;
		public ScrollRect         ScrollRect;
		public GameObject         PageBreak;
		public Margin             Margins;
		public CardTooltip        TooltipPrefab;
		public CardTooltipCard    TooltipCardPrefab;
		public CardTooltipCard    TooltipRelicCardPrefab;
		public CardTooltip        TooltipCardTextPrefab;
		public CardTooltip        TooltipCardTagsPrefab;
		public CardTooltipModifiers TooltipCardModifiersPrefab;

		#endregion
		#region VARIABLES - INTERNAL - MONO

		/// <summary>
		/// The vertical spacing between individual tooltip entries.
		/// </summary>
		public float              Spacing = 10;

		#endregion
		#region VARIABLES - INTERNAL

		/// <summary>
		/// This style string keys every Show, Update, HideAll and visibility query for this
		/// collection in the tooltip manager.
		/// </summary>
		public  static string        Style = "card";
		private List<ICardTooltip>   tooltips = new List<ICardTooltip>();
		private bool                 isEditor;
		private bool                 hasGutter;
		private bool                 fullZoom;
		private bool                 computeExtentsOnly;
		private CardTooltipPosition  positionHint;
		private GameObject           cardobj;
		private GUID                 cardguid;
		private Vector2              margins;
		private float                anchorY;
		/// <summary>
		/// Holds the running resize coroutine so Resize can replace it rather than start another
		/// alongside it.
		/// </summary>
		private Coroutine            resizeCoroutine;

		public bool IsEditor { get { return isEditor; } }
		public bool IsFullZoom { get { return fullZoom; } }


		#endregion
		#region METHODS - PUBLIC

		/// <summary>
		/// Shows the tooltip for the given card.
		/// </summary>
		/// <param name="go">The game object for that is displaying the tooltips.</param>
		/// <param name="carddata">The card data of the card to get the tooltips for.</param>
		/// <param name="abilities">The abilities of the card.</param>
		/// <param name="energy">The energy of the card.</param>
		/// <param name="isEditor">True if in the editor.</param>
		/// <param name="fullZoom">True if in zoom mode.</param>
		/// <param name="positionHint">If not null, contains the absolute position of the tooltips in
		/// canvas coordinates, in addition to the height in that coordinate system that fits to
		/// the visible screen.</param>
		/// <param name="customTooltipFunc">If not null, a function that is called before
		/// default tooltip creation; if it returns true then default tooltip creation is
		/// skipped.</param>
		/// <returns>True if there are any tooltips, false otherwise.</returns>
		public static bool Show(
			GameObject              go,
			CardData                carddata,
			SAbilities              abilities,
			int                     energy,
			bool                    isEditor,
			bool                    fullZoom = false,
			CardTooltipPosition     positionHint = null,
			Func<CardTooltipCollection,bool> customTooltipFunc = null)
		{
			if(!XDebug.Verify(SceneSingleton<TooltipManager<UITooltip>>.IsInstantiated &&
				GlobalSingleton<GameDatabase>.Instance.prefabs.CardTooltipCollection != null)) { return false;}

			if(!HasTooltips(go, carddata, abilities, energy, isEditor, customTooltipFunc)) {
				return false;
			}

			// Full zoom shows the tooltip at once. Otherwise the configured hover delay applies.
			var tooltipDelay = fullZoom ?
				0f : GameDatabase.UiData.CardTooltipDelay;

			// The abilities are cloned because the lambda runs later, after the tooltip delay.
			// Changes the caller makes to its own abilities meanwhile do not alter the tooltip.
			abilities = abilities.Clone();
			TooltipManager<UITooltip>.ShowTooltipEx(
				go,
				Vector2.zero,
				GlobalSingleton<GameDatabase>.Instance.prefabs.CardTooltipCollection,
				Style,
				tooltipDelay,
				(tt) => setTooltipValues(
					go,
					tt as CardTooltipCollection,
					carddata,
					abilities,
					energy,
					isEditor,
					fullZoom,
					positionHint,
					customTooltipFunc)
			);
			return true;
		}

		/// <summary>
		/// Computes the extents of the tooltip collection corresponding to the given card.
		/// </summary>
		/// <param name="carddata">The card data of the card to get the tooltips for.</param>
		/// <param name="abilities">The abilities of the card.</param>
		/// <param name="energy">The energy of the card.</param>
		/// <param name="isEditor">True if in the editor.</param>
		/// <param name="fullZoom">True if in zoom mode.</param>
		/// <param name="customTooltipFunc">If not null, a function that is called before
		/// default tooltip creation; if it returns true then default tooltip creation is
		/// skipped.</param>
		/// <param name="size">[out] The tooltip size measured in world coordinates.</param>
		/// <param name="anchoredHeight">[out] The anchor height used for the tooltips measured
		/// in world coordinates.</param>
		/// <param name="scale">[out] The scaling factor for the root tooltip.</param>
		/// <param name="spacing">[out] The spacing between sibling tooltips.</param>
		/// <returns>True on success, false on failure.</returns>
		public static bool ComputeExtents(
			CardData                carddata,
			SAbilities              abilities,
			int                     energy,
			bool                    isEditor,
			bool                    fullZoom,
			Func<CardTooltipCollection,bool> customTooltipFunc,
			out Vector2             size,
			out float               anchoredHeight,
			out float               scale,
			out float               spacing)
		{
			size = Vector2.zero;
			scale = 1f;
			anchoredHeight = 0f;
			spacing = 0f;

			if(!XDebug.Verify(SceneSingleton<TooltipManager<UITooltip>>.IsInstantiated)) {
				return false;
			}

			var t = SceneSingleton<TooltipManager<UITooltip>>.Instance.GetOrCreateCardTooltipCollectionTemplate();
			if(!XDebug.Verify(t != null)) {
				return false;
			}

			return t.computeExtents(
				carddata,
				abilities,
				energy,
				isEditor,
				fullZoom,
				customTooltipFunc,
				ref size,
				ref anchoredHeight,
				ref scale,
				ref spacing);
		}

		/// <summary>
		/// Refreshes the tooltip for the given card, if any.
		/// </summary>
		/// <param name="go">The game object for that is displaying the tooltips.</param>
		/// <param name="carddata">The card data of the card to get the tooltips for.</param>
		/// <param name="abilities">The abilities of the card.</param>
		/// <param name="energy">The energy of the card.</param>
		/// <param name="isEditor">True if in the editor.</param>
		/// <param name="fullZoom">True if in zoom mode.</param>
		/// <param name="positionHint">If not null, contains the absolute position of the tooltips in
		/// canvas coordinates, in addition to the height in that coordinate system that fits to
		/// the visible screen.</param>
		/// <param name="customTooltipFunc">If not null, a function that is called before
		/// default tooltip creation; if it returns true then default tooltip creation is
		/// skipped.</param>
		public static void Update(
			GameObject              go,
			CardData                carddata,
			SAbilities              abilities,
			int                     energy,
			bool                    isEditor,
			bool                    fullZoom,
			CardTooltipPosition     positionHint = null,
			Func<CardTooltipCollection,bool> customTooltipFunc = null)
		{
			// isEditor is passed as false here regardless of the argument, so a refresh only goes
			// ahead when revealed abilities have tooltips.
			if(!HasTooltips(go, carddata, abilities, energy, false, customTooltipFunc)) {
				return;
			}

			if(!XDebug.Verify(SceneSingleton<TooltipManager<UITooltip>>.IsInstantiated)) {
				return;
			}

			abilities = abilities.Clone();
			TooltipManager<UITooltip>.UpdateTooltip(
				go,
				Vector2.zero,
				Style,
				(tt) => setTooltipValues(
					go,
					tt as CardTooltipCollection,
					carddata,
					abilities,
					energy,
					isEditor,
					fullZoom,
					positionHint,
					customTooltipFunc)
			);
		}

		/// <summary>
		/// Sets a value on the tooltip.
		/// </summary>
		/// <param name="go">The game object whose tooltip is being updated.</param>
		/// <param name="tooltipCollection">The collection being updated.</param>
		/// <param name="carddata">The card data of the card to get the tooltips for.</param>
		/// <param name="abilities">The abilities of the card.</param>
		/// <param name="energy">The energy of the card.</param>
		/// <param name="isEditor">True if in the editor.</param>
		/// <param name="fullZoom">True if in zoom mode.</param>
		/// <param name="positionHint">If not null, contains the absolute position of the tooltips in
		/// canvas coordinates, in addition to the height in that coordinate system that fits to
		/// the visible screen.</param>
		/// <param name="customTooltipFunc">If not null, a function that is called before
		/// default tooltip creation; if it returns true then default tooltip creation is
		/// skipped.</param>
		/// <returns>True on succcess, false if the tooltip wasn't actually initialized due to
		/// no tooltips etc.</returns>
		private static bool setTooltipValues(
			GameObject              go,
			CardTooltipCollection   tooltipCollection,
			CardData                carddata,
			SAbilities              abilities,
			int                     energy,
			bool                    isEditor,
			bool                    fullZoom,
			CardTooltipPosition     positionHint,
			Func<CardTooltipCollection,bool> customTooltipFunc)
		{
			if(go == null || tooltipCollection == null) { return false; }

			return tooltipCollection.Init(
				go,
				carddata,
				abilities,
				energy,
				isEditor,
				fullZoom,
				positionHint,
				customTooltipFunc);
		}

		/// <summary>
		/// Hides the tooltip for the given game object, if any.
		/// </summary>
		/// <param name="go">The game object to hide the tooltip for.</param>
		public static void Hide(GameObject go)
		{
			TooltipManager<UITooltip>.HideTooltip(go);
		}

		/// <summary>
		/// Halts immediately all tooltip events erasing the tooltips completely.
		/// </summary>
		public static void HideAll()
		{
			TooltipManager<UITooltip>.HideAll(Style);
		}

		/// <summary>
		/// Returns true if the given game object is currently displaying the tooltip.
		/// </summary>
		/// <param name="go">The game object to check.</param>
		/// <returns>True if visible, false otherwise.</returns>
		public static bool IsTooltipVisible(GameObject go)
		{
			return TooltipManager<UITooltip>.IsTooltipVisible(go, Style);
		}

		/// <summary>
		/// Returns true if there are any tooltips to show for the given card, false otherwise.
		/// </summary>
		/// <param name="go">The game object for that is displaying the tooltips.</param>
		/// <param name="carddata">The card data of the card to get the tooltips for.</param>
		/// <param name="abilities">The abilities of the card.</param>
		/// <param name="energy">The energy of the card.</param>
		/// <param name="isEditor">True if in the editor.</param>
		/// <param name="customTooltipFunc">If not null, a function that is called before
		/// default tooltip creation; if it returns true then default tooltip creation is
		/// skipped.</param>
		/// <returns>True if there are any tooltips, false otherwise.</returns>
		public static bool HasTooltips(
			GameObject      go,
			CardData        carddata,
			SAbilities      abilities,
			int             energy,
			bool            isEditor,
			Func<CardTooltipCollection,bool> customTooltipFunc = null)
		{
			// The custom function is called with null here as a probe. With a real collection it
			// fills the panel in createTooltips. Such a function must handle a null argument.
			if(customTooltipFunc != null && customTooltipFunc(null)) {
				return true;
			}

			if(carddata.type == CardType.Wild) {
				return true;
			}

			// Get energy.
			if(carddata.HasEnergy && energy >= 0 && isRevealedToLocalPlayer(go)) {
				var energyAbilityData = MTSingleton<CardAbilityDatabase>.Instance.Energy;
				if(XDebug.Verify(energyAbilityData != null) &&
					!string.IsNullOrEmpty(energyAbilityData.tooltip) &&
					GlobalSingleton<ClientController>.Instance.GetShowAbilityTooltip(energyAbilityData.guid))
				{
					return true;
				}
			}

			// Add keywords for effects with null text
			HashSet<GUID> createdGuids = null;
			var visibleEffectFlags = getVisibleEffectFlags(carddata, abilities, isEditor);
			foreach(var keywordData in CardEffect.KeywordList) {
				int cachedValue = 0;
				if(GlobalSingleton<ClientController>.Instance.GetShowAbilityTooltip(keywordData.data.guid) &&
					hasKeyword(keywordData, carddata, abilities, visibleEffectFlags, ref cachedValue))
				{
					string[] tooltipAdditionValues = null;
					if(cachedValue != 0) {
						tooltipAdditionValues = new string[] { cachedValue.ToString() };
					}
					if(hasTooltip(ref createdGuids, CreateDummyAbility(keywordData.data, tooltipAdditionValues))) {
						return true;
					}
				}
			}

			// Add card text tooltips.
			foreach(var ability in abilities.GetAbilities(carddata)) {
				if(ability.ShouldShowAbilityTooltip &&
					(isEditor || Player.IsAbilityRevealedToLocalPlayer(ability)) &&
					GlobalSingleton<ClientController>.Instance.GetShowAbilityTooltip(ability.Data.guid))
				{
					// If the ability has a special card text tooltip, there is always a tooltip.
					if(ability.Data.CardTooltipGuid != GUID.Invalid) {
						return true;
					} else {
						if(hasTooltip(ref createdGuids, ability)) {
							return true;
						}
					}
				}
			}

			return false;
		}

		public bool Init(
			GameObject              cardobj,
			CardData                carddata,
			SAbilities              abilities,
			int                     energy,
			bool                    isEditor,
			bool                    fullZoom,
			CardTooltipPosition     positionHint,
			Func<CardTooltipCollection,bool> customTooltipFunc)
		{
			if(!XDebug.Verify(
				carddata != null && ScrollRect != null)) { return false; }

			// clear() also resets isEditor and hasGutter, so they are reassigned straight after.
			clear();

			this.cardobj           = cardobj;
			this.cardguid          = carddata.guid;
			this.isEditor          = isEditor;
			// hasGutter must be set before createTooltips, because every entry is initialised with
			// it. All entries then reserve the icon gutter if any one has an icon.
			this.hasGutter         = hasIcon(carddata, abilities, energy);
			this.fullZoom          = fullZoom;
			this.computeExtentsOnly = false;
			this.positionHint      = positionHint;

			createTooltips(carddata, abilities, energy, customTooltipFunc);
			positionTooltips();

			if(CanvasGroup != null) {
				// The panel takes input only in full zoom. Otherwise it must not block pointer
				// events on the card beneath.
				CanvasGroup.interactable = fullZoom;
				CanvasGroup.blocksRaycasts = fullZoom;
			}

			// An empty list means nothing was created. setTooltipValues reports this as false.
			return (tooltips != null && tooltips.Count > 0);
		}

		/// <summary>
		/// Helper to compute the extents of the collection without actually displaying
		/// anything.
		/// </summary>
		/// <param name="carddata">The card data of the card to get the tooltips for.</param>
		/// <param name="abilities">The abilities of the card.</param>
		/// <param name="energy">The energy of the card.</param>
		/// <param name="isEditor">True if in the editor.</param>
		/// <param name="fullZoom">True if in zoom mode.</param>
		/// <param name="customTooltipFunc">If not null, a function that is called before
		/// default tooltip creation; if it returns true then default tooltip creation is
		/// skipped.</param>
		/// <param name="tooltipSize">[out] The tooltip size measured in world coordinates.</param>
		/// <param name="anchoredHeight">[out] The anchor height used for the tooltips measured
		/// in world coordinates.</param>
		/// <param name="tooltipScaling">[out] The scaling factor for the root tooltip.</param>
		/// <param name="tooltipSpacing">[out] The spacing between sibling tooltips.</param>
		/// <returns>True on success, false on failure.</returns>
		private bool computeExtents(
			CardData                carddata,
			SAbilities              abilities,
			int                     energy,
			bool                    isEditor,
			bool                    fullZoom,
			Func<CardTooltipCollection,bool> customTooltipFunc,
			ref Vector2             tooltipSize,
			ref float               anchoredHeight,
			ref float               tooltipScaling,
			ref float               tooltipSpacing)
		{
			clear();

			// No card object exists when only measuring. isRevealedToLocalPlayer(null) counts as
			// revealed, so the energy entry is included.
			cardobj                = null;
			cardguid               = carddata.guid;
			this.isEditor          = isEditor;
			this.hasGutter         = hasIcon(carddata, abilities, energy);
			this.fullZoom          = fullZoom;
			// With computeExtentsOnly set, tooltip cards are still instantiated for their size,
			// but their card content is not initialised.
			this.computeExtentsOnly = true;

			createTooltips(carddata, abilities, energy, customTooltipFunc);
			positionTooltips();
			computeTooltipSizeAndScaling(
				ref tooltipSize,
				ref anchoredHeight,
				ref tooltipScaling,
				ref tooltipSpacing);

			return true;
		}

		/// <summary>
		/// Positions all the tooltips created for this card, if any.
		/// </summary>
		private void positionTooltips()
		{
			if(!XDebug.Verify(ScrollRect != null && ScrollRect.viewport != null && ScrollRect.content != null)) { return;}

			// The margins are the panel's size beyond the scroll content's width and the
			// viewport's height. They are recorded so the root can be resized to content plus
			// margins, here and in resize().
			margins = Vector2.zero;
			RectTransform rect = GetComponent<RectTransform>();
			Rect viewportRect = ScrollRect.viewport.rect;
			var contentRect = ScrollRect.content.rect;
			var width = ScrollRect.content.rect.width;
			if(rect != null) {
				margins.x = XMath.Max(rect.rect.width - width, 0.0f);
				margins.y = XMath.Max(rect.rect.height - viewportRect.height, 0.0f);
			}

			var first = true;
			var y = 0.0f;
			// Stacks entries top-down with Spacing between them but none before the first. Null
			// entries are skipped without adding any spacing.
			foreach(var tt in tooltips)	{
				if(tt != null) {
					// Heights are measured at the content width, so wrapping text determines each
					// entry's height.
					var h = tt.CalculateHeight(width);
					if(!first) {
						y += Spacing;
					}
					tt.SetPositionAndHeight(y, h);
					y += h;
					first = false;
				}
			}
			// Content is sized to the summed height. The root gets the same height plus its
			// vertical margin, so an empty list leaves just the margin.
			ScrollRect.content.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, y);

			if(rect != null) {
				rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, y + margins.y);
			}
		}

		public void Resize()
		{
			// Only one resize coroutine runs at a time. A new request replaces a pending one.
			MonoBehaviourUtil.SafeStartSingleCoroutine(this, ref resizeCoroutine, resize());
		}

		private IEnumerator resize()
		{
			// Wait till end of frame to make sure we get an update of UI rect
			yield return new WaitForEndOfFrame();

			var rect = GetComponent<RectTransform>();
			var contentRect = ScrollRect.content.rect;
			var rootRect = rect.rect;
			var pos = rect.localPosition;
			var sc = rect.localScale.x;
			// Exits when the content plus margins already matches the rect height, so layout
			// changes only run when something differs.
			if(XMath.Approximately(contentRect.height + margins.y, rect.rect.height)) {
				yield break;
			}

			float h = contentRect.height + margins.y;
			// Shrinking always fits. The top stays at anchorY because the centre moves down by
			// half the scaled height.
			if(h <= rect.rect.height) {
				rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, h);
				rect.localPosition = new Vector2(pos.x, anchorY - h * sc / 2);
			} else {
				Vector2 canvasSize;
				Vector2 canvasBottomCorner;
				float canvasLargestX;
				float canvasLargestY;
				// Growing is only attempted at scale 1 or more, since a panel scaled below 1 was
				// already fitted. The new height is capped by the distance from the current top
				// down to the canvas bottom, divided by the scale.
				if(rect.localScale.x >= 1.0f && SceneSingleton<TooltipManager<UITooltip>>.Instance.GetCanvasCoordinates(
					out canvasSize,
					out canvasBottomCorner,
					out canvasLargestX,
					out canvasLargestY))
				{
					// Cap size of tooltip
					var halfHeight = rootRect.height / 2;
					var top = pos.y + halfHeight;
					var maxTop = canvasBottomCorner.y;
					// Example: top at 300, canvas bottom at -400, scale 1. The limit is 700, so
					// the height cannot exceed 700.
					var limit = (top - maxTop) / sc;
					h = h < limit ? h : limit;
					rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, h);
					rect.localPosition = new Vector2(pos.x, anchorY - h * sc / 2);
				}
			}
		}

		#endregion
		#region METHODS - PRIVATE

		/// <summary>
		/// Creates all the necessary tooltips for this card.
		/// </summary>
		private void createTooltips(
			CardData                carddata,
			SAbilities              abilities,
			int                     energy,
			Func<CardTooltipCollection,bool> customTooltipFunc)
		{
			// The custom function runs first and may add its own entries. Default entries are
			// still created after it, and its return value is ignored here.
			if(customTooltipFunc != null) { customTooltipFunc(this);}

			var uiData = GlobalSingleton<GameDatabase>.Instance.uiData;

			List<GUID> additionGuids = null;

			// Wild.
			if(carddata.type == CardType.Wild) {
				// The title key combines the set, burn and rarity string keys after "WildCard".
				string cardWildTooltipKey = string.Format(
					"WildCard{0}{1}{2}",
					CardSetData.GetSetStringKey(carddata.set),
					carddata.burn.GetStringKey(),
					RarityData.GetStringKey(carddata.rarity));
				CreateTooltip(Localization.Get(cardWildTooltipKey), Localization.Get("WildCardTooltip"), null);
			}

			// If card's energy is 0 or more, add energy tooltip
			if(carddata.HasEnergy && energy >= 0 && isRevealedToLocalPlayer(cardobj)) {
				if(XDebug.Verify(
					TooltipPrefab != null && ScrollRect != null && ScrollRect.content != null))
				{
					var energyAbilityData = MTSingleton<CardAbilityDatabase>.Instance.Energy;
					if(XDebug.Verify(energyAbilityData != null) &&
						!string.IsNullOrEmpty(energyAbilityData.tooltip) &&
						GlobalSingleton<ClientController>.Instance.GetShowAbilityTooltip(energyAbilityData.guid))
					{
						CreateTooltip(
								Localization.Get("Energy"),
								Localization.GetFormatted("EnergyTooltip", energy),
								uiData.CreatureEnergyIcon);
					}
				}
			}

			// Add keywords for effects with null text
			var effectFlags = getVisibleEffectFlags(carddata, abilities, isEditor);
			// Shared across keywords and card text, so an ability named both as a keyword and in
			// card text gets one entry only.
			var createdGuids = new HashSet<GUID>();
			foreach(var keywordData in CardEffect.KeywordList) {
				if(GlobalSingleton<ClientController>.Instance.GetShowAbilityTooltip(keywordData.data.guid)) {
					int cachedValue = 0;
					if(hasKeyword(keywordData, carddata, abilities, effectFlags, ref cachedValue)) {
						string[] tooltipAdditionValues = null;
						if(cachedValue != 0) {
							tooltipAdditionValues = new string[] { cachedValue.ToString() };
						}
						createTooltip(createdGuids, CreateDummyAbility(keywordData.data, tooltipAdditionValues));
					}
				}
			}

			// Add card text tooltips.
			foreach(var ability in abilities.GetAbilities(carddata)) {
				if(ability.ShouldShowAbilityTooltip &&
					(isEditor || Player.IsAbilityRevealedToLocalPlayer(ability)) &&
					GlobalSingleton<ClientController>.Instance.GetShowAbilityTooltip(ability.Data.guid))
				{
					// If the ability has a special card text tooltip, remember it for a tooltip card.
					if(ability.Data.CardTooltipGuid != GUID.Invalid) {
						// Related cards are collected without duplicates and appended after all
						// text entries, so they always come last.
						XList.AddIfNotContains(
							XList.GetAndCreateIfNull(ref additionGuids),
							ability.Data.CardTooltipGuid);
					}
					// Add the card text tooltip.
					createTooltip(createdGuids, ability);
				}
			}

			// Add extra tooltip cards, if any.
			if(additionGuids != null) {
				foreach(var guid in additionGuids) {
					createTooltipCard(guid, carddata.set, carddata.IsVanity);
				}
			}
		}

		/// <summary>
		/// Returns true if the given ability would create a tooltip.
		/// </summary>
		/// <param name="createdGuids">[out] The guids of already added tooltip abilities of the
		/// same card.</param>
		/// <param name="ability">The ability to query.</param>
		/// <returns>True if there is a tooltip for this ability, false otherwise.</returns>
		private static bool hasTooltip(ref HashSet<GUID> createdGuids, SCardAbility ability)
		{
			if(XHashSet.NotNullAndContains(ref createdGuids, ability.Data.guid)) {
				return false;
			}
			// The guid is marked before checking its text, so an ability without tooltip text is
			// still not checked twice.
			XHashSet.GetOrCreate(ref createdGuids).Add(ability.Data.guid);

			if(!string.IsNullOrEmpty(ability.Data.tooltip)) {
				return true;
			}

			if(ability.Data.IsAwaken) {
				var awakenData = MTSingleton<CardAbilityDatabase>.Instance.Awaken;
				if(XDebug.Verify(awakenData != null) &&
					!XHashSet.NotNullAndContains(ref createdGuids, awakenData.guid))
				{
					XHashSet.GetOrCreate(ref createdGuids).Add(awakenData.guid);
					if(GlobalSingleton<ClientController>.Instance.GetShowAbilityTooltip(awakenData.guid) &&
						!string.IsNullOrEmpty(awakenData.tooltip))
					{
						return true;
					}
				}
			}

			// Look for any addition tooltips.
			if(ability.Data.tooltipAdditionGuids != null) {
				foreach(var tooltipGuid in ability.Data.tooltipAdditionGuids) {
					if(!XHashSet.NotNullAndContains(ref createdGuids, tooltipGuid.Guid) &&
						GlobalSingleton<ClientController>.Instance.GetShowAbilityTooltip(tooltipGuid.Guid))
					{
						if(MTSingleton<CardAbilityDatabase>.Instance.byguid.TryGetValue(tooltipGuid.Guid, out CardAbilityData additionalTooltipData)) {
							// The recursion can only go deeper for guids not yet counted, so
							// cyclic addition lists still end.
							if(hasTooltip(ref createdGuids, CreateDummyAbility(additionalTooltipData, tooltipGuid.Values))) {
								return true;
							}
						} else {
							XDebug.LogWarning(
								"In {0} [{1}], failed to find tooltipAddition guid {2}", ability.Data.name, ability.Data.guid, tooltipGuid.Guid);
						}
					}
				}
			}

			return false;
		}

		/// <summary>
		/// Creates a tooltip entry from the general CardTooltip template.
		/// </summary>
		/// <param name="title">The title string.</param>
		/// <param name="text">The main tooltip text string.</param>
		/// <param name="icon">The associated icon, if any.</param>
		public void CreateTooltip(string title, string text, Sprite icon = null)
		{
			var tooltipTXT = UnityEngine.Object.Instantiate<CardTooltip>(TooltipPrefab, ScrollRect.content, false);
			if(XDebug.Verify(tooltipTXT != null)) {
				tooltipTXT.Init(title, text, icon, hasGutter);
				tooltips.Add(tooltipTXT);
			}
		}

		/// <summary>
		/// Creates a tooltip entry based on the card text specific CardTooltip template.
		/// </summary>
		/// <param name="title">The title string.</param>
		/// <param name="text">The main tooltip text string.</param>
		/// <param name="icon">The associated icon, if any.</param>
		public void CreateCardTextTooltip(string title, string text, Sprite icon = null)
		{
			var tooltipTXT = UnityEngine.Object.Instantiate<CardTooltip>(TooltipCardTextPrefab, ScrollRect.content, false);
			if(XDebug.Verify(tooltipTXT != null)) {
				tooltipTXT.Init(title, text, icon, hasGutter);
				tooltips.Add(tooltipTXT);
			}
		}

		/// <summary>
		/// Creates a tooltip entry based on the card tags specific CardTooltip template.
		/// </summary>
		/// <param name="title">The title string.</param>
		/// <param name="text">The tags text string.</param>
		/// <param name="icon">The associated icon, if any.</param>
		public void CreateCardTagsTooltip(string title, string text, Sprite icon = null)
		{
			var tooltipTXT = UnityEngine.Object.Instantiate<CardTooltip>(TooltipCardTagsPrefab, ScrollRect.content, false);
			if(XDebug.Verify(tooltipTXT != null)) {
				tooltipTXT.Init(title, text, icon, hasGutter);
				tooltips.Add(tooltipTXT);
			}
		}

		/// <summary>
		/// Creates a tooltip entry based on the card modifiers specific CardTooltip template.
		/// </summary>
		/// <param name="title">The title string.</param>
		/// <param name="modifiers">The card modifiers to display.</param>
		public void CreateModifiersTooltip(string title, List<Util.STuple<string, GUID>> modifiers)
		{
			var tooltipTXT = UnityEngine.Object.Instantiate<CardTooltipModifiers>(TooltipCardModifiersPrefab, ScrollRect.content, false);
			if(XDebug.Verify(tooltipTXT != null)) {
				tooltipTXT.Init(this, title, modifiers);
				tooltips.Add(tooltipTXT);
			}
		}

		/// <summary>
		/// Creates a tooltip for the given card abilities.
		/// </summary>
		/// <param name="createdGuids">[in.out] Existing guids to avoid recreating tooltips for.</param>
		/// <param name="ability">The ability to create the tooltip for.</param>
		private void createTooltip(HashSet<GUID> createdGuids, SCardAbility ability)
		{
			// Prevent duplicated tooltips.
			if(!createdGuids.Contains(ability.Data.guid)) {
				createdGuids.Add(ability.Data.guid);
				createTooltip(ability);

				// Create an 'Awaken' tooltip if necessary.
				if(ability.Data.IsAwaken) {
					var awakenData = MTSingleton<CardAbilityDatabase>.Instance.Awaken;
					if(XDebug.Verify(awakenData != null)) {
						createdGuids.Add(awakenData.guid);
						if(GlobalSingleton<ClientController>.Instance.GetShowAbilityTooltip(awakenData.guid)) {
							createTooltip(CreateDummyAbility(awakenData, null));
						}
					}
				}

				// Add any addition tooltips, if any.
				if(ability.Data.tooltipAdditionGuids != null) {
					foreach(var tooltipGuid in ability.Data.tooltipAdditionGuids) {
						// Guids hidden by the client setting are still marked as created, so they
						// stay suppressed for the rest of this card.
						if(!createdGuids.Contains(tooltipGuid.Guid)) {
							createdGuids.Add(tooltipGuid.Guid);
							if(GlobalSingleton<ClientController>.Instance.GetShowAbilityTooltip(tooltipGuid.Guid)) {
								if(MTSingleton<CardAbilityDatabase>.Instance.byguid.TryGetValue(tooltipGuid.Guid, out CardAbilityData additionalTooltipData)) {
									// Addition abilities are created through the single-ability
									// overload, so their own awaken and addition lists are not
									// expanded.
									createTooltip(CreateDummyAbility(additionalTooltipData, tooltipGuid.Values));
								} else {
									XDebug.LogWarning(
										"In {0} [{1}], failed to find tooltipAddition guid {2}", ability.Data.name, ability.Data.guid, tooltipGuid.Guid);
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Creates a tooltip entry based on the card ability CardTooltip template.
		/// </summary>
		/// <param name="ability">The card ability to display.</param>
		private void createTooltip(SCardAbility ability)
		{
			// Card text only creates a tooltip if there is a tooltip.
			if(!string.IsNullOrEmpty(ability.Data.tooltip)) {
				if(!XDebug.Verify(
					TooltipPrefab != null && ScrollRect != null && ScrollRect.content != null))
				{
					return;
				}

				var tooltipTXT = UnityEngine.Object.Instantiate<CardTooltip>(TooltipPrefab, ScrollRect.content, false);
				if(!XDebug.Verify(tooltipTXT != null)) { return; }

				tooltipTXT.Init(ability, hasGutter);
				tooltips.Add(tooltipTXT);
			}
		}

		/// <summary>
		/// Creates a tooltip entry for a card specified by card guid.
		/// </summary>
		/// <param name="cardguid">The card guid.</param>
		/// <param name="cardSet">The card set used to pick the card variant.</param>
		/// <param name="isVanity">True if the vanity variant should be used.</param>
		private void createTooltipCard(GUID cardguid, CardSet cardSet, bool isVanity)
		{
			if(!XDebug.Verify(
				TooltipCardPrefab != null && ScrollRect != null && ScrollRect.content != null))
			{
				return;
			}

			// Maps the referenced card to the variant for the showing card's set and vanity state
			// before looking up its data.
			cardguid = MTSingleton<CardDatabase>.Instance.GetCardDataVariant(cardguid, cardSet, isVanity);
			var carddata = MTSingleton<CardDatabase>.Instance.GetCardData(cardguid);
			if(!XDebug.Verify(carddata != null)) { return; }

			var tooltipCard = UnityEngine.Object.Instantiate<CardTooltipCard>(TooltipCardPrefab, ScrollRect.content, false);
			if(XDebug.Verify(tooltipCard != null)) {
				if(!computeExtentsOnly) {
					tooltipCard.Init(carddata);
				}
				tooltips.Add(tooltipCard);
			}
		}

		/// <summary>
		/// Returns true if the given game object is revealed to the local player.
		/// </summary>
		/// <param name="go">The game object to check for; this object must have a Card component.</param>
		/// <returns>True if revealed, false otherwise.</returns>
		private static bool isRevealedToLocalPlayer(GameObject go)
		{
			// A missing object or Card component counts as revealed. Only a real card with
			// unrevealed stealth flags hides the energy entry.
			bool visibleToLocalPlayer = true;
			if(go != null) {
				var card = go.GetComponent<Card>();
				if(card != null) {
					visibleToLocalPlayer = Player.IsRevealedToLocalPlayer(
						card.RevealedStealthFlags);
				}
			}
			return visibleToLocalPlayer;
		}

		/// <summary>
		/// Returns true if there is any ability that should use a gutter for icon display.
		/// </summary>
		/// <param name="carddata">The card's data.</param>
		/// <param name="abilities">The card's abilities.</param>
		/// <param name="energy">The card's energy.</param>
		/// <returns>True if at least one tooltip is displayed, is enabled for display, and has an icon,
		/// false otherwise.</returns>
		private bool hasIcon(CardData carddata, SAbilities abilities, int energy)
		{
			// Get energy.
			if(carddata.HasEnergy && energy >= 0 && isRevealedToLocalPlayer(cardobj)) {
				var energyAbilityData = MTSingleton<CardAbilityDatabase>.Instance.Energy;
				if(XDebug.Verify(energyAbilityData != null) &&
					!string.IsNullOrEmpty(energyAbilityData.tooltip) &&
					CardAbilities.GetAbilityIcon(energyAbilityData, true) != null &&
					GlobalSingleton<ClientController>.Instance.GetShowAbilityTooltip(energyAbilityData.guid))
				{
					return true;
				}
			}

			// Keywords and icons.
			var effectFlags = getVisibleEffectFlags(carddata, abilities, isEditor);
			var createdGuids = new HashSet<GUID>();
			foreach(var keywordData in CardEffect.KeywordList) {
				int cachedValue = 0;
				if(GlobalSingleton<ClientController>.Instance.GetShowAbilityTooltip(keywordData.data.guid) &&
					hasKeyword(keywordData, carddata, abilities, effectFlags, ref cachedValue) &&
					CardAbilities.GetAbilityIcon(keywordData.data, true) != null)
				{
					return true;
				}
			}

			// Card text and icons.
			foreach(var ability in abilities.GetAbilities(carddata)) {
				// Unlike the other checks, this one ignores the per-ability show setting and the
				// presence of tooltip text. The gutter can therefore be reserved by an ability
				// that shows no entry.
				if(ability.ShouldShowAbilityTooltip &&
					(isEditor || Player.IsAbilityRevealedToLocalPlayer(ability)))
				{
					// Direct icons.
					if(CardAbilities.GetAbilityIcon(ability.Data, true) != null) {
						return true;
					}

					// Check for any additions.
					if(ability.Data.tooltipAdditionGuids != null) {
						// Iterate through any addition tooltips.
						foreach(var tooltipGuid in ability.Data.tooltipAdditionGuids) {
							if(MTSingleton<CardAbilityDatabase>.Instance.byguid.TryGetValue(tooltipGuid.Guid, out CardAbilityData additionalTooltipData)) {
								if(CardAbilities.GetAbilityIcon(additionalTooltipData, true) != null) {
									return true;
								}
							}
						}
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Returns the appropriate visible card effects flags.
		/// </summary>
		/// <param name="carddata">The card data to query.</param>
		/// <param name="abilities">The card abilities to query.</param>
		/// <param name="isEditor">If in the editor, abilities aren't filtered.</param>
		/// <returns>Appropriate flags, always non-null.</returns>
		private static CardEffectFlagSet getVisibleEffectFlags(
			CardData carddata,
			SAbilities abilities,
			bool isEditor)
		{
			if(isEditor) { return abilities.GetEffectFlags(carddata); }
			return CardAbilities.VisibleCardEffectFlags(abilities, carddata);
		}

		/// <summary>
		/// Returns true if there is a keyword tooltip for the given card.
		/// </summary>
		/// <param name="keywordData">The keyword data to check for.</param>
		/// <param name="carddata">The card data.</param>
		/// <param name="abilities">The card abilities.</param>
		/// <param name="visibleEffectFlags">The effect flags visible for the given abilities
		/// in the current mode.</param>
		/// <param name="cachedValue">[in,out] The cached value if any.</param>
		/// <returns>True if the keyword exists, false otherwise.</returns>
		private static bool hasKeyword(
			CardEffect.KeywordData keywordData,
			CardData carddata,
			SAbilities abilities,
			CardEffectFlagSet visibleEffectFlags,
			ref int cachedValue)
		{
			// Only the first effect of a keyword decides its flag and cache index. A keyword with
			// no effects would throw here.
			var flag = keywordData.data.effects[0].Effect.Flags;
			var cacheIndex = keywordData.data.effects[0].Effect.CacheIndex;

			// No tooltip, definitely not.
			if(flag == CardEffectFlagSet.None && cacheIndex == CardEffect.EffectCache.None) { return false; }

			// Look for flags.
			var orResult = (visibleEffectFlags & flag);
			// A nonzero cached value both reports the keyword and is passed out for display as its
			// value. A zero value falls back to the visible flags.
			if(cacheIndex != CardEffect.EffectCache.None) {
				cachedValue = abilities.GetCachedValue(carddata, cacheIndex);
				if(cachedValue != 0) { return true; }
			}
			return orResult.HasAnyFlags;
		}

		/// <summary>
		/// Creates a dummy SCardAbility from used for tooltip additions.
		/// </summary>
		/// <param name="abilityData">The ability data to use.</param>
		/// <param name="inputValues">The values to add.</param>
		/// <returns>An SCardAbility with the needed values.</returns>
		public static SCardAbility CreateDummyAbility(CardAbilityData abilityData, string[] inputValues)
		{
			AbilityValue[] values;
			if(inputValues != null) {
				values = new AbilityValue[inputValues.Length];
				for(int i = 0; i < inputValues.Length; ++i) {
					values[i] = new AbilityValue(inputValues[i]);
				}
			} else {
				// A null input gives an empty array rather than null, so the ability always has a
				// values array.
				values = new AbilityValue[0];
			}

			// Creates an instance to use for the tooltip.
			return new SCardAbility(abilityData, GUID.Invalid, null, SCardAbility.Flags.None, values, uint.MaxValue);
		}

		/// <summary>
		/// Call to change bias.
		/// </summary>
		/// <param name="bias">The new bias to use.</param>
		public override void SetBias(Vector3 bias)
		{
			// The incoming bias is ignored. The bias always comes from the card-relative
			// placement, which also applies scale and parent as side effects.
			Bias = getPositionRelativeToCard();
		}

		/// <summary>
		/// Positions and scales the tooltip relative to the card.
		/// </summary>
		/// <returns>The final position given.</returns>
		private Vector3 getPositionRelativeToCard()
		{
			if(!XDebug.Verify(SceneSingleton<TooltipManager<UITooltip>>.IsInstantiated && cardobj != null && transform != null)) {
				return Vector3.zero;
			}

			RectTransform rectTransform = transform.GetComponent<RectTransform>();
			if(!XDebug.Verify(rectTransform != null)) { return Vector3.zero; }

			if(positionHint != null) {
				// Setup the tooltip absolutely, based in canvas coordinates.
				if(positionHint.anchoredHeight > 0) {
					rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, positionHint.anchoredHeight);
					if(PageBreak != null && !fullZoom) {
						MonoBehaviourUtil.SetGameObjectActive(PageBreak, true);
					}
				}

				// The hint's scale and position are applied as given. No screen fitting is done in
				// this branch.
				rectTransform.localScale = new Vector3(positionHint.tooltipScale, positionHint.tooltipScale, positionHint.tooltipScale);

				// Correct for any anchor shift after the sizing operation above.
				rectTransform.localPosition = positionHint.tooltipPos;
				// Stores the top edge of the hinted panel: centre plus half the scaled rect
				// height. resize() measures from this value.
				this.anchorY = positionHint.tooltipPos.y + rectTransform.rect.height * positionHint.tooltipScale / 2;

				return positionHint.tooltipPos;
			}

			// Canvas size, as well as bottom left corner.
			if(!SceneSingleton<TooltipManager<UITooltip>>.Instance.GetCanvasCoordinates(
				out var canvasSize, out var canvasBottomCorner, out var canvasLargestX, out var canvasLargestY))
			{
				return Vector3.zero;
			}

			// Grab card corners and figure our what card is the left most card.
			var cardData = MTSingleton<CardDatabase>.Instance.GetCardData(cardguid);
			Transform cardTransform = null;

			// The assignment inside the condition both fetches and checks the card's transform.
			if(!XDebug.Verify(cardobj != null && cardData != null && (cardTransform = cardobj.transform)	!= null)) {
				return Vector3.zero;
			}

			CardPositioning.GetCardCorners(
				cardData,
				cardTransform.position,
				cardTransform.rotation,
				cardTransform.lossyScale,
				out var cardLeft,
				out var cardRight);

			// Determine the camera used, if the card is in the AboveOverlay layer then the canvas used will
			// have render mode overlay and need the AboveOverlayCamera, if not then it will be a separate canvas
			// and thus a separate camera, the overlay cameras are only necessary because of two UI cameras as well as a world camera sharing
			// the same single camera pipeline stack.
			Camera camera;
			// Both branches parent the panel under the above-overlay canvas content, but each uses
			// a different camera and layer. The parent must be set before worldToLocal, which
			// converts into the parent's rect.
			if(cardobj.layer == Layers.AboveOverlay) {
				camera = SceneSingleton<TooltipManager<UITooltip>>.Instance.AboveOverlayCamera;
				transform.SetParent(SceneSingleton<TooltipManager<UITooltip>>.Instance.AboveOverlayCanvasContent);
				SetLayerRecursively(Layers.AboveOverlay);
			} else {
				camera = SceneSingleton<TooltipManager<UITooltip>>.Instance.DefaultCamera;
				// Always use this overlay (same as UITooltip), as using the regular UICanvas
				// at certain rotations and positions blocks all input to card beneath cursor.
				transform.SetParent(SceneSingleton<TooltipManager<UITooltip>>.Instance.AboveOverlayCanvasContent);
				SetLayerRecursively(Layers.Default);
			}

			// Finally, convert the card corners. These are world coordinates so just convert them to screen
			// coordinates using the camera.
			cardRight = worldToLocal(camera, cardRight);
			cardLeft = worldToLocal(camera, cardLeft);

			// Avoid bogus results.
			var cardWidth = XMath.Max(cardRight.x - cardLeft.x, 0);
			var cardHeight = XMath.Max(cardRight.y - cardLeft.y, 0);

			// Cards projected 10 units or less across are treated as invalid, and the panel is
			// left at the origin.
			if(!XDebug.Verify(cardWidth > 10 && cardHeight > 10)) { return Vector3.zero; }

			// Use a bit more aggressive scaling for the top tooltip in full mode.
			float rootScaling = fullZoom ?
				GameDatabase.UiData.CardTooltipScalingFullZoom : 1f;

			// The scaled result values, adjusted for scaling.
			float tooltipWidth = rectTransform.rect.width * rootScaling;
			float tooltipHeight = rectTransform.rect.height * rootScaling;

			// Compute any scaling factors we need to adjust for, if necessary.
			Vector3 newPos = Vector3.zero;
			// Shrinks the whole panel uniformly so its scaled height fits the tallest canvas
			// extent. For example, a panel 1200 high with limit 900 gets scaling 0.75. If that
			// falls below the minimum scaling, the panel is clamped to the minimum instead. Its
			// anchored height is cut to canvasLargestY / minRootScaling so the scaled result still
			// fits, and the scroll rect shows the rest.
			if(tooltipHeight > canvasLargestY) {
				rootScaling *= canvasLargestY / tooltipHeight;
				float minRootScaling = fullZoom ? 1f : GameDatabase.UiData.CardTooltipMinScaling;
				if(rootScaling < minRootScaling) { // Now additionally cap it at minScaling and add a page break.
					// At minimum scaling 0.8 with canvasLargestY 900, the height becomes 1125.
					// Scaled by 0.8, that is exactly 900.
					rectTransform.SetSizeWithCurrentAnchors(
						RectTransform.Axis.Vertical, canvasLargestY / minRootScaling);
					if(PageBreak != null && !fullZoom) {
						MonoBehaviourUtil.SetGameObjectActive(PageBreak, true);
					}
					rootScaling = minRootScaling;
				}
				// Width and height are re-read from the rect because SetSizeWithCurrentAnchors
				// above may have changed the height.
				tooltipWidth = rectTransform.rect.width * rootScaling;
				tooltipHeight = rectTransform.rect.height * rootScaling;
			}

			// Finally, determine the x and y coordinates.
			rectTransform.localScale = new Vector3(rootScaling, rootScaling, rootScaling);

			// Set the vertical position.
			if(cardRight.y - tooltipHeight < canvasBottomCorner.y) {
				newPos.y = canvasBottomCorner.y + tooltipHeight / 2;
			} else if(cardRight.y > canvasSize.y) {
				newPos.y = canvasSize.y - tooltipHeight / 2;
			} else {
				newPos.y = cardRight.y - tooltipHeight / 2;
			}

			// Set the horizontal position.
			float spacing = fullZoom ?
				GameDatabase.UiData.CardTooltipSpacingFullZoom : GameDatabase.UiData.CardTooltipSpacing;
			// Prefers the right side of the card, then the left. Positions are centres, so half
			// the width is added past the spacing.
			if(cardRight.x + spacing + tooltipWidth <= canvasSize.x) {
				newPos.x = cardRight.x + spacing + tooltipWidth / 2;
			} else if(cardLeft.x - spacing - tooltipWidth >= canvasBottomCorner.x) {
				newPos.x = cardLeft.x - spacing - tooltipWidth / 2;
			} else {
				// If we're here, tooltip doesn't fit to either side.

				// Compute maximum extent left or right from card to final canvas bound.
				float extentLeft = (canvasSize.x - cardRight.x - spacing);
				float extentRight = (cardLeft.x - canvasBottomCorner.x - spacing);
				// Example: a 400 wide panel with 300 free on the larger side gets scaling 0.75.
				// With only 100 free it is held at 0.5, so it may overlap the card or run off the
				// canvas.
				float computedRootScaling = XMath.Max(extentLeft, extentRight) / tooltipWidth;
				computedRootScaling = XMath.Max(computedRootScaling, 0.5f);
				tooltipWidth = rectTransform.rect.width * computedRootScaling;
				tooltipHeight = rectTransform.rect.height * computedRootScaling;
				rectTransform.localScale = new Vector3(computedRootScaling, computedRootScaling, computedRootScaling);

				// Recompute vertical position.
				if(cardRight.y - tooltipHeight < canvasBottomCorner.y) {
					newPos.y = canvasBottomCorner.y + tooltipHeight / 2;
				} else if(cardRight.y > canvasSize.y) {
					newPos.y = canvasSize.y - tooltipHeight / 2;
				} else {
					newPos.y = cardRight.y - tooltipHeight / 2;
				}

				// Recompute horizontal position.
				if(extentLeft >= extentRight) {
					newPos.x = cardRight.x + spacing + tooltipWidth / 2;
				} else {
					newPos.x = cardLeft.x - spacing - tooltipWidth / 2;
				}
			}

			rectTransform.localPosition = newPos;
			// anchorY records the panel's top edge in parent space. resize() later keeps this top
			// fixed while it shrinks or grows the height.
			this.anchorY = newPos.y + tooltipHeight / 2;

			return newPos;
		}

		/// <summary>
		/// Computes the various tooltip-specific sizes and scaling factors for the given tooltip.
		/// </summary>
		/// <param name="tooltipSize">[out] The tooltip size in the final render coordinate system.</param>
		/// <param name="anchoredHeight">[out] The height as anchored currently and the preferred
		/// anchored height in the render coordinate system.</param>
		/// <param name="scalingFactor">[out] The overall scaling factor of the tooltip.</param>
		/// <param name="spacing">[out] The overall spacing to use between tooltips.</param>
		private void computeTooltipSizeAndScaling(
			ref Vector2 tooltipSize,
			ref float anchoredHeight,
			ref float scalingFactor,
			ref float spacing)
		{
			Vector2 canvasSize;
			Vector2 canvasBottomCorner;
			float canvasLargestX = 0f;
			float canvasLargestY = 0f;
			if(!XDebug.Verify(
				SceneSingleton<TooltipManager<UITooltip>>.IsInstantiated &&
				SceneSingleton<TooltipManager<UITooltip>>.Instance.GetCanvasCoordinates(
					out canvasSize,
					out canvasBottomCorner,
					out canvasLargestX,
					out canvasLargestY)))
			{
				return;
			}

			var rectTransform = GetComponent<RectTransform>();
			if(!XDebug.Verify(rectTransform != null)) { return; }

			// Zero means the height was not capped. A caller passing this on as a
			// CardTooltipPosition hint then skips the resize and page break in
			// getPositionRelativeToCard.
			anchoredHeight = 0;
			scalingFactor = fullZoom ?
				GameDatabase.UiData.CardTooltipScalingFullZoom : 1f;

			tooltipSize.x = rectTransform.rect.width * scalingFactor;
			tooltipSize.y = rectTransform.rect.height * scalingFactor;

			// Compute any scaling factors we need to adjust for, if necessary.
			if(tooltipSize.y > canvasLargestY) {
				scalingFactor *= canvasLargestY / tooltipSize.y;
				float minScaling = fullZoom ? 1f : GameDatabase.UiData.CardTooltipMinScaling;
				if(scalingFactor < minScaling) {
					// Resizes this shared template, so later measurements start from the capped
					// height. Each call rebuilds it through positionTooltips first.
					anchoredHeight = canvasLargestY / minScaling;
					rectTransform.SetSizeWithCurrentAnchors(
						RectTransform.Axis.Vertical, anchoredHeight);
					scalingFactor = minScaling;
				}
				tooltipSize.x = rectTransform.rect.width * scalingFactor;
				tooltipSize.y = rectTransform.rect.height * scalingFactor;
			}

			spacing = fullZoom ?
				GameDatabase.UiData.CardTooltipSpacingFullZoom : GameDatabase.UiData.CardTooltipSpacing;
		}

		/// <summary>
		/// Converts given world point to be in the coordinate space of the entire canvas
		/// (but not relative to any sub-components thereof).
		/// </summary>
		/// <param name="camera">The camera to convert into.</param>
		/// <param name="world">The world point to convert.</param>
		/// <returns>A canvas coordinate that makes the point appear to be at exactly the same
		/// place on the canvas as world coordinate point does on the screen.</returns>
		private Vector2 worldToLocal(Camera camera, Vector3 world)
		{
			if(!XDebug.Verify(
				camera != null && transform != null && transform.parent != null)) { return Vector3.zero; }

			RectTransform rect = transform.parent.GetComponent<RectTransform>();
			if(!XDebug.Verify(rect != null)) { return Vector3.zero; }

			Vector2 local;
			// The world point goes to screen space first and then into the parent rect. The same
			// camera is used for both steps, so the point lands where the card appears.
			Vector3 screenCoordinate = camera.WorldToScreenPoint(world);
			RectTransformUtility.ScreenPointToLocalPointInRectangle(rect, screenCoordinate, camera, out local);
			return local;
		}

		/// <summary>
		/// Clears all current tooltips.
		/// </summary>
		private void clear()
		{
			isEditor = false;
			hasGutter = false;

			if(tooltips != null) {
				foreach(var tooltip in tooltips) {
					// Entries are destroyed before the list is cleared, so a reused collection
					// never keeps old children under the scroll content.
					tooltip.Destroy();
				}
				tooltips.Clear();
			}

			if(PageBreak != null) {
				// The page break is hidden on every rebuild and only shown again when placement
				// has to cap the height.
				MonoBehaviourUtil.SetGameObjectActive(PageBreak, false);
			}
		}

		/// <summary>
		/// Called by XLocalization when strings are updated.
		/// </summary>
		public void RefreshText()
		{

		}

		public void SetLayerRecursively(int layer)
		{
			CcgUtil.SetLayerRecursively(gameObject, layer);
		}

		#endregion
	}

	#endregion
}
