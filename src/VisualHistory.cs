/*
 * Keeps a horizontally scrolling strip of tiles, one per recorded game action, and shows a tooltip
 * of rendered cards when a tile is hovered or clicked. Tiles come from AddTile, which filters live
 * actions by type and picks an icon, from AddCustomTile, or from Populate, which replays a stored
 * history and checks each action's pre and post checksums. Pointer events go through
 * showCardTooltip and hideCardTooltip, which track mouseOverTile and drive one tooltip panel built
 * by buildTooltip. Each card in that panel is set up in setCard and copied into a texture by
 * renderCard one frame later. getActionResults compares a tile's game state with its resulting
 * game to pick an outcome icon or a signed health or durability text. Update resizes the strip
 * after screen size changes and turns tiles on or off by whether they overlap the visible part of
 * the scroll view.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.UI;

using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
  /// <summary>
  /// Scene singleton that owns the tile list, the current tooltip panel and the coroutines that
  /// delay, render and auto-scroll them.
  /// </summary>
  public class VisualHistory : SceneSingleton<VisualHistory>
  {
    #region Public

    /// <summary>
    /// Padding at each end of the content; an empty strip is 2 * TileMargin wide, so 16 with the
    /// defaults.
    /// </summary>
    public float TileMargin = 8.0f;
    public float TileWidth = 40.0f;
    /// <summary>
    /// Horizontal pitch per tile: tile centres sit at TileMargin + (i + 0.5) * TileGridWidth.
    /// isInView also uses this value as the tile's width.
    /// </summary>
    public float TileGridWidth = 41.0f;
    /// <summary>
    /// Gap left of the back player's mana bar, scaled to a 1600 px wide reference screen in
    /// recalculateDimensions.
    /// </summary>
    public float SpacingLeft = 120.0f;

    /// <summary>
    /// Seconds scrollToEnd waits after the pointer leaves a tile before starting the auto-scroll.
    /// </summary>
    public float ScrollToEndDelay = 1.0f;
    /// <summary>
    /// Scroll speed per tile of remaining distance; scrollToEnd multiplies it by the number of tile
    /// widths still left to scroll.
    /// </summary>
    public float AutoScrollVelocity = 300.0f;

    /// <summary>
    /// Fraction of the safe area width a tooltip may take before scaleToFit shrinks it.
    /// </summary>
    public float TooltipMargin = 0.9f;
    /// <summary>
    /// Hover delay in seconds before a tooltip is built; a click skips it.
    /// </summary>
    public float TooltipDelay = 0.3f;

    public Canvas Canvas;
    public VisualHistoryTile TilePrefab;
    public XScrollRect ScrollRect;
    /// <summary>
    /// AllyBar and EnemyBar are chosen per tile from the relation between player 0 and the acting
    /// player.
    /// </summary>
    public Sprite AllyBar;
    public Sprite EnemyBar;
    public Sprite IconBurn;
    public Sprite IconPlay;
    public Sprite IconAttack;
    public Sprite IconActivate;
    public Sprite IconMove;
    public Sprite IconOther;
    /// <summary>
    /// Label shows the hovered tile's text, and LerpText is the toggle that fades that text in and
    /// out.
    /// </summary>
    public Text Label;
    public LerpToggleBase LerpText;

    public Transform TooltipContainer;
    public LerpToggleBase TooltipPanelLerpPrefab;
    public VisualHistoryCard CardPrefab;
    public VisualHistoryCard PathCardPrefab;
    public VisualHistoryArrow ArrowPrefab;
    public VisualHistoryPortrait PortraitPrefab;

    /// <summary>
    /// Sprites from here down are used inside tooltips, for arrows and outcome icons; the Icon*
    /// sprites above are used on the tiles themselves.
    /// </summary>
    public Sprite Arrow1;
    public Sprite Arrow2;
    public Sprite BurnIcon;
    public Sprite AttackIcon;
    public Sprite MoveIcon;
    public Sprite ActivateIcon;
    public Sprite EnergyActivateIcon;
    public Sprite CastIcon;
    public Sprite DeathIcon;
    public Sprite BounceIcon;
    public Sprite TransformIcon;
    public Sprite BanishIcon;
    public Sprite ReanimateIcon;

    /// <summary>
    /// Set in Start from a parent SafeAreaFitter, or null when there is none. While it is null,
    /// scaleToFit does nothing and recalculateDimensions keeps failing.
    /// </summary>
    public RectTransform SafeArea { get; set; }

    #endregion

    #region Lifecycle

    /// <summary>
    /// Wires scroll and drag callbacks. If the tile prefab or the scroll content is missing, it
    /// returns before any listener is added.
    /// </summary>
    void Start()
    {
      if (!XDebug.Verify(TilePrefab != null))
      {
        return;
      }

      if (!XDebug.Verify(ScrollRect != null && ScrollRect.content != null))
      {
        return;
      }

      // Every scroll change re-runs the visibility pass over all tiles.
      ScrollRect.onValueChanged.AddListener(onScroll);

      // Starting a drag hides the tooltip and sets dragging, which makes OnPointerEnter ignore
      // tiles until the drag ends.
      ScrollRect.OnBeginDragHandler = onBeginDrag;
      ScrollRect.OnEndDragHandler = onEndDrag;

      InputNormalizer.Normalize(ScrollRect);

      var safeAreaFitter = GetComponentInParent<SafeAreaFitter>();
      SafeArea = safeAreaFitter != null ? safeAreaFitter.SafeRect : null;
    }

    #endregion

    /// <summary>
    /// Destroys every tile and puts the strip back to its empty width. It is used when a Populate
    /// replay fails partway.
    /// </summary>
    void Clear()
    {
      foreach (VisualHistoryTile tile in tiles)
      {
        if (tile != null)
        {
          Destroy(tile.gameObject);
        }
      }
      tiles.Clear();
      if (ScrollRect != null && ScrollRect.content != null)
      {
        ScrollRect.content.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, TileMargin * 2.0f);
      }

      // A zero size never matches the real screen, so the next Update goes through the resize path
      // again.
      oldScreen = Vector2.zero;

      mouseOverTile = null;
      // This also stops any pending tooltip build, card render and scale coroutine. The handle is
      // nulled because hideCardTooltip only starts a new auto-scroll when scrollToEndCoroutine is
      // null.
      StopAllCoroutines();
      scrollToEndCoroutine = null;
      zoomLocked = false;
    }

    /// <summary>
    /// Hides any card tooltip registered with this object as owner before the singleton tears down.
    /// </summary>
    public override void OnDestroy()
    {
      CardTooltipController.Hide(this, lerp: true);
      base.OnDestroy();
    }

    /// <summary>
    /// Maps a live action to its tile icon. Types in the early-return group, and any type not
    /// listed, add no tile. Only activate actions get an actor here; every other action passes a
    /// null actor. The tile is told to simulate the action later.
    /// </summary>
    public void AddTile(SGame sgame, DBID accountId, GameAction action)
    {
      if (!XDebug.Verify(TilePrefab != null && ScrollRect != null && ScrollRect.content != null))
      {
        return;
      }

      // The index is passed on as it is; it is not checked here.
      int playerIdx = sgame.GetPlayer(accountId);
      Sprite icon = null;
      ISEntity sactor = null;

      switch (action.type)
      {
        case GameAction.Type.Burn:
          // If a sprite is not assigned, Verify fails and the tile is still added, with a null
          // icon.
          if (XDebug.Verify(IconBurn != null))
          {
            icon = IconBurn;
          }
          break;

        case GameAction.Type.CastSpell: // instant-cast
        case GameAction.Type.CastArtifact:
        case GameAction.Type.Summon:
        case GameAction.Type.EnchantLane:
        case GameAction.Type.CastSpellOutOfTurn:
        case GameAction.Type.CastArtifactOutOfTurn:
        case GameAction.Type.SummonOutOfTurn:
        case GameAction.Type.EnchantLaneOutOfTurn:
          if (XDebug.Verify(IconPlay != null))
          {
            icon = IconPlay;
          }
          break;

        case GameAction.Type.Attack:
          if (XDebug.Verify(IconAttack != null))
          {
            icon = IconAttack;
          }
          break;

        case GameAction.Type.ActivateAbility:
        case GameAction.Type.ActivateTriggeredAbility:
          if (XDebug.Verify(IconActivate != null))
          {
            icon = IconActivate;
            // The actor is taken from the current phase state, by its IID. If that entity is no
            // longer in the game, a source is built from the state instead.
            var activateState = sgame.CurrentPhaseState as ActivateTargetedAbilityPhaseState;
            if (activateState != null)
            {
              sactor = sgame.GetEntity(activateState.actorIID);
              sactor = sactor ?? activateState.BuildUntypedSource();
            }
          }
          break;

        case GameAction.Type.Move:
          if (XDebug.Verify(IconMove != null))
          {
            icon = IconMove;
          }
          break;
        case GameAction.Type.SwapMove:
          if (XDebug.Verify(IconMove != null))
          {
            icon = IconMove;
          }
          break;

        case GameAction.Type.Pillage:
        case GameAction.Type.DivinationChoice:
        case GameAction.Type.ShuffleHandCardsIntoLibrary:
        case GameAction.Type.Discard:
        case GameAction.Type.DiscardEffect:
        case GameAction.Type.EndTurn:
        case GameAction.Type.Concede:
        case GameAction.Type.Retry:
        case GameAction.Type.ForceDecision:
        case GameAction.Type.NoActionOutOfTurn: // not actually available for client use
          return;
        default:
          return;
      }

      addTileInternal(sgame, sactor, playerIdx, icon, action, true);
    }

    /// <summary>
    /// The caller supplies the actor, player and icon. The action is not simulated, so setCard
    /// shows the cloned game as it is.
    /// </summary>
    public void AddCustomTile(SGame sgame, ISEntity sactor, int playerIdx, Sprite icon, GameAction action) => addTileInternal(sgame, sactor, playerIdx, icon, action, false);

    /// <summary>
    /// Creates the tile under the scroll content. If tile.Init accepts it, the tile is placed in
    /// the next grid slot, the content is widened and a visibility refresh is queued.
    /// </summary>
    void addTileInternal(SGame sgame, ISEntity sactor, int playerIdx, Sprite icon, GameAction action, bool simulateAction)
    {
      VisualHistoryTile tile = Instantiate(TilePrefab, ScrollRect.content);
      // Friendly or hostile is judged from player index 0 toward the player who performed the
      // action.
      Sprite barSprite = GameController.Instance.GetRelation(0, action.actor.PlayerIdx).IsRelationFriendly() ? AllyBar : EnemyBar;
      XDebug.Verify(barSprite != null);

      // Init may reject the action. The tile object is then destroyed and nothing is appended, so
      // slot positions stay contiguous.
      if (!tile.Init(this, sgame, sactor, playerIdx, barSprite, icon, action, simulateAction))
      {
        Destroy(tile.gameObject);
        return;
      }

      // Example with the defaults: the third tile (Count 2) is centred at 8 + 2.5 * 41 = 110.5.
      tile.SetPosition(TileMargin + (tiles.Count + 0.5f) * TileGridWidth);
      tiles.Add(tile);

      // Example: three tiles give a content width of 16 + 3 * 41 = 139.
      ScrollRect.content.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, TileMargin * 2.0f + tiles.Count * TileGridWidth);

      // Jumps to the newest tile only when nothing is hovered, so a tile under the pointer does
      // not slide away.
      if (mouseOverTile == null)
      {
        ScrollRect.horizontalNormalizedPosition = 1.0f;
      }

      // Tile visibility is recomputed in the next Update rather than right away.
      refreshRequired = true;
    }

    void setPortrait(VisualHistoryPortrait vportrait, SPlayer splayer)
    {
      if (!XDebug.Verify(vportrait != null && vportrait.Portrait != null && splayer != null && splayer.SetupData != null))
      {
        return;
      }

      Texture2D tex = CardUtil.LoadTexture(splayer.SetupData.portrait);
      if (XDebug.Verify(tex != null))
      {
        vportrait.Portrait.texture = tex;
      }
    }

    /// <summary>
    /// Cards flagged UsePathCard get a path card, which is built without card data; Init supplies
    /// that afterwards.
    /// </summary>
    BaseCard instantiateCard(CardData cardData)
    {
      if (cardData.UsePathCard)
      {
        return PathCard.Instantiate();
      }
      return Card.Instantiate(cardData);
    }

    /// <summary>
    /// Makes a display-only card for one entity and queues its render into vcard. The card comes
    /// from the entity's SCard, or from a temporary one with IID.Invalid built from its CardData.
    /// When usePost is set, the SCard from a cloned game, with the tile's action applied if the
    /// tile simulates actions, is used instead.
    /// </summary>
    void setCard(Transform panel, VisualHistoryCard vcard, VisualHistoryTile tile, ISEntity source, bool usePost)
    {
      if (!XDebug.Verify(vcard != null && vcard.Image != null))
      {
        return;
      }

      SCard scard = source.SCard;
      if (!XDebug.Verify(source != null))
      {
        return;
      }

      if (scard == null)
      {
        if (!XDebug.Verify(source.CardData != null))
        {
          return;
        }

        scard = new SCard(tile.SGame, IID.Invalid, source.CardData.guid, source.GetPlayerIdx(tile.SGame), source.Zone,
          CardFlags.None, false, false);
      }

      // The image stays hidden until renderCard swaps in the rendered face, so nothing stale shows
      // meanwhile.
      vcard.Image.enabled = false;

      // The clone keeps tile.SGame itself unchanged by the simulated action.
      SGame postGame = tile.SGame.Clone(true, false);
      if (tile.SimulateAction)
      {
        GameSimulator.ApplyAction(postGame, tile.PlayerIdx, tile.Action);
      }
      ISEntity postEntity = postGame.GetEntity(source.Iid);
      uint allPlayersRevealed = tile.SGame.AllPlayersRevealedFlags;
      // Starts as the all-players flags and is replaced by the post card's stealth flags when the
      // entity still has a card after the action.
      uint postRevealedStealth = allPlayersRevealed;
      // If the entity is gone after the action, for example destroyed, the pre-action card stays
      // in use even when usePost is set.
      if (postEntity != null && postEntity.HasCard && postEntity.SCard != null)
      {
        postRevealedStealth = postEntity.SCard.revealedStealth;
        // Use the post copy of SCard by default (the pre-validation may not be needed during repopulate or replay really)
        // You can instead set false to usePost param to use the pre copy
        if (usePost)
        {
          scard = postEntity.SCard;
        }
      }

      CardData cardData = scard.CardData;
      BaseCard card = instantiateCard(cardData);
      if (!XDebug.Verify(card != null))
      {
        return;
      }

      card.transform.SetParent(vcard.transform);
      card.Init(IID.Invalid, cardData, scard.GetPlayerIdx(scard.SGame), scard.Flags);
      Card c = card as Card;
      if (c != null)
      {
        c.SetReveal(allPlayersRevealed, postRevealedStealth, false, source);
        c.BurnState = scard.BurnState;
      }
      card.CardFlags = scard.Flags;
      card.OverwriteAbilities(scard);
      card.Setup(scard);
      card.SetDisplayOnly(scard);
      card.SetPrestigeShowText(BaseCard.PrestigeShowTextOption.Show);
      // The face stays disabled until renderCard enables it for the imposter capture.
      card.IsFaceDisabled = true;
      card.UpdateFaceActive();

      if (c != null)
      {
        // Attack, health and durability are copied from source, the pre-action entity, so these
        // numbers are the pre-action values even when usePost picked the post card.
        switch (source.ActionTargetType)
        {
          case ActionTarget.Type.Creature:
            var screature = source as SCreature;
            if (XDebug.Verify(screature != null))
            {
              c.Attack = screature.Attack;
              c.SetHealth(screature.CurHealth, screature.MaxHealth);
            }

            break;
          case ActionTarget.Type.PlayerModifier:
            var smod = source as SPlayerModifier;
            if (XDebug.Verify(smod != null))
            {
              c.SetDurability(smod.Durability);
            }

            break;
        }
      }

      StartCoroutine(renderCard(panel, vcard, card));
    }

    /// <summary>
    /// Waits until the end of the frame, then copies the card's screen-space face imposter texture
    /// into vcard.Image and deactivates the card object.
    /// </summary>
    IEnumerator renderCard(Transform panel, VisualHistoryCard vcard, BaseCard card)
    {
      if (!XDebug.Verify(vcard != null && vcard.Image != null && card != null && card.FaceImposter != null))
      {
        yield break;
      }

      yield return new WaitForEndOfFrame();

      // Stops if the tooltip was closed or replaced during the wait, or the card was destroyed, so
      // no texture lands on a panel that is going away.
      if (currentTooltipPanel == null || currentTooltipPanel.transform != panel || card == null || card.gameObject == null)
      {
        yield break;
      }

      card.IsFaceDisabled = false;
      card.EnableFaceImposter(true, BaseCard.ImposterRenderMode.ScreenSpace);
      if (XDebug.Verify(card.FaceImposter != null && card.FaceImposter.material != null && card.FaceImposter.material.mainTexture != null))
      {
        // Destroys the image's previous texture before assigning the new one.
        if (vcard.Image.texture != null)
        {
          Destroy(vcard.Image.texture);
        }
        vcard.Image.enabled = true;
        vcard.Image.texture = card.FaceImposter.material.mainTexture;

        // Since the Card is being reused, we want to reset its appearance, not just destroy it, for memory purposes
        card.gameObject.SetActive(false);
      }
    }

    /// <summary>
    /// HideAll can call back into HideTooltip. recursionGuard makes that nested call return at
    /// once, and the finally block clears the guard even if HideAll throws.
    /// </summary>
    void hideOthers()
    {
      if (recursionGuard)
      {
        return;
      }
      try
      {
        recursionGuard = true;
        // Some hacky code to mitigate the 3D face cards from being left behind during transitions.  Ideally, we'd manage this in a better way.
        CardTooltipController.HideAll();
      }
      finally
      {
        recursionGuard = false;
      }
    }

    /// <summary>
    /// With show set and a tile given, it hides other card tooltips, fades the current panel and
    /// starts a delayed build. With show cleared, it cancels any pending build and hides the panel.
    /// Show with a null tile does nothing.
    /// </summary>
    void ShowCardTooltip(VisualHistoryTile tile, bool show, bool delay = true, bool lerp = true)
    {
      if (show && tile != null)
      {
        hideOthers();
        hideCurrentTooltipPanel(delay);
        // The pending build is kept in showTooltipCoroutine so the hide path can stop it before it
        // runs.
        this.SafeStartSingleCoroutine(ref showTooltipCoroutine, showCardTooltip(tile, delay ? TooltipDelay : 0.0f, lerp));
      }
      else if (!show)
      {
        this.SafeStopCoroutine(ref showTooltipCoroutine);
        hideCurrentTooltipPanel(delay);
      }
    }

    /// <summary>
    /// After the optional delay, builds the panel, stores it as currentTooltipPanel and toggles it
    /// on. With lerp off, it snaps straight to its final state.
    /// </summary>
    IEnumerator showCardTooltip(VisualHistoryTile tile, float delay, bool lerp)
    {
      if (delay > 0)
      {
        yield return new WaitForSeconds(delay);
      }

      currentTooltipPanel = buildTooltip(tile);
      if (XDebug.Verify(currentTooltipPanel != null))
      {
        currentTooltipPanel.IsOn = true;
        if (!lerp)
        {
          currentTooltipPanel.Snap();
        }
      }
    }

    /// <summary>
    /// Detaches the current panel before fading it, so a new panel can take its place while the old
    /// one fades out and is destroyed on completion. It also releases the zoom lock.
    /// </summary>
    void hideCurrentTooltipPanel(bool delay)
    {
      if (currentTooltipPanel == null)
      {
        return;
      }

      zoomLocked = false;

      LerpToggleBase panel = currentTooltipPanel;
      currentTooltipPanel = null;
      // Earlier completion callbacks are dropped, so the destroy callback is the only one that
      // runs.
      panel.ClearOnLerpComplete();
      panel.SetIsOnWithComplete(false, (s, a) => onFadeOut(panel.gameObject));
      if (!delay)
      {
        // Without a delay, the fade completes at once, which also runs the destroy callback.
        panel.Snap();
      }
    }

    /// <summary>
    /// Fills a new panel with cards, portraits and arrows according to the tile's action type.
    /// Types with no case, such as EndTurn, add nothing, so the panel is destroyed and null is
    /// returned.
    /// </summary>
    LerpToggleBase buildTooltip(VisualHistoryTile tile)
    {
      if (!XDebug.Verify(TooltipContainer != null && TooltipPanelLerpPrefab != null && CardPrefab != null && tile != null && tile.Actor != null))
      {
        return null;
      }

      LerpToggleBase panel = Instantiate(TooltipPanelLerpPrefab, TooltipContainer);
      if (!XDebug.Verify(panel != null))
      {
        return null;
      }

      switch (tile.Action.type)
      {
        case GameAction.Type.Burn:
        {
          XDebug.Verify(BurnIcon != null);
          createTooltipCard(panel.transform, tile, tile.Actor, false, BurnIcon);
          break;
        }

        // This is the only group passed usePost true, so permanents appear as they are after being
        // played.
        case GameAction.Type.CastArtifact:
        case GameAction.Type.Summon:
        case GameAction.Type.EnchantLane:
        case GameAction.Type.CastArtifactOutOfTurn:
        case GameAction.Type.SummonOutOfTurn:
        case GameAction.Type.EnchantLaneOutOfTurn:
        {
          createTooltipCard(panel.transform, tile, tile.Actor, true);

          break;
        }

        case GameAction.Type.Move:
        {
          createTooltipCard(panel.transform, tile, tile.Actor, false, MoveIcon);
          break;
        }

        // Shows the actor, a move arrow and then the swap target, both as pre-action cards.
        case GameAction.Type.SwapMove:
        {
            createTooltipCard(panel.transform, tile, tile.Actor, false);

          createArrowIcon(panel.transform, Arrow2, MoveIcon);

            createTooltipCard(panel.transform, tile, tile.Target, false);

          break;
        }
        // A target is optional. Without one, only the spell or actor card is shown, with no arrow.
        case GameAction.Type.CastSpell:
        case GameAction.Type.Pillage:
        case GameAction.Type.CastSpellOutOfTurn:
        {
          createTooltipCard(panel.transform, tile, tile.Actor, false);
          ISEntity spellTarget = tile.GetSpellTarget();
          if (spellTarget != null)
          {
            createArrowIcon(panel.transform, Arrow1, CastIcon);

            Sprite icon;
            string text;
            getActionResults(tile, spellTarget, out icon, out text);
            createTooltipCard(panel.transform, tile, spellTarget, false, icon, text);
          }

          break;
        }

        // With defenders, each card carries its own outcome, for example a defender going from 5
        // to 2 health shows "-3". With no defenders, the attacker is shown alone with the attack
        // icon.
        case GameAction.Type.Attack:
        {
          List<ISEntity> attackDefenders = tile.GetAttackDefenders();
          Sprite icon;
          string text;
          getActionResults(tile, tile.Actor, out icon, out text);
          if (attackDefenders != null && attackDefenders.Count > 0)
          {
            createTooltipCard(panel.transform, tile, tile.Actor, false, icon, text);
            createArrowIcon(panel.transform, Arrow1, AttackIcon);
            foreach (ISEntity ientity in attackDefenders)
            {
              getActionResults(tile, ientity, out icon, out text);
              createTooltipCard(panel.transform, tile, ientity, false, icon, text);
            }
          }
          else
          {
            createTooltipCard(panel.transform, tile, tile.Actor, false, AttackIcon);
          }

          break;
        }

        case GameAction.Type.ActivateAbility:
        case GameAction.Type.ActivateTriggeredAbility:
        {
          bool forManaUse;
          ISEntity activateTarget = tile.GetActivateAbilityTarget(out forManaUse);
          // Abilities used for mana get the energy icon, on the arrow or on the lone actor card.
          Sprite activateIcon = forManaUse ? EnergyActivateIcon : ActivateIcon;
          if (activateTarget != null)
          {
            Sprite icon;
            string text;
            getActionResults(tile, tile.Actor, out icon, out text);
            createTooltipCard(panel.transform, tile, tile.Actor, false, icon, text);
            createArrowIcon(panel.transform, Arrow1, activateIcon);
            getActionResults(tile, activateTarget, out icon, out text);
            createTooltipCard(panel.transform, tile, activateTarget, false, icon, text);
          }
          else
          {
            createTooltipCard(panel.transform, tile, tile.Actor, false, activateIcon);
          }

          break;
        }

        case GameAction.Type.Event:
        {
          createTooltipCard(panel.transform, tile, tile.Actor, false);
          break;
        }
      }

      if (panel.transform.childCount == 0)
      {
        Destroy(panel.gameObject);
        return null;
      }

      // Scaling is deferred to the end of the frame, after layout has given the panel its width.
      StartCoroutine(scaleToFit(panel.GetComponent<RectTransform>()));

      return panel;
    }

    /// <summary>
    /// Shrinks the panel uniformly when it is wider than TooltipMargin of the safe area. Example: a
    /// 1000 wide safe area allows 900, so a 1200 wide panel gets scale 0.75. Safe widths of 100 or
    /// less are ignored.
    /// </summary>
    IEnumerator scaleToFit(RectTransform rect)
    {
      yield return new WaitForEndOfFrame();

      // if panel got destroyed
      if (rect == null || rect.gameObject == null || !rect.gameObject.activeSelf || SafeArea == null)
      {
        yield break;
      }

      float newWidth = rect.rect.width;
      float safeWidth = SafeArea.rect.width * TooltipMargin;
      if (safeWidth > 100.0f && newWidth > safeWidth)
      {
        float fx = safeWidth / newWidth;
        rect.transform.localScale = new Vector3(fx, fx, fx);
      }
    }

    /// <summary>
    /// Compares the entity in the tile's game with the same IID in the resulting game. Bounce is
    /// checked first, then reanimation, then rules per target type. When there is no resulting
    /// game, icon and text both stay null.
    /// </summary>
    void getActionResults(VisualHistoryTile tile, ISEntity entity, out Sprite icon, out string text)
    {
      icon = null;
      text = null;
      if (!XDebug.Verify(tile != null && entity != null))
      {
        return;
      }

      SGame preEvaluationGame = tile.SGame;
      var preEvaluationEntity = entity;
      SGame postEvaluationGame = tile.GetResultingGame();
      if (preEvaluationGame != null && postEvaluationGame != null)
      {
        var postEvaluationEntity = postEvaluationGame.GetEntity(entity.Iid);
        if (hasBeenBounced(preEvaluationGame, postEvaluationGame, preEvaluationEntity, postEvaluationEntity))
        {
          icon = BounceIcon;
        }
        else if (hasBeenReanimated(preEvaluationGame, postEvaluationGame, preEvaluationEntity, postEvaluationEntity))
        {
          icon = ReanimateIcon;
        }
        else if (entity.ActionTargetType == ActionTarget.Type.Creature)
        {
          var prevCreature = preEvaluationEntity as SCreature;
          var postCreature = postEvaluationEntity as SCreature;
          if (prevCreature != null)
          {
            if (postCreature != null && postCreature.IsAlive && postCreature.HasCard)
            {
              // Same IID but a different card: if the new card's IID already existed before the
              // action, the icon is reanimate, otherwise transform.
              if (postCreature.CardGuid != prevCreature.CardGuid)
              {
                if (preEvaluationGame.GetEntity(postCreature.SCard.Iid) != null)
                {
                  icon = ReanimateIcon;
                }
                else
                {
                  icon = TransformIcon;
                }
              }
              else
              {
                // Example: a creature going from 4 to 6 health shows "+2", and 4 to 1 shows "-3".
                // No change leaves the text null.
                int healthChange = postCreature.CurHealth - prevCreature.CurHealth;
                if (healthChange != 0)
                {
                  text = healthChange > 0 ? "+" + healthChange : healthChange.ToString();
                }
              }
            }
            // remove icon must come after health changes
            else if (prevCreature.HasCard)
            {
              // The creature is dead or missing afterwards. If its card is not in its owner's
              // graveyard, it is shown as banished; otherwise, or when the owner cannot be found,
              // as dead.
              IID id = prevCreature.SCard.Iid;
              SPlayer owner = postEvaluationGame.GetPlayer(prevCreature.SCard.owner);
              if (owner != null && !owner.Graveyard.Contains(id))
              {
                icon = BanishIcon;
              }
              else
              {
                icon = DeathIcon;
              }
            }
            else
            {
              icon = DeathIcon;
            }
          }
          else
          {
            // The target type says creature, but the entity is not an SCreature, so it is shown as
            // dead.
            icon = DeathIcon;
          }
        }
        else if (entity.ActionTargetType == ActionTarget.Type.Player)
        {
          var prevPlayer = preEvaluationEntity as SPlayer;
          var postPlayer = postEvaluationEntity as SPlayer;
          if (prevPlayer != null && postPlayer != null)
          {
            // A player at 0 health, or no longer alive, gets the death icon and no text.
            if (postPlayer.IsAlive && postPlayer.CurHealth > 0)
            {
              var healthChange = postPlayer.CurHealth - prevPlayer.CurHealth;
              if (healthChange != 0)
              {
                text = healthChange > 0 ? "+" + healthChange : healthChange.ToString();
              }
            }
            else
            {
              icon = DeathIcon;
            }
          }
        }
        else if (entity.ActionTargetType == ActionTarget.Type.LaneEnchantment)
        {
          // Only removal is reported for lane enchantments; a surviving one gets neither icon nor
          // text.
          var postLaneEnchant = postEvaluationEntity as SLaneEnchantment;
          if (postLaneEnchant == null)
          {
            icon = DeathIcon;
          }
        }
        else if (entity.ActionTargetType == ActionTarget.Type.PlayerModifier)
        {
          var prevModifier = preEvaluationEntity as SPlayerModifier;
          var postModifier = postEvaluationEntity as SPlayerModifier;
          // A modifier that is missing, not alive or has no card afterwards gets the death icon.
          if (prevModifier != null && postModifier != null && postModifier.IsAlive && postModifier.HasCard)
          {
            if (postModifier.CardGuid != prevModifier.CardGuid)
            {
              icon = TransformIcon;
            }
            else
            {
              int durabilityChange = postModifier.Durability - prevModifier.Durability;
              if (durabilityChange != 0)
              {
                text = durabilityChange > 0 ? "+" + durabilityChange : durabilityChange.ToString();
              }
            }
          }
          else
          {
            icon = DeathIcon;
          }
        }
      }
    }

    /// <summary>
    /// Counts as bounced when the entity is gone afterwards and its card IID is now in the owner's
    /// hand or library in the resulting game.
    /// </summary>
    bool hasBeenBounced(SGame prevGame, SGame postGame, ISEntity prevEntity, ISEntity postEntity)
    {
      if (postEntity == null && prevEntity.HasCard)
      {
        SPlayer owner = postGame.GetPlayer(prevEntity.SCard.owner);
        if (owner != null)
        {
          IID cardiid = prevEntity.SCard.iid;
          if (owner.hand.FindIndex(ii => ii.iid == cardiid) >= 0)
          {
            return true;
          }
          if (owner.library.FindIndex(ii => ii.iid == cardiid) >= 0)
          {
            return true;
          }
        }
      }
      return false;
    }

    /// <summary>
    /// Counts as reanimated when a creature is gone but its team's lane now holds a creature with a
    /// different IID. The owner is found through the player index in the pre-action game.
    /// </summary>
    bool hasBeenReanimated(SGame prevGame, SGame postGame, ISEntity prevEntity, ISEntity postEntity)
    {
      if (postEntity == null && prevEntity.HasCard)
      {
        var prevCreature = prevEntity as SCreature;
        if (prevCreature == null)
        {
          return false; // Only creatures can be reanimated
        }

        SPlayer owner = postGame.GetPlayer(prevEntity.GetPlayerIdx(prevGame));
        if (!XDebug.Verify(owner != null))
        {
          return false;
        }

        STeam postTeam = owner.Team;
        if (!XDebug.Verify(postTeam != null))
        {
          return false;
        }

        SCreature postCreature = postTeam.GetCreatureFromLane(prevCreature.Lane);
        if (postCreature == null)
        {
          return false;
        }

        if (postCreature.Iid != prevCreature.Iid)
        {
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Picks a prefab by target type: a portrait for players, the path card prefab for Brand, Power
    /// and Path, and the normal card prefab otherwise. Each Verify on a prefab sits in its branch
    /// condition, so a missing portrait or path prefab falls through to the normal card prefab. The
    /// portrait branch ends at the final return, so true comes back only for card prefabs.
    /// </summary>
    bool createTooltipCard(Transform panel, VisualHistoryTile tile, ISEntity entity, bool usePost, Sprite icon = null, string text = null)
    {
      if (!XDebug.Verify(panel != null && entity != null))
      {
        return false;
      }

      if (entity.ActionTargetType == ActionTarget.Type.Player && XDebug.Verify(PortraitPrefab != null))
      {
        var splayer = entity as SPlayer;
        if (!XDebug.Verify(splayer != null))
        {
          return false;
        }

        VisualHistoryPortrait portrait = Instantiate(PortraitPrefab, panel.transform);
        if (!XDebug.Verify(portrait != null))
        {
          return false;
        }

        setPortrait(portrait, splayer);
        portrait.SetIconOrText(icon, text);
      }
      else if (entity.ActionTargetType == ActionTarget.Type.Brand && XDebug.Verify(PathCardPrefab != null))
      {
        VisualHistoryCard vcard = Instantiate(PathCardPrefab, panel.transform);
        if (!XDebug.Verify(vcard != null))
        {
          return false;
        }

        setCard(panel, vcard, tile, entity, usePost);
        vcard.Image.raycastTarget = true;
        vcard.SetIconOrText(icon, text);
        return true;
      }
      else if (((entity.ActionTargetType == ActionTarget.Type.Power) || (entity.ActionTargetType == ActionTarget.Type.Path)) && XDebug.Verify(PathCardPrefab != null))
      {
        VisualHistoryCard vcard = Instantiate(PathCardPrefab, panel.transform);
        if (!XDebug.Verify(vcard != null))
        {
          return false;
        }

        setCard(panel, vcard, tile, entity, usePost);
        vcard.Image.raycastTarget = true;
        vcard.SetIconOrText(icon, text);
        return true;
      }
      else if (XDebug.Verify(CardPrefab != null))
      {
        VisualHistoryCard vcard = Instantiate(CardPrefab, panel.transform);
        if (!XDebug.Verify(vcard != null))
        {
          return false;
        }

        setCard(panel, vcard, tile, entity, usePost);
        vcard.Image.raycastTarget = true;
        vcard.SetIconOrText(icon, text);
        return true;
      }

      return false;
    }

    /// <summary>
    /// Adds an arrow with the given style sprite and centre icon to the panel. It returns false
    /// without adding anything if any input or the prefab is missing.
    /// </summary>
    public bool createArrowIcon(Transform panel, Sprite style, Sprite icon)
    {
      if (!XDebug.Verify(panel != null && ArrowPrefab != null && style != null && icon != null))
      {
        return false;
      }

      VisualHistoryArrow arrow = Instantiate(ArrowPrefab, panel.transform);
      if (!XDebug.Verify(arrow != null))
      {
        return false;
      }

      if (XDebug.Verify(arrow.Image != null))
      {
        arrow.Image.sprite = style;
      }

      if (XDebug.Verify(arrow.Icon != null))
      {
        arrow.Icon.sprite = icon;
      }

      return true;
    }

    /// <summary>
    /// Completion callback for a faded-out tooltip panel; destroys it.
    /// </summary>
    void onFadeOut(GameObject go)
    {
      if (XDebug.Verify(go != null))
      {
        Destroy(go);
      }
    }

    /// <summary>
    /// Acts only when a different tile is hovered. It records the tile, shows its text label,
    /// cancels a pending auto-scroll and shows the tooltip. A click on the tile already hovered
    /// changes nothing.
    /// </summary>
    void showCardTooltip(VisualHistoryTile tile, bool delay)
    {
      if (mouseOverTile != tile)
      {
        if (XDebug.Verify(tile != null))
        {
          mouseOverTile = tile;

          if (XDebug.Verify(Label != null))
          {
            Label.text = tile.Text;
          }

          if (XDebug.Verify(LerpText != null))
          {
            LerpText.IsOn = true;
          }
        }

        this.SafeStopCoroutine(ref scrollToEndCoroutine);
        ShowCardTooltip(tile, true, delay);
      }
    }

    /// <summary>
    /// Ignored while the strip is being dragged, so scrolling does not open tooltips.
    /// </summary>
    public void OnPointerEnter(VisualHistoryTile tile)
    {
      if (dragging)
      {
        return;
      }
      showCardTooltip(tile, true);
    }

    /// <summary>
    /// Skipped while hideOthers runs, because HideAll may call back here.
    /// </summary>
    public void HideTooltip()
    {
      if (!recursionGuard)
      {
        hideCardTooltip(mouseOverTile);
      }
    }

    /// <summary>
    /// Clears the hover state and starts the delayed auto-scroll only if the tile is the one being
    /// hovered. The tooltip panel is hidden in every case.
    /// </summary>
    void hideCardTooltip(VisualHistoryTile tile)
    {
      if (mouseOverTile == tile)
      {
        mouseOverTile = null;

        if (XDebug.Verify(LerpText != null))
        {
          LerpText.IsOn = false;
        }

        if (scrollToEndCoroutine == null)
        {
          scrollToEndCoroutine = StartCoroutine(scrollToEnd());
        }
      }
      ShowCardTooltip(null, false);
    }

    /// <summary>
    /// After a click locks the zoom, leaving the tile keeps the tooltip open; the modal's close
    /// callback hides it instead.
    /// </summary>
    public void OnPointerExit(VisualHistoryTile tile)
    {
      if (!zoomLocked)
      {
        hideCardTooltip(tile);
      }
    }

    /// <summary>
    /// Shows the tooltip without delay, locks it against pointer exit and registers a modal zoom
    /// state whose close callback hides the tooltip again.
    /// </summary>
    public void OnPointerClick(VisualHistoryTile tile)
    {
      zoomLocked = true;
      showCardTooltip(tile, false);
      ModalStates.Instance.Set(
        ModalState.VisualHistoryZoom,
        this,
        () => hideCardTooltip(tile));
    }

    protected void onBeginDrag(UnityEngine.EventSystems.PointerEventData eventData)
    {
      dragging = true;
      HideTooltip();
    }

    protected void onEndDrag(UnityEngine.EventSystems.PointerEventData eventData)
    {
      dragging = false;
    }

    /// <summary>
    /// Sets this strip's width so it ends at the horizontal screen centre in four-player games, or
    /// SpacingLeft left of the back player's mana bar otherwise. It returns false when something it
    /// needs is not ready, and Update then tries again on a later frame.
    /// </summary>
    bool recalculateDimensions()
    {
      if (!GameController.IsInstantiated || Canvas == null)
      {
        return false;
      }

      if (GameController.Instance.SGame == null)
      {
        return false;
      }

      RectTransform canvasTransform = Canvas.GetComponent<RectTransform>();
      if (!XDebug.Verify(canvasTransform != null) || (canvasTransform.rect.width <= 0 || Canvas.scaleFactor <= 0))
      {
        return false;
      }

      if (!XDebug.Verify(SafeArea != null) || (SafeArea.rect.width <= 0))
      {
        return false;
      }

      RectTransform selfTransform = GetComponent<RectTransform>();
      if (!XDebug.Verify(selfTransform != null))
      {
        return false;
      }

      Camera cam = Camera.main;
      if (cam == null)
      {
        return false;
      }
      Vector3 leftCenter = selfTransform.TransformPoint(new Vector3(selfTransform.rect.xMin, 0.0f, 0.0f));
      RectTransformUtility.WorldToScreenPoint(cam, leftCenter);
      float width = 0.0f;
      if (GameController.Instance.IsFourPlayer)
      {
        Vector2 screen = new Vector2(Screen.width / 2, Screen.height);
        Vector2 localPoint;
        RectTransformUtility.ScreenPointToLocalPointInRectangle(selfTransform, screen, cam, out localPoint);
        width = localPoint.x - selfTransform.rect.xMin;
      }
      else
      {
        Player backPlayer = GameController.Instance.BackPlayer;
        if (backPlayer == null)
        {
          return false;
        }
        RectTransform manaBarTransform = backPlayer.manaBarZone != null ? backPlayer.manaBarZone.GetComponent<RectTransform>() : null;
        if (!XDebug.Verify(manaBarTransform != null))
        {
          return false;
        }
        Canvas parentCanvas = manaBarTransform.GetComponentInParent<Canvas>();
        if (parentCanvas == null)
        {
          return false;
        }

        Vector3 leftTopCorner = manaBarTransform.TransformPoint(new Vector3(manaBarTransform.rect.xMin, 0.0f, 0.0f));
        Vector2 localTopCorner = RectTransformUtility.WorldToScreenPoint(cam, leftTopCorner);
        // Example: on a 3200 px wide screen, the default 120 becomes 240 px.
        localTopCorner.x -= SpacingLeft * Screen.width / 1600.0f;
        Vector2 localPoint;
        RectTransformUtility.ScreenPointToLocalPointInRectangle(selfTransform, localTopCorner, cam, out localPoint);
        width = localPoint.x - selfTransform.rect.xMin;
      }
      // The width never goes below 120, even when the target point lies left of the strip.
      width = XMath.Max(width, 120.0f);
      selfTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);

      return true;
    }

    /// <summary>
    /// After ScrollToEndDelay, if nothing is hovered, gives the scroll rect a negative x velocity
    /// proportional to the distance still left to the end. Example: content 418 wide at position
    /// 0.5 leaves 209, so velocity is -300 * 209 / 41, about -1529.
    /// </summary>
    IEnumerator scrollToEnd()
    {
      yield return new WaitForSeconds(ScrollToEndDelay);

      if (mouseOverTile == null)
      {
        ScrollRect.horizontalNormalizedPosition = ScrollRect.horizontalNormalizedPosition.Clamp(0.001f, 0.999f);

        // If the size of the ScrollRect's ViewPort or View change (like when they resize sprites, or change the render texture, etc.) this will break!
        float contentWidth = ScrollRect.content.rect.width;
        float scrollingWidth = (1.0f - ScrollRect.horizontalNormalizedPosition) * contentWidth;
        ScrollRect.velocity = Vector2.right * -AutoScrollVelocity * scrollingWidth / TileGridWidth;
      }
    }

    /// <summary>
    /// On a screen size change, the first frame only arms rectTransformDimensionsChanged, and the
    /// resize happens on a later frame. oldScreen is updated only after a successful recalculation,
    /// so failed attempts repeat every frame.
    /// </summary>
    void Update()
    {
      if (Screen.width != oldScreen.x || Screen.height != oldScreen.y)
      {
        if (rectTransformDimensionsChanged == 0)
        {
          rectTransformDimensionsChanged = 1;
        }
        else if (recalculateDimensions())
        {
          oldScreen = new Vector2(Screen.width, Screen.height);
          rectTransformDimensionsChanged = 0;
        }
      }

      if (refreshRequired)
      {
        refreshTiles();
      }
    }

    void onScroll(Vector2 scrollDelta)
    {
      refreshTiles();
    }

    /// <summary>
    /// Activates tiles that overlap the visible range and deactivates the rest. It runs on every
    /// scroll change and after tiles are added.
    /// </summary>
    void refreshTiles()
    {
      refreshRequired = false;

      foreach (VisualHistoryTile tile in tiles)
      {
        if (isInView(tile))
        {
          tile.gameObject.SetActive(true);
        }
        else
        {
          tile.gameObject.SetActive(false);
        }
      }
    }

    /// <summary>
    /// Returns the visible area in content coordinates. Example: content 500 wide and viewport 300
    /// at position 0.5 gives xPos 100, so x runs from 100 to 400.
    /// </summary>
    Rect getCurrentView()
    {
      Rect contentRect = ScrollRect.content.GetComponent<RectTransform>().rect;
      Rect viewRect = ScrollRect.viewport.GetComponent<RectTransform>().rect;

      float xPos = (contentRect.width - viewRect.width) * ScrollRect.horizontalNormalizedPosition;
      float yPos = (contentRect.height - viewRect.height) * ScrollRect.verticalNormalizedPosition;

      return new Rect(xPos, yPos, viewRect.width, viewRect.height);
    }

    bool isInView(VisualHistoryTile tile)
    {
      // The tile's extent is taken as one grid width around its anchored x. Example: a centre at
      // 110.5 spans about 90 to 131. A tile touching the view edge counts as visible.
      float tileLeft = tile.GetComponent<RectTransform>().anchoredPosition.x - TileGridWidth * 0.5f;
      float tileRight = tile.GetComponent<RectTransform>().anchoredPosition.x + TileGridWidth * 0.5f;
      Rect view = getCurrentView();

      return tileRight >= view.xMin && tileLeft <= view.xMax;
    }

    /// <summary>
    /// Rebuilds tiles by replaying the history from the game setup. Each action must match the
    /// stored pre checksum, pass validation and apply with a matching post checksum. Any failure
    /// logs a warning and clears every tile. Tiles already in the strip are not removed before the
    /// replay.
    /// </summary>
    public void Populate(GameSetup gameSetup, GameHistory history)
    {
      if (gameSetup == null || history == null)
      {
        return;
      }

      var preNode = new SGame(gameSetup);
      preNode.IsPopulateOnReload = true; // When SGame is populated after reconnecting from a dev-client dropout, Siege immunity must be recalculated
      GameSimulator.SetupGame(preNode, GameController.Instance.GetLocalController(gameSetup));
      GameSimulator.BeginGame(preNode);

      // The first action's expected pre checksum is that of the freshly begun game.
      uint postChecksum = preNode.Checksum();

      for (int idx = 0; idx < history.GameActionCount; idx++)
      {
        uint preChecksum = postChecksum;
        GameHistory.GameActionNode entry = history.GameAction(idx);

        if (!XDebug.Verify(preChecksum == entry.PreChecksum))
        {
          XDebug.LogWarning($"Visual history populate failed at node: {idx}");
          Clear();
          return;
        }

        var playerIdx = preNode.GetPlayer(entry.AccountId);
        if (!XDebug.Verify(playerIdx >= 0))
        {
          XDebug.LogWarning(string.Format("VisualHistory.Populate index:{0}  action:{1}  invalid player:{2}", idx, entry.Action, entry.AccountId));
          Clear();
          return;
        }

        string error;

        {
          error = GameSimulator.ValidateAction(preNode, playerIdx, entry.Action, out var validateNode, out var validateChecksum);
          if (!XDebug.Verify(error == null))
          {
            XDebug.LogWarning($"VisualHistory.Populate action {entry.Action} validate failed: {error}");
            Clear();
            return;
          }
        }

        // The action is applied to a clone, so preNode stays as the pre-action state that AddTile
        // and its tooltips simulate from.
        SGame postNode = (SGame)preNode.CloneForValidation();
        if (XDebug.Verify((error = GameSimulator.ApplyAction(postNode, playerIdx, entry.Action)) == null))
        {
          postChecksum = postNode.Checksum();
          if (XDebug.Verify(postChecksum == entry.PostChecksum))
          {
            // AddTile still filters by type, so actions such as EndTurn advance the state without
            // adding a tile.
            AddTile(preNode, entry.AccountId, entry.Action);

            // Set the next pre node to the post node
            preNode = postNode;
          }
          else
          {
            XDebug.LogWarning(string.Format("VisualHistory.Populate postchecksum failed for action:{0}  index:{1}.", entry.Action, idx));
            preNode.DebugLog($"Client game state for index {idx - 1}");
            postNode.DebugLog($"Client game state for index {idx}");
            Clear();
            return;
          }
        }
        else
        {
          XDebug.LogWarning($"VisualHistory.Populate action {entry.Action} apply failed: {error}");
          Clear();
          return;
        }
      }
    }

    // private
    List<VisualHistoryTile> tiles = new List<VisualHistoryTile>();

    int rectTransformDimensionsChanged;    // The first time the RectTransforms changes, we don't want to change the dimensions, because the mouse handling seems to get out of sync with the scaled elements (I think)

    /// <summary>
    /// The tile under the pointer. While it is set, new tiles do not jump the strip to the end and
    /// scrollToEnd does not move it.
    /// </summary>
    VisualHistoryTile mouseOverTile;

    Coroutine scrollToEndCoroutine;
    Coroutine showTooltipCoroutine;
    /// <summary>
    /// renderCard compares against this to detect that its panel was closed or replaced during its
    /// frame wait.
    /// </summary>
    LerpToggleBase currentTooltipPanel;

    Vector2 oldScreen = Vector2.zero;

    /// <summary>
    /// Set when a tile is added; cleared by refreshTiles.
    /// </summary>
    bool refreshRequired;

    bool recursionGuard;
    /// <summary>
    /// Set by a click and cleared when the tooltip panel is hidden or the strip is cleared.
    /// </summary>
    bool zoomLocked;
    bool dragging;
  }
}
