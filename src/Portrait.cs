/*
 * Drives a player's portrait: name, art, health display, hit effects, targeting highlight, a
 * countdown while disconnected, and a context menu. Init must run once the player is known. It
 * colours the name by the first matching setup flag, loads the art, and sets up health, the path
 * icon and the countdown text. It also hooks setTargetState into the TargetableObject so targeting
 * changes update the animator and canvas sorting. Hovering selects or unselects the portrait
 * through the front player's SelectionController, and a click opens one context menu unless a
 * modal, a tutorial or another menu is active. It reports itself as never zoomable.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{

public class Portrait : MonoBehaviour, ISelectableObject, IZoomableObject, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
{
    public TextMeshProUGUI nameText;
    public GameObject healthObject;
    public RawImage portraitImage;
    public RawImage portraitFlair;
    public Canvas portraitCanvas;
    public float aspectRatio = 1;

    public bool flipped;
    public Player Player { get; private set; }
    public Animator Animator { get; private set; }
    public FxRoot TurnIndicatorFx { get { return turnIndicatorFx; } }
    public PathIcon PathIcon { get { return pathIcon; } }
    public PortraitContextMenu ContextMenu { get; set; }
    public PortraitHealth Health { get; private set; }
    public TextMeshPro DisconnectedTimeRemainingText { get; private set; }

    public void Init(Player player)
    {
        Player = player;

        var targetableObject = gameObject.GetComponent<TargetableObject>();
        if (targetableObject != null)
        {
            targetableObject.Init(Player);
            // From here the TargetableObject calls setTargetState whenever this portrait's
            // targeting state changes.
            targetableObject.SetTargetState = new System.Action<TargetableObject.TargetStateT>(setTargetState);
        }

        if (XDebug.Verify(nameText != null, "Missing name text"))
        {
            nameText.text = Player.SetupData.name;
            // Flags are checked in priority order, so a player flagged both Champion and Developer
            // gets the Champion colour.
            if ((Player.SetupData.flags & PlayerSetupFlags.Champion) != 0)
                nameText.color = GameDatabase.UiData.PortraitNameColorChampion;
            else if ((Player.SetupData.flags & PlayerSetupFlags.Developer) != 0)
                nameText.color = GameDatabase.UiData.PortraitNameColorDeveloper;
            else if ((Player.SetupData.flags & PlayerSetupFlags.QMode) != 0)
                nameText.color = GameDatabase.UiData.PortraitNameColorQMode;
            else
                nameText.color = GameDatabase.UiData.PortraitNameColorDefault;
        }

        SetupArt(portraitImage, player.SetupData.portrait, flipped, aspectRatio);

        if (healthObject != null)
        {
            // Health is cached here; ShowDamageEffect needs it.
            Health = healthObject.GetComponentInChildrenCreateProxies<PortraitHealth>();
            if (XDebug.Verify(Health != null))
                Health.Init(Player);
        }

        if (XDebug.Verify(hitFxs != null, "Missing hit fx"))
        {
            foreach (var fx in hitFxs)
            {
                fx.SetActive(false);
            }
        }

        if (pathIcon != null)
        {
            pathIcon.Init(player);
        }

        if (XDebug.Verify(staticObject != null))
        {
            DisconnectedTimeRemainingText = staticObject.GetComponentInChildrenCreateProxies<TextMeshPro>();
            if (XDebug.Verify(DisconnectedTimeRemainingText != null))
            {
                // The countdown text starts hidden; ShowDisconnectedEffect shows it when a grace
                // period remains.
                DisconnectedTimeRemainingText.gameObject.SetActive(false);
            }
        }
    }

    /// <summary>
    /// Animator is fetched in Awake and is used by setTargetState and ShowDisconnectedEffect.
    /// </summary>
    public void Awake()
    {
        Animator = GetComponent<Animator>();
    }

    /// <summary>
    /// An invalid GUID or a texture that fails to load leaves the image as it was. The UV rect
    /// crops the art to aspectRatio and mirrors it when flipX is set.
    /// </summary>
    public static void SetupArt(RawImage image, GUID portraitGuid, bool flipX, float aspectRatio)
    {
        if (XDebug.Verify(image != null, "Missing image"))
        {
            if (portraitGuid.IsValid)
            {
                var texture = CardUtil.LoadTexture(portraitGuid, ArtTextureQuality.Default);
                if (texture != null)
                {
                    image.texture = texture;
                    image.uvRect = ArtDatabase.Instance.GetUVRect(portraitGuid, texture, aspectRatio, flipX);
                }
            }
        }
    }

    private void setTargetState(TargetableObject.TargetStateT targetState)
    {
        Animator.SetBool("Targetable", targetState != TargetableObject.TargetStateT.NotTargetable);
        Animator.SetBool("Targeted", targetState == TargetableObject.TargetStateT.Targeted);

        if (XDebug.Verify(portraitCanvas != null))
        {
            // The canvas is lifted above the darkening overlay only while the portrait is a
            // candidate or current target and the TargetingDarken modal is active; IsAboveOverlay
            // reads back the same two settings.
            bool aboveOverlay = (targetState == TargetableObject.TargetStateT.Targetable || targetState == TargetableObject.TargetStateT.Targeted) && ModalStates.Instance.IsActive(ModalState.TargetingDarken);
            portraitCanvas.overrideSorting = aboveOverlay;
            portraitCanvas.sortingLayerID = SortingLayers.AboveOverlay;
        }
    }

    Coroutine disconnectedTimerUpdateCo;

    /// <summary>
    /// Any earlier countdown is stopped first so two can't run at once. With 12.5 seconds left the
    /// text shows "0:12" and the coroutine counts down 12500 ms from now; while connected only the
    /// static value is shown.
    /// </summary>
    public void ShowDisconnectedEffect(bool isConnected, float disconnectedGracePeriodRemaining)
    {
        this.SafeStopCoroutine(ref disconnectedTimerUpdateCo);

        if (DisconnectedTimeRemainingText != null)
        {
            DisconnectedTimeRemainingText.gameObject.SetActive(disconnectedGracePeriodRemaining > 0);
            updateDisconnectedTime(Mathf.Max(0.0f, disconnectedGracePeriodRemaining));
            if (!isConnected)
                this.SafeStartSingleCoroutine(ref disconnectedTimerUpdateCo, disconnectedTimerUpdate((long)(disconnectedGracePeriodRemaining * 1000), XTime.Milliseconds));
        }
        if (Animator != null)
        {
            Animator.SetBool("Disconnected", !isConnected);
        }
    }

    /// <summary>
    /// Formats as minutes and zero-padded seconds, so 75 seconds gives "1:15". Minutes are only the
    /// TimeSpan's minute part, so whole hours are not shown.
    /// </summary>
    private void updateDisconnectedTime(float disconnectedGracePeriodRemaining)
    {
        if (XDebug.Verify(DisconnectedTimeRemainingText != null))
        {
            var ts = System.TimeSpan.FromSeconds(disconnectedGracePeriodRemaining);
            DisconnectedTimeRemainingText.text = string.Format("{0}:{1}", ts.Minutes, ts.Seconds.ToString("D2"));
        }
    }

    /// <summary>
    /// Refreshes the text every 0.1 seconds from the time elapsed since startTime, clamped to
    /// between 0 and remainingTime, then writes a final 0:00 once the time is up.
    /// </summary>
    private IEnumerator disconnectedTimerUpdate(long remainingTime, long startTime)
    {
        WaitForSeconds delay = new WaitForSeconds(0.1f);
        {
            while (XTime.Milliseconds < startTime + remainingTime)
            {
                var timeRemaining = remainingTime - (XTime.Milliseconds - startTime);
                timeRemaining = XMath.Clamp(timeRemaining, 0, remainingTime);
                float graceRemaining = timeRemaining / 1000.0f;
                updateDisconnectedTime(graceRemaining);
                yield return delay;
            }
        }
        updateDisconnectedTime(0.0f);
    }

    public void ShowHitFx()
    {
        if (hitFxs != null)
        {
            foreach (var fx in hitFxs)
            {
                // Switching each effect off and back on restarts it, even if it is still playing.
                fx.SetActive(false);
                fx.SetActive(true);
            }
        }
    }

    public void ShowDamageEffect(int newHealth, int healthDelta)
    {
        if (XDebug.Verify(Health != null))
        {
            Health.ShowHealthEffect(newHealth, healthDelta);
        }
    }

    /// <summary>
    /// Selection is refused whenever modal states disable it; during targeting it is allowed only
    /// if this player is a valid target.
    /// </summary>
    public bool IsSelectable(SelectionController controller)
    {
        return !ModalStates.Instance.IsSelectionDisabled()
            && (!TargetingController.Instance.IsTargeting || TargetingController.Instance.IsValidTarget(Player));
    }

    public FxRoot turnIndicatorFx;
    public GameObject[] hitFxs;
    public PathIcon pathIcon;
    public PortraitContextMenu ContextMenuPrefab;
    public RectTransform ContextMenuTarget;
    public GameObject staticObject;

    void ISelectableObject.OnSelected(SelectionController controller)
    {
    }

    void ISelectableObject.OnUnselected(SelectionController controller)
    {
    }

    public bool IsZoomed { get { return false; } }

    public bool CanBeZoomed()
    {
        return false;
    }

    public bool CanBeUnzoomed()
    {
        return false;
    }

    public void Zoom()
    {
    }

    public void Unzoom()
    {
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        // Skipped when no GameController exists yet or there is no front player to select with.
        if (!SceneSingleton<GameController>.IsInstantiated || SelectionController.FrontPlayer == null) return;

        SelectionController.FrontPlayer.TrySelect(this);
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        if (!GameController.IsGameValid || SelectionController.FrontPlayer == null)
            return;
        SelectionController.FrontPlayer.Unselect(this);
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        if (!GameController.IsGameValid || Player == null)
            return;
        if (ModalStates.Instance.IsActive() || TutorialController.IsTutorialActive())
            return;

        foreach (var player in SceneSingleton<GameController>.Instance.Players)
        {
            // A context menu is already being shown so don't spawn another one
            if (player.HasActiveContextMenu)
                return;
        }

        instantiateContextMenu();
        if (ContextMenu != null)
        {
            ContextMenu.Show(false);
        }
    }

    /// <summary>
    /// An existing menu is reused, so repeated clicks never create a second instance.
    /// </summary>
    private void instantiateContextMenu()
    {
        if (ContextMenu != null)
            return;
        ContextMenu = PortraitContextMenu.Instantiate(this);
    }

    public bool IsAboveOverlay
    {
        get { return portraitCanvas != null && portraitCanvas.overrideSorting && portraitCanvas.sortingLayerID == SortingLayers.AboveOverlay; }
    }
}

}
