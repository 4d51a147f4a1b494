/*
 * Holds at most one card as a visual child. AddVisual parents the card under this transform and
 * records it, and RemoveVisual unparents it and clears the record. The logical add and remove
 * calls and the selection calls do nothing. Placement always reports this transform's position and
 * rotation with unit scale.
 */
using BrisaTec;
using UnityEngine;

namespace BrisaTec.Ccg {
  public class CardTarget : MonoBehaviour, ICardContainer {
    BaseCard card;
    public BaseCard Card => card;

    public void AddLogical(BaseCard card) { }
    public void RemoveLogical(BaseCard card) { }
    public void Select(BaseCard card, SelectionController selector) { }
    public void Unselect(BaseCard card, SelectionController selector) { }
    public bool SelectNext(int dir) { return false; }

    public void Unzoom(BaseCard card) {
      XDebug.LogError("Unzoom() not implemented for CardTarget");
    }

    Transform ICardContainer.transform => this.transform;
    public Transform PlaceholderParent => this.transform;

    public void AddVisual(BaseCard card, int index) {
      card.transform.SetParent(this.transform);
      // Overwrites any earlier reference; a card added before is not reparented here.
      this.card = card;
    }

    public void RemoveVisual(BaseCard card) {
      card.transform.SetParent(null);
      this.card = null;
    }

    public void GetCardPosition(BaseCard card, out Vector3 pos, out Quaternion rot, out Vector3 sca) {
      pos = transform.position;
      rot = transform.rotation;
      sca = Vector3.one;
    }

    public void GetCardPosition(Placeholder placeholder, out Vector3 pos, out Quaternion rot, out Vector3 sca) {
      XDebug.Verify(false);
      GetCardPosition(placeholder.card, out pos, out rot, out sca);
    }

    public int LogicalIndex(BaseCard card) { return -1; }
    /// <summary>
    /// Index 0 only for the held card; while empty, a null argument also yields 0.
    /// </summary>
    public int VisualIndex(BaseCard card) { return (this.Card == card ? 0 : -1); }
  }
}
