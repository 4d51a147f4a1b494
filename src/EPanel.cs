/*
 * UI panel identifiers, with None as zero and Last placed after every panel.
 */
namespace BrisaTec.Ccg
{
  public enum EPanel
  {
    None = 0,
    TopBar,
    Credits,
    Login,
    LoginKnownUser,
    LoginOrContinueAsGuest,
    TermsOfServicePrivacyPolicy,
    Welcome,
    Main,
    PlayMenu,
    CollectionMenu,
    Story,
    Brawl,
    Puzzle,
    Gauntlet,
    Arena,
    Store,
    PortraitSelect,
    PlayerProfileMenu,
    PlayerProfileDetails,
    DeckSelect,
    Casual1v1,
    Casual2v2,
    Ranked,
    Trials,
    TourneySchedule,
    PlayerProfile,
    QuickLaunch,
    Announcements,
    RegisterPanel,
    RegisterInGamePanel,
    ResetPasswordPanel,
    AccountUnverifiedPanel,
    DailyMissions,
    Achievements,
    Community,
    PathsPowers,
    ChangeEmail,
    CancelModalPanel,
    LinkRegisterRhinoAccountPanel,
    LoginNotification,
    ClosedBetaAccessRequiredPanel,
    /// <summary>
    /// Last equals 42, the number of members before it, so it can size a per-panel array or bound a
    /// loop over the panels.
    /// </summary>
    Last
  }
}
