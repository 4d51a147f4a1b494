using System;
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg {
	public class CardPositioningParams {
		// Scales the offset given to PositionCard, per axis
		public Vector3 TooltipOffset = Vector3.one;
		// Whether the card may be moved up or down to stay on screen
		public bool AllowNudgeY = true;
		// Screen points kept free above and below the card
		public float ViewportPaddingYpt = 10f;
		// Moves the card along the camera's forward axis
		public float CardZOffset;
	}

	/// <summary>
	/// The card that CardPositioning places.
	/// </summary>
	public class CardPosition {
		public readonly Transform Transform;

		public CardPosition(BaseCard card) {
			Transform = card != null ? card.transform : null;
		}

		protected CardPosition(Transform transform) {
			Transform = transform;
		}
	}

	public class EditorCardPosition : CardPosition {
		public EditorCardPosition(BaseEditorCard card)
			: base(card != null ? card.transform : null) {
		}
	}

	/// <summary>
	/// Places zoomed and tooltip cards beside what they describe and on screen.
	/// </summary>
	public static class CardPositioning {
		/// <summary>
		/// Puts the card at the desired position moved by the offset (to the side away from the
		/// screen edge it would cross), then nudges it up or down into the screen. Returns no hint,
		/// so the tooltips lay themselves out beside the card.
		/// </summary>
		public static CardTooltipPosition PositionCard(GameObject go, CardData cardData, SAbilities abilities, int energy, bool isEditor, bool fullZoom,
			Vector3 desiredPosition, Vector3 offset, CardPosition cardPosition, Vector3 cardSize,
			Func<CardTooltipCollection, bool> customTooltipFunc = null, CardPositioningParams positioningParams = null) {
			if (positioningParams == null)
				positioningParams = new CardPositioningParams();
			Transform card = cardPosition != null && cardPosition.Transform != null ? cardPosition.Transform : (go != null ? go.transform : null);
			Camera camera = Camera.main;
			if (card == null || camera == null)
				return null;

			Vector3 scaledOffset = Vector3.Scale(positioningParams.TooltipOffset, offset);
			Vector3 right = camera.transform.right;
			Vector3 up = camera.transform.up;
			Vector3 position = desiredPosition + right * scaledOffset.x + up * scaledOffset.y
				+ camera.transform.forward * (scaledOffset.z + positioningParams.CardZOffset);
			card.position = position;

			Vector3 size = Vector3.Scale(cardSize, card.lossyScale);
			Vector3 halfRight = right * size.x * 0.5f;
			Vector3 halfUp = up * size.y * 0.5f;

			// Off the right edge, the card goes to the other side of the desired position.
			Vector3 rightEdge = camera.WorldToScreenPoint(card.position + halfRight);
			if (rightEdge.x > Screen.width && scaledOffset.x > 0f) {
				position = desiredPosition - right * scaledOffset.x + up * scaledOffset.y
					+ camera.transform.forward * (scaledOffset.z + positioningParams.CardZOffset);
				card.position = position;
			}

			if (positioningParams.AllowNudgeY) {
				float padding = positioningParams.ViewportPaddingYpt;
				Vector3 top = camera.WorldToScreenPoint(card.position + halfUp);
				Vector3 bottom = camera.WorldToScreenPoint(card.position - halfUp);
				float shift = 0f;
				if (top.y > Screen.height - padding)
					shift = Screen.height - padding - top.y;
				else if (bottom.y < padding)
					shift = padding - bottom.y;
				if (shift != 0f) {
					Vector3 screen = camera.WorldToScreenPoint(card.position);
					screen.y += shift;
					card.position = camera.ScreenToWorldPoint(screen);
				}
			}
			return null;
		}

		/// <summary>
		/// Whether the creature's card fits on screen beside the creature with the action menu
		/// bounds kept clear on that side.
		/// </summary>
		public static bool PositionCreatureActionMenuCardAndTooltipsNew(Creature creature, Vector3 bounds) {
			Camera camera = Camera.main;
			if (creature == null || creature.Card == null || camera == null)
				return false;
			Vector3 cardSize = GlobalSingleton<GameDatabase>.Instance.uiData.CardSize;
			Vector3 center = creature.CardTooltipTarget.position;
			Vector3 right = camera.transform.right * (bounds.x * 0.5f + cardSize.x);
			Vector3 rightEdge = camera.WorldToScreenPoint(center + right);
			Vector3 leftEdge = camera.WorldToScreenPoint(center - right);
			return rightEdge.x <= Screen.width || leftEdge.x >= 0f;
		}

		/// <summary>
		/// The bottom-left and top-right corners of a card with the given placement, from the card
		/// size of its kind.
		/// </summary>
		public static void GetCardCorners(CardData cardData, Vector3 position, Quaternion rotation, Vector3 lossyScale, out Vector3 cardLeft, out Vector3 cardRight) {
			var uiData = GlobalSingleton<GameDatabase>.Instance.uiData;
			Vector3 size = cardData != null && cardData.UsePathCard ? uiData.PathCardSize : uiData.CardSize;
			Vector3 half = Vector3.Scale(size, lossyScale) * 0.5f;
			cardLeft = position + rotation * new Vector3(-half.x, -half.y, 0f);
			cardRight = position + rotation * new Vector3(half.x, half.y, 0f);
		}
	}
}
