namespace BrisaTec.Ccg
{
  public enum CardState
  {
    /// <summary>
    /// None is 0, so a newly created card starts as not active.
    /// </summary>
    None, // use none whenever game object is not considered "active"
    Drawing,      // while card is sailing down from top of the screen to "draw" it into player's hand
    Adjusting,    // transient state when card is changing its layout, and no other state is appropriate enough
    SnapToHand,   // snapping back into hand after being played, discarded, or dragged but not released
    IdleInHand,   // normal state when card is in player's hand
    Dragging,     // when held by the mouse, so it follows the cursor of the player
    Targeting,    // card has been dragged by the mouse but not released yet, a targeting curve is drawn and potential targets are shown
    Zooming,      // zoomed by button too
    /// <summary>
    /// Zoomed follows Zooming, and Unzooming reverses the zoom.
    /// </summary>
    Zoomed,      // zoomed out and large while cursor is hovering over it
    Unzooming,
    AltZoomed,   // unzoom to neighboring card (cycling left or right)
    Burning,      // being burnt now
    Casting,      // card has been successfully played by the user, but not resolved yet
    InPlay,       // creature card placed on the field
    /// <summary>
    /// PendingCast is not the same as Casting above, although the two comments read alike.
    /// </summary>
    PendingCast, // card is in the process of firing but has not yet resolved
    Animating,    // scripted animating event happening
    IdleInGraveyard,
    IdleInLibrary,
    CardWheel,
    PendingTarget,   // action is waiting on player input for target response
    PendingDestruction, // card is animating destruction, now or after async action is resolved or completed
    /// <summary>
    /// DisplayOnly is used outside a match, for the wheel or the gallery.
    /// </summary>
    DisplayOnly,           // for displaying cards in wheel or gallery
  }
}
