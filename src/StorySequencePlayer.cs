/*
 * Plays a story as a coroutine that spawns a UI piece for each entry once its clock reaches the
 * entry's TimeStart, then moves and fades the piece every frame and destroys it at TimeEnd unless
 * it pauses. Show looks up the sequence and starts play. The play loop creates pieces through
 * create, anchorPoint and place. The pieces list, onDone and the modal flag are shared by the
 * coroutine and Stop, and end clears all three whether the story finishes or is stopped.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg {
	/// <summary>
	/// Plays a mission's story sequence: each entry shows its image or localized text from
	/// TimeStart to TimeEnd, fading in and out, moving from PositionStart to PositionEnd (plus
	/// Velocity), placed by its anchor in Container. An entry with Pause holds the sequence at its
	/// end until a click.
	/// </summary>
	public class StorySequencePlayer : MonoBehaviour {
		public RectTransform Container;
		public RawImage ImagePrefab;
		public Text TextPrefab;

		class Piece {
			public StoryData Data;
			public RectTransform Rect;
			public Graphic Graphic;
		}

		readonly List<Piece> pieces = new List<Piece>();
		Coroutine playing;
		Action onDone;
		bool modal;

		public bool IsPlaying { get; private set; }

		/// <summary>
		/// With modal set, the story holds the StorySequence modal state while it plays. A mission
		/// without that story runs onDone at once.
		/// </summary>
		public void Show(GUID missionGuid, StoryTriggerEvent trigger, Action onDone = null, bool modal = false) {
			// Stopping first lets a second Show replace a running story; the replaced story's
			// onDone is dropped, not run.
			Stop();
			StorySequence sequence = MTSingleton<WorldDatabase>.Instance.storydb.GetStorySequence(missionGuid, trigger);
			// A null Container is treated like a missing story.
			if (sequence == null || sequence.Sequence == null || sequence.Sequence.Count == 0 || Container == null) {
				onDone?.Invoke();
				return;
			}
			this.onDone = onDone;
			this.modal = modal;
			if (modal)
				ModalStates.Instance.Set(ModalState.StorySequence, this);
			IsPlaying = true;
			gameObject.SetActive(true);
			playing = StartCoroutine(play(sequence));
		}

		/// <summary>
		/// Ends the story where it is; its done action does not run.
		/// </summary>
		public void Stop() {
			if (!IsPlaying)
				return;
			MonoBehaviourUtil.SafeStopCoroutine(this, ref playing);
			end();
		}

		IEnumerator play(StorySequence sequence) {
			var entries = new List<StoryData>(sequence.Sequence);
			// Sorting by TimeStart lets the spawn loop stop at the first entry still in the
			// future.
			entries.Sort((a, b) => a.TimeStart.CompareTo(b.TimeStart));
			float length = sequence.CalcSequenceLength();
			int next = 0;
			float time = 0f;
			Piece previous = null;
			// The loop also runs while entries are unspawned, so an entry starting after
			// CalcSequenceLength still appears.
			while (time <= length || next < entries.Count) {
				while (next < entries.Count && entries[next].TimeStart <= time) {
					Piece piece = create(entries[next], previous);
					if (piece != null) {
						pieces.Add(piece);
						previous = piece;
					}
					++next;
				}
				Piece paused = null;
				// Walking backwards keeps RemoveAt from skipping a piece; with several pieces
				// paused at once, the lowest index waits for the click first and the rest wait in
				// later frames.
				for (int i = pieces.Count - 1; i >= 0; --i) {
					Piece piece = pieces[i];
					if (time >= piece.Data.TimeEnd) {
						if (piece.Data.Pause) {
							paused = piece;
							continue;
						}
						Destroy(piece.Rect.gameObject);
						pieces.RemoveAt(i);
						continue;
					}
					place(piece, time);
				}
				if (paused != null) {
					// Yielding before polling keeps a click from the frame that reached the pause
					// from dismissing it at once.
					yield return null;
					while (!Input.GetMouseButtonDown(0))
						yield return null;
					Destroy(paused.Rect.gameObject);
					pieces.Remove(paused);
				}
				yield return null;
				// Time only advances after a pause ends, so a pause freezes every piece's motion
				// and fades.
				time += Time.deltaTime;
			}
			playing = null;
			// onDone is copied because end clears it; end runs before the action, so the action
			// may safely call Show again.
			Action action = onDone;
			end();
			action?.Invoke();
		}

		Piece create(StoryData data, Piece previous) {
			Graphic graphic = null;
			if (!string.IsNullOrEmpty(data.Asset) && ImagePrefab != null) {
				RawImage image = Instantiate(ImagePrefab, Container, false);
				image.texture = GlobalSingleton<AssetBundleLoader>.Instance.Load<Texture2D>(data.Asset);
				image.SetNativeSize();
				graphic = image;
			} else if (!string.IsNullOrEmpty(data.Text) && TextPrefab != null) {
				Text text = Instantiate(TextPrefab, Container, false);
				text.text = Localization.Get(data.Text);
				graphic = text;
			}
			if (graphic == null)
				return null;
			RectTransform rect = graphic.rectTransform;
			Vector2 anchor = anchorPoint(data.Anchor, previous);
			rect.anchorMin = anchor;
			rect.anchorMax = anchor;
			rect.pivot = anchor;
			if (data.Scale > 0f)
				rect.localScale = Vector3.one * data.Scale;
			var piece = new Piece { Data = data, Rect = rect, Graphic = graphic };
			// Placing at TimeStart shows the piece at PositionStart, fully transparent when FadeIn
			// is set, before its first frame.
			place(piece, data.TimeStart);
			return piece;
		}

		static Vector2 anchorPoint(StoryData.AnchorType anchor, Piece previous) {
			switch (anchor) {
				case StoryData.AnchorType.TopLeft: return new Vector2(0f, 1f);
				case StoryData.AnchorType.TopCenter: return new Vector2(0.5f, 1f);
				case StoryData.AnchorType.TopRight: return new Vector2(1f, 1f);
				case StoryData.AnchorType.MiddleLeft: return new Vector2(0f, 0.5f);
				case StoryData.AnchorType.MiddleRight: return new Vector2(1f, 0.5f);
				case StoryData.AnchorType.BottomLeft: return new Vector2(0f, 0f);
				case StoryData.AnchorType.BottomCenter: return new Vector2(0.5f, 0f);
				case StoryData.AnchorType.BottomRight: return new Vector2(1f, 0f);
				// Both Prev cases yield the previous piece's anchor, since create sets anchorMin
				// and anchorMax equal; with no previous piece they use the centre.
				case StoryData.AnchorType.PrevRight: return previous != null ? new Vector2(previous.Rect.anchorMax.x, previous.Rect.anchorMin.y) : new Vector2(0.5f, 0.5f);
				case StoryData.AnchorType.PrevBottom: return previous != null ? new Vector2(previous.Rect.anchorMin.x, previous.Rect.anchorMin.y) : new Vector2(0.5f, 0.5f);
				default: return new Vector2(0.5f, 0.5f);
			}
		}

		static void place(Piece piece, float time) {
			StoryData data = piece.Data;
			float duration = data.TimeEnd - data.TimeStart;
			float elapsed = time - data.TimeStart;
			// With TimeStart 2, TimeEnd 6 and time 3, f is 0.25; a zero duration puts the piece at
			// PositionEnd at once. Velocity times elapsed is not clamped.
			float f = duration > 0f ? Mathf.Clamp01(elapsed / duration) : 1f;
			piece.Rect.anchoredPosition = Vector2.Lerp(data.PositionStart, data.PositionEnd, f) + data.Velocity * elapsed;
			float alpha = 1f;
			if (data.FadeIn > 0f)
				alpha = Mathf.Min(alpha, Mathf.Clamp01(elapsed / data.FadeIn));
			// Paused pieces skip the fade-out so they stay visible while waiting for the click.
			if (data.FadeOut > 0f && !data.Pause)
				alpha = Mathf.Min(alpha, Mathf.Clamp01((data.TimeEnd - time) / data.FadeOut));
			Color color = piece.Graphic.color;
			color.a = alpha;
			piece.Graphic.color = color;
		}

		void end() {
			foreach (Piece piece in pieces) {
				// A piece's object may already be destroyed, which Unity reports as null.
				if (piece.Rect != null)
					Destroy(piece.Rect.gameObject);
			}
			pieces.Clear();
			IsPlaying = false;
			onDone = null;
			// Only a story shown as modal set the state, so only it clears it.
			if (modal)
				ModalStates.Instance.Clear(ModalState.StorySequence, this);
			modal = false;
		}
	}
}
