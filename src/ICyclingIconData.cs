/*
 * Cycling icon contents with change notification: sprite, text, sort key and animation name base.
 */
using UnityEngine;

namespace BrisaTec.Ccg
{
  public interface ICyclingIconData : INotifyPropertyChanged
  {
    Sprite Sprite { get; }
    string Text { get; }
    ulong SortOrder { get; }
    string AnimationNameBase { get; }
  }
}
