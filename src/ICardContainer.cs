/*
 * Card container whose logical and visual membership are added, removed and indexed separately,
 * with selection, navigation, unzoom and placement queries.
 */
using UnityEngine;

namespace BrisaTec.Ccg
{
  public interface ICardContainer
  {
    Transform transform { get; }

    void AddLogical(BaseCard card);
    void RemoveLogical(BaseCard card);

    /// <summary>
    /// The index sets the card's visual slot; the logical add takes no index.
    /// </summary>
    void AddVisual(BaseCard card, int index);
    void RemoveVisual(BaseCard card);

    int LogicalIndex(BaseCard card);
    int VisualIndex(BaseCard card);

    void Select(BaseCard card, SelectionController selector);
    void Unselect(BaseCard card, SelectionController selector);
    bool SelectNext(int dir);

    /// <summary>
    /// Returns position, rotation and scale through out parameters, for either a card or a
    /// placeholder.
    /// </summary>
    void GetCardPosition(BaseCard card, out Vector3 pos, out Quaternion rot, out Vector3 sca);
    void GetCardPosition(Placeholder placeholder, out Vector3 pos, out Quaternion rot, out Vector3 sca);

    Transform PlaceholderParent { get; }
    void Unzoom(BaseCard card);
  }
}
