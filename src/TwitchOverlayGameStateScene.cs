/*
 * Distinguishes main-menu and combat scenes for the Twitch overlay game state.
 */
namespace BrisaTec.Ccg
{
    enum TwitchOverlayGameStateScene
    {
        MainMenu,
        Combat,
    }
}
