/*
 * Shared behaviour for a player's mana display. Init links the player's mana bubble, tooltip zone
 * and drop zone, borrowing the drop zone, hit zone and animator from the player's burn health
 * indicator when they are not assigned. UpdateMana passes the count at index ManaTypeCount to the
 * bubble and copies the three count arrays into fields that subclasses compare against on the next
 * update. Play-phase and burn events drive animator triggers and refresh the bubble's burn state,
 * while UpdateDragDrop switches raycasting off on the bar's parts during a card drag.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
public class ManaBarBase : MonoBehaviour, IBeginPlayPhaseHandler, IEventSystemHandler, IEndPlayPhaseHandler
{
    /// <summary>
    /// Count arrays have ManaSlotCount entries: ManaTypeCount per-type slots plus one more at index
    /// ManaTypeCount.
    /// </summary>
    protected const int ManaSlotCount = 7;
    protected const int ManaTypeCount = 6;

    public ManaBubble ManaBubble { get; private set; }

    public enum RefreshCause
    {
        PredictiveBurn,
        Burn,
        AddGems,
        Refresh,
        PayCost,
        Destroy,
        None,
    }
    public void Awake()
    {
    }

    protected Player player;

    public bool HasDropZone => dropZone != null;
    public RectTransform HitZone;
    public ManaBarDropZone dropZone;
    public Animator Animator;
    public ManaBarTooltip ManaBarTooltipZone;
    public Color[] FlareColors = new Color[ManaSlotCount];
    public ManaBarGem GemPrefab;
    public Sprite FlareSprite;
    public Sprite GlowSprite;

    /// <summary>
    /// Counts from the last UpdateMana: owned gems, unspent mana and temporary mana per type. All
    /// are zero before the first call.
    /// </summary>
    protected readonly int[] gems = new int[ManaSlotCount];
    protected readonly int[] mana = new int[ManaSlotCount];
    protected readonly int[] temp = new int[ManaSlotCount];

    public virtual void Init(Player player)
    {
        this.player = player;
        ManaBubble = player.ManaBubble;
        if(XDebug.Verify(ManaBubble != null))
        {
            ManaBubble.Init(this);
        }

        if (ManaBarTooltipZone != null)
        {
            ManaBarTooltipZone.Init(this);
        }

        if (player.BurnHealthIndicator != null)
        {
            if (dropZone == null)
            {
                dropZone = player.BurnHealthIndicator.DropZone;
            }

            if (HitZone == null)
            {
                HitZone = player.BurnHealthIndicator.HitZone;
            }

            if (Animator == null)
            {
                Animator = player.BurnHealthIndicator.Animator;
            }
        }

        if (dropZone != null)
        {
            dropZone.Init(player);
        }

        // Starts with raycasts enabled and no card treated as dragged.
        UpdateDragDrop(false, out bool _);
    }
    public void Show(bool visible)
    {
        gameObject.SetActive(visible);
    }

    /// <summary>
    /// Cache mapping a mana type to its position in ManaDisplayOrder. It is built on first use and
    /// kept for the rest of the process.
    /// </summary>
    static int[] manaDisplayOrder;

    /// <summary>
    /// Inverts ManaDisplayOrder: if it lists type 3 at position 0, this returns 0 for type 3. Types
    /// not listed also read 0, and types at index ManaSlotCount or above return -1.
    /// </summary>
    public static int GetManaDisplayOrder(ManaType manaType)
    {
        if (manaDisplayOrder == null)
        {
            manaDisplayOrder = new int[ManaSlotCount];
            for (int i = 0; i < GameDatabase.UiData.ManaDisplayOrder.Length; ++i)
            {
                ManaType manaTypeForOrder = GameDatabase.UiData.ManaDisplayOrder[i];
                manaDisplayOrder[(int)manaTypeForOrder] = i;
            }
        }
        if ((int)manaType >= manaDisplayOrder.Length)
        {
            return -1;
        }
        return manaDisplayOrder[(int)manaType];
    }

    /// <summary>
    /// Animator parameter hashes are computed once, so triggers are not looked up by string on each
    /// call.
    /// </summary>
    static readonly int AnimatorParamBeginTurn = Animator.StringToHash("BeginTurn");
    static readonly int AnimatorParamCanBurn = Animator.StringToHash("CanBurn");
    static readonly int AnimatorParamUnthreatenBurn = Animator.StringToHash("UnthreatenBurn");
    static readonly int AnimatorParamThreatenBurn = Animator.StringToHash("ThreatenBurn");
    static readonly int AnimatorParamBeginBurn = Animator.StringToHash("BeginBurn");
    static readonly int AnimatorParamEndTurn = Animator.StringToHash("EndTurn");

    public void OnBurned(Card card)
    {
        if (Animator != null)
        {
            // Opposite triggers are reset before the new one is set, so a stale trigger cannot
            // fire after it.
            Animator.ResetTrigger(AnimatorParamUnthreatenBurn);
            Animator.ResetTrigger(AnimatorParamThreatenBurn);
            Animator.SetTrigger(AnimatorParamBeginBurn);
        }

        if (card != null)
        {
            UpdateDragDrop(false, out bool _);
        }
        if (XDebug.Verify(ManaBubble != null))
        {
            ManaBubble.UpdateCanBurn();
        }
    }

    public void ThreatenBurn(bool value)
    {
        if (Animator != null)
        {
            if (value)
            {
                Animator.ResetTrigger(AnimatorParamUnthreatenBurn);
                Animator.SetTrigger(AnimatorParamThreatenBurn);
            }
            else
            {
                Animator.ResetTrigger(AnimatorParamThreatenBurn);
                Animator.SetTrigger(AnimatorParamUnthreatenBurn);
            }
        }
    }

    public void OnBeginPlayPhase(bool resume)
    {
        // Only the current turn's bar gets the begin-turn animation. The bubble is refreshed for
        // both players.
        if (player.IsCurrentTurn && Animator != null)
        {
            Animator.ResetTrigger(AnimatorParamEndTurn);
            Animator.ResetTrigger(AnimatorParamThreatenBurn);
            Animator.ResetTrigger(AnimatorParamUnthreatenBurn);
            Animator.SetTrigger(AnimatorParamBeginTurn);
            Animator.SetBool(AnimatorParamCanBurn, player.IsCurrentTurn && player.CanBurn);
        }
        if (XDebug.Verify(ManaBubble != null))
        {
            ManaBubble.UpdateCanBurn();
        }
    }

    public void OnEndPlayPhase()
    {
        UpdateDragDrop(false, out bool _);
        if (Animator != null)
        {
            Animator.ResetTrigger(AnimatorParamBeginTurn);
            Animator.ResetTrigger(AnimatorParamThreatenBurn);
            Animator.ResetTrigger(AnimatorParamBeginBurn);
            // UnthreatenBurn and EndTurn are both set so that a threatened burn state is cleared
            // when the phase ends.
            Animator.SetTrigger(AnimatorParamUnthreatenBurn);
            Animator.SetTrigger(AnimatorParamEndTurn);
            Animator.SetBool(AnimatorParamCanBurn, player.IsCurrentTurn && player.CanBurn);
        }
        if (XDebug.Verify(ManaBubble != null))
        {
            ManaBubble.UpdateCanBurn();
        }
    }

    public void OnAddCardToHand()
    {
        if (ManaBubble != null)
        {
            ManaBubble.UpdateCanBurn();
        }
    }

    /// <summary>
    /// Tests the mouse position against HitZone using the main camera. Returns false when there is
    /// no hit zone.
    /// </summary>
    public bool IsPointerInside()
    {
        if (HitZone == null)
        {
            return false;
        }
        return RectTransformUtility.RectangleContainsScreenPoint(HitZone, Input.mousePosition, Camera.main);
    }

    // ManaBar and ManaBubble are inside CardScrollList, so they are covered by the invisible mask when cards are dragged.
    public void UpdateDragDrop(bool dragCard, out bool pointerInDropZone)
    {
        // Stays false when there is no drop zone; otherwise the drop zone sets it.
        pointerInDropZone = false;
        dropZone?.UpdateDragDrop(dragCard, out pointerInDropZone);
        ManaBarTooltipZone?.EnableRaycast(!dragCard);
        ManaBubble?.EnableRaycast(!dragCard);
        Controller?.Power?.EnableRaycast(!dragCard);
    }

    /// <summary>
    /// True only for a card whose owner's mana bar is this one.
    /// </summary>
    public bool CanReactToCard(Card card)
    {
        return card != null && card.Owner.ManaBar == this;
    }

    public Player Owner
    {
        get
        {
            return player;
        }
    }

    public Player Controller
    {
        get
        {
            return player;
        }
    }

    public bool CanBeSelected()
    {
        return !ModalStates.Instance.IsSelectionDisabled() && !TargetingController.Instance.IsTargeting && player.IsUiEnabled;
    }

    public virtual void UpdateMana(RefreshCause refreshCause, int[] gems, int[] mana, int[] temp)
    {
        if(XDebug.Verify(ManaBubble != null))
        {
            // The bubble shows unspent plus temporary mana from the extra slot, against the owned
            // gem count from that slot.
            int manaCount = mana[ManaTypeCount];
            if (temp != null)
            {
                manaCount += temp[ManaTypeCount];
            }
            ManaBubble.SetCount(refreshCause, manaCount, gems[ManaTypeCount]);
        }
        // CopyTo throws if an input array is longer than ManaSlotCount. Shorter inputs leave the
        // tail of the field unchanged.
        gems.CopyTo(this.gems, 0);
        mana.CopyTo(this.mana, 0);
        if (temp != null)
        {
            temp.CopyTo(this.temp, 0);
        }
        else
        {
            // A null temp array means no temporary mana, so the stored counts are zeroed.
            Algorithm.Fill(this.temp, 0);
        }

        if (player.IsCurrentTurn && Animator != null)
        {
            Animator.SetBool(AnimatorParamCanBurn, player.IsCurrentTurn && player.CanBurn);
        }
        if (XDebug.Verify(ManaBubble != null))
        {
            ManaBubble.UpdateCanBurn();
        }
    }

    public virtual void InitGlows(Card card)
    {
    }

    public virtual void ClearGlows()
    {
    }
    /// <summary>
    /// Labels the bar with its player's name, or with UnknownPlayer before Init or when the name is
    /// null.
    /// </summary>
    public override string ToString()
    {
        string playerName = "UnknownPlayer";
        if (player != null && player.Name != null)
        {
            playerName = player.Name;
        }
        return $"ManaBar({playerName})";
    }
}
}
