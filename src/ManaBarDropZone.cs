/*
 * Lets a card be dropped onto its owner's mana bar to burn it. While a card of this zone's team is
 * dragged, UpdateDragDrop sets the mask's raycasting and the burn highlight on the card and bar.
 * It also registers OnDrop as the card's drop action while the pointer is inside the zone. OnDrop
 * then burns the card or reports why it cannot.
 */
using UnityEngine;
using UnityEngine.UI;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
public class ManaBarDropZone : MonoBehaviour
{
    public Graphic mask;
    int team;
    RectTransform rectTransform;
    public void Awake()
    {
        rectTransform = GetComponent<RectTransform>();
    }
    public void Init(Player player)
    {
        team = player.TeamIndex;
    }
    public void UpdateDragDrop(bool enable, out bool pointerInDropZone)
    {
        if(!isActiveAndEnabled)
        {
            pointerInDropZone = false;
            return;
        }
        pointerInDropZone = isPointerInDropZone();
        Card draggingCard = Card.GetDraggingCard();
        // With no matching drag, the mask is only ever switched off, never on.
        if(draggingCard == null || draggingCard.Owner.TeamIndex != team)
        {
            if(!enable && mask != null)
            {
                mask.raycastTarget = false;
            }
            return;
        }
        
        if(XDebug.Verify(mask != null))
        {
            mask.raycastTarget = enable;
        }
        bool used = enable && pointerInDropZone && draggingCard.Owner.TeamIndex == team;
        bool dragRecyclingBarHighLighted = used && draggingCard.CanBeBurned();
        draggingCard.ThreatenBurn(dragRecyclingBarHighLighted);
        draggingCard.Owner.ManaBar?.ThreatenBurn(dragRecyclingBarHighLighted);
        if (used)
        {
            // Registers OnDrop while the pointer is over the zone and removes it on leaving,
            // leaving any other drop action alone.
            draggingCard.SetDropAction(OnDrop);
        }
        else if (draggingCard.DropAction == OnDrop)
        {
            draggingCard.SetDropAction(null);
        }
    }

    Vector3[] screenCorners = new Vector3[4];

    bool isPointerInDropZone()
    {
        // Screen corners are recomputed only after the transform changes. Corner 0 is used as the
        // lower-left, corner 1 for the top edge and corner 3 for the right edge.
        if (transform.hasChanged)
        {
            rectTransform?.GetScreenCorners(Camera.main, screenCorners);
            transform.hasChanged = false;
        }
        if (Input.mousePosition.x < screenCorners[0].x || Input.mousePosition.x > screenCorners[3].x)
        {
            return false;
        }

        // Off iPhone and Android, the zone extends a quarter screen past the screen edge. With a
        // screen height of 1080, the front team accepts y from -270 up to the zone's top.
        int slack = ((Application.platform != RuntimePlatform.IPhonePlayer) && (Application.platform != RuntimePlatform.Android)) ? Screen.height / 4 : 0;
        if(team==GameController.Instance.FrontTeamIdx)
        {
            return Input.mousePosition.y <= screenCorners[1].y && Input.mousePosition.y >= (-slack);
        }
        else
        {
            return Input.mousePosition.y >= screenCorners[0].y && Input.mousePosition.y <= Screen.height + slack;
        }
    }

    public void OnDrop(Card card)
    {
        // Clears the drop action first so it does not stay registered. A tutorial may consume the
        // error before it is shown.
        card.SetDropAction(null);
        ManaBarBase manaBar = card.Owner.ManaBar;
        if (manaBar != null && manaBar.CanReactToCard(card))
        {
            if (card.CanBeBurned())
            {
                card.BurnFromUi();
            }
            else
            {
                if (TutorialController.HandleCardDropError(card))
                {
                    return;
                }
                GameController.Instance.DisplayError(card.GetBurnError());
                card.SnapBackToHand();
            }
        }
    }
}
}
