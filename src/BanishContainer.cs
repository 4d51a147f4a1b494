/*
 * Acts as a card container that holds nothing: the logical add, remove and select hooks do
 * nothing, and the visual and position queries call XDebug.Verify(false) and return placeholder
 * values. Unzoom does the real work. It detaches a zoomed card, marks it for destruction, animates
 * it to its owner's banish target and then schedules it for destruction.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg {
////////////////////////////////////////////////////////////////////////

public class BanishContainer : ICardContainer
{
	public Transform transform { get { XDebug.Verify(false); return null; } }

	public void AddLogical(BaseCard card) {}
	public void RemoveLogical(BaseCard card) {}

	public void AddVisual(BaseCard card, int index) {}
	public void RemoveVisual(BaseCard card)
	{
		XDebug.Verify(false);
	}

	public int LogicalIndex(BaseCard card)
	{
		// The card is reported as not held, and unlike VisualIndex this path makes no Verify call.
		return -1;
	}

	public int VisualIndex(BaseCard card)
	{
		XDebug.Verify(false);
		return -1;
	}

	public void Select(BaseCard card, SelectionController selector) {}
	public void Unselect(BaseCard card, SelectionController selector) {}
	public bool SelectNext(int dir)
	{
		XDebug.Verify(false);
		return false;
	}

	public Transform PlaceholderParent { get { return null; } }

	public void GetCardPosition(BaseCard card, out Vector3 pos, out Quaternion rot, out Vector3 sca)
	{
		XDebug.Verify(false);

		// These are the values left after the Verify: origin position, identity rotation and zero
		// scale.
		pos = Vector3.zero;
		rot = Quaternion.identity;
		sca = Vector3.zero;
	}

	public void GetCardPosition(Placeholder placeholder, out Vector3 pos, out Quaternion rot, out Vector3 sca)
	{
		GetCardPosition(placeholder.card, out pos, out rot, out sca);
	}

	public void Unzoom(BaseCard card)
	{
		if (XDebug.Verify(card != null)) {
			if (GameController.IsInstantiated) {
				ZoomHint hint = GameController.Instance.Hints.GetHintControl<ZoomHint>();
				if (hint != null) {
					hint.Disable();
				}
			}

			// Any running path is cancelled first, so the banish path below starts from the card's
			// current pose.
			AnimPath.Cancel(card.gameObject, true);

			card.SetLogicalContainer(null);
			card.SetState(CardState.PendingDestruction);

			card.PlayFxFromPrefab(GameDatabase.Instance.prefabs.CardBanishFxDefault);

			// With no owner or no banish target, the card's own transform is the target, so the
			// card animates in place before it is destroyed.
			Transform btrans = (card.Owner != null) ? card.Owner.BanishTarget : null;
			if (!XDebug.Verify(btrans != null)) {
				btrans = card.transform;
			}
			float time = GameDatabase.Instance.uiData.CardBanishTime;

			// The CallFinishOn flags also ask for the destruction callback on destroy, disable,
			// cancel and append, not only on arrival.
			AnimPath.Animate(card.gameObject, new AnimPath.Node[] { new AnimPath.Node(btrans.position, btrans.rotation, time) }, () => { 
					GameController.Instance.ScheduleForDestruction(card.gameObject); 
				},
				AnimPath.PathFlags.CallFinishOnDestroy |
				AnimPath.PathFlags.CallFinishOnDisable |
				AnimPath.PathFlags.CallFinishOnCancel |
				AnimPath.PathFlags.CallFinishOnAppend |
				AnimPath.PathFlags.DisallowAppend |
				AnimPath.PathFlags.DestroyOnDisable |
				AnimPath.PathFlags.EaseIn |
				AnimPath.PathFlags.EaseOut);

			GameController.ZoomTarget.Unzoom();
		}
	}
}

} // namespace BrisaTec.Ccg
