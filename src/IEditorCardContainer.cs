/*
 * Deck editor card container that tracks the selected and last selected cards, receives pointer
 * and drag events forwarded for each card, and handles navigation, scrolling and view checks.
 */
using UnityEngine.EventSystems;
using UnityEngine;

namespace BrisaTec.Ccg
{
  public interface IEditorCardContainer
  {
    BaseEditorCard SelectedCard { get; }
    BaseEditorCard LastSelectedCard { get; }

    void Select(BaseEditorCard card);

    //handles pointer events
    void OnPointerEnter(PointerEventData eventData, BaseEditorCard card);
    /// <summary>
    /// Each handler takes the Unity pointer data plus the card it concerns, so one container can
    /// serve all of its cards.
    /// </summary>
    void OnPointerExit(PointerEventData eventData, BaseEditorCard card);
    void OnPointerClick(PointerEventData eventData, BaseEditorCard card);
    void OnInitializePotentialDrag(PointerEventData eventData, BaseEditorCard card);
    void OnBeginDrag(PointerEventData eventData, BaseEditorCard card);
    void OnDrag(PointerEventData eventData, BaseEditorCard card);
    void OnEndDrag(PointerEventData eventData, BaseEditorCard card);
    void OnPointerDown(PointerEventData eventData, BaseEditorCard card);
    void OnPointerUp(PointerEventData eventData, BaseEditorCard card);
    void OnUnzoomed(BaseEditorCard card);
    bool IsFullyInView(BaseEditorCard card);
    bool IsDraggingCard { get; }
    void ScrollToTarget(BaseEditorCard card, bool instant);
    void SetLastSelectedCard(BaseEditorCard card);
    /// <summary>
    /// GetPrevCard and GetNextCard take the same row and wrap switches, so both directions step the
    /// same way.
    /// </summary>
    BaseEditorCard GetPrevCard(BaseEditorCard card, bool row, bool wrap);
    BaseEditorCard GetNextCard(BaseEditorCard card, bool row, bool wrap);
    float GetCanvasScaleFactor();
    
    ParticleSystem NewCardVfx { get; }
  }
}
