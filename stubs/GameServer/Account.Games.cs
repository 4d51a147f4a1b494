// Game server stand-in (not the real server): the account state of games against the AI that PlayerData has no
// field for.
using BrisaTec.Ccg;

namespace GameServer
{
    public partial class Account
    {
        // The history of the saved puzzle (PlayerData keeps the puzzle's state, SavedPuzzleState).
        public GameHistory SavedPuzzleHistory;
    }
}
